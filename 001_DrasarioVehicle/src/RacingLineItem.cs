/*
 * Models one cross-section of a road as a node of a doubly linked racing line. The node holds the
 * left and right road edges, the road-side margins and a 0–1 coefficient that places the line
 * point between edges inset by the vehicle half width. Changing the coefficient, the vehicle half
 * width or a neighbour goes through InitializeInternalData or UpdatePosition. These recompute this
 * node's widths, up/forward frame and curvature and slope radii, and refresh the neighbours'
 * offsets toward it. Queries walk the links recursively: GetPositionRec advances by a distance
 * projected on each node's forward, the Contains and TryGetNearestPosition family search forward
 * or backward for the segment around a point, and TryGetNextTurn groups consecutive nodes whose
 * curvature keeps its sign and stays tight. TrySimulatePositionRec runs a spring-damper pass that
 * moves each node only along its right axis, which rewrites the coefficient.
 */
using Drasario.Common;
using System;
using UnityEngine;

namespace Drasario.Vehicle
{
	/// <summary>
	/// Unity serializes only the fields marked SerializeField. Neighbour links, the main item and
	/// the derived geometry and physics values exist only at runtime. The serialized co-item
	/// indices are what BindWithPreviousItem and BindWithNextItem use to relink.
	/// </summary>
	[Serializable]
	public class RacingLineItem
	{
		/// <summary>
		/// Runtime links to the neighbouring nodes. Assigning them through the
		/// PreviousItem/NextItem setters also records the co-item index and refreshes derived data,
		/// while Set, Clone and Lerp copy or assign them directly.
		/// </summary>
		RacingLineItem _previousItem;
		RacingLineItem _nextItem;

		/// <summary>
		/// Owner node when this one is grouped. _TryMergeWith sets it on the other node to the
		/// collection it creates, and nearest-position searches query it in place of this node when
		/// it reports IsJunctionItem. GetPositionRec and TryGetNextTurnRec compare it with their
		/// limit item.
		/// </summary>
		RacingLineItem _mainItem;

		/// <summary>
		/// Extra margin beyond the left edge, measured along _right, so the constructor keeps it at
		/// or below zero; e.g. -2 puts the extreme left edge 2 units left of the left edge.
		/// </summary>
		[SerializeField, HideInInspector]
		float _leftRoadSideWidth;
		/// <summary>
		/// Margin beyond the right edge, kept at or above zero so that adding it times _right moves
		/// outward to the right.
		/// </summary>
		[SerializeField, HideInInspector]
		float _rightRoadSideWidth;
		[SerializeField, HideInInspector]
		bool _isReversed;
		/// <summary>
		/// Half of the vehicle width, at least zero; InitializeInternalData uses it to inset the
		/// effective edges the line point may reach.
		/// </summary>
		[SerializeField, HideInInspector]
		float _vehicleHalfWidth;

		/// <summary>
		/// Assigned from outside through Distance; this class never derives it, and Set copies it.
		/// </summary>
		float _distance;

		/// <summary>
		/// Assigned from outside through Weight; Lerp interpolates it and Set copies it.
		/// </summary>
		[SerializeField, HideInInspector]
		float _weight;

		float _positionOffsetToNextItemMagnitude;
		float _positionOffsetFromPreviousItemMagnitude;
		float _leftWidth;
		float _rightWidth;
		float _effectiveLeftWidth;
		float _effectiveRightWidth;
		float _effectiveWidth;
		float _totalLeftWidth;
		float _totalRightWidth;
		float _totalWidth;
		/// <summary>
		/// Signed horizontal radius from GetCurvatureRadius. float.MaxValue or its negative stands
		/// for straight or no neighbour, and 0 for an angle at or beyond Constants.Pi_2.
		/// </summary>
		float _curvatureRadius;
		/// <summary>
		/// Signed vertical radius from GetSlopeRadius, float.MinValue when there is no previous
		/// node; GetPositionRec only tracks negative values.
		/// </summary>
		float _slopeRadius;

		/// <summary>
		/// Stays -1 until InitializeSerializedData assigns the index; Lerp copies it from the
		/// previous node.
		/// </summary>
		[SerializeField, HideInInspector]
		int _index = -1;
		/// <summary>
		/// Member index of this node inside a group. GetItem receives such indices, and the base
		/// version ignores them.
		/// </summary>
		[SerializeField, HideInInspector]
		int _coItemIndex = -1;
		[SerializeField, HideInInspector]
		int _blockIndex = -1;
		/// <summary>
		/// Set by the constructors, otherwise -1 until Set or Lerp copies values from another node.
		/// </summary>
		[SerializeField, HideInInspector]
		float _blockTime = -1f;

		/// <summary>
		/// Co-item indices of the neighbours, -1 when unlinked. They are serialized so
		/// BindWithPreviousItem and BindWithNextItem can pick the same member of a neighbour group
		/// after loading.
		/// </summary>
		[SerializeField, HideInInspector]
		int _previousItemCoItemIndex = -1;
		[SerializeField, HideInInspector]
		int _nextItemCoItemIndex = -1;
		/// <summary>
		/// Lateral placement of the line point: 0 at the effective left edge, 1 at the effective
		/// right edge, 0.5 in the middle.
		/// </summary>
		[SerializeField, HideInInspector]
		float _coefficient = 0.5f;

		[SerializeField, HideInInspector]
		Vector3 _leftPosition = Vector3.zero;
		[SerializeField, HideInInspector]
		Vector3 _rightPosition = Vector3.zero;
		/// <summary>
		/// Unit vector from the left edge toward the right edge; every width in UpdateWidths is a
		/// projection on it.
		/// </summary>
		Vector3 _right = Vector3.zero;
		/// <summary>
		/// Edges widened by the road-side margins, the outermost points that GetLateralCoefficient
		/// measures against.
		/// </summary>
		Vector3 _extremeLeftPosition = Vector3.zero;
		Vector3 _extremeRightPosition = Vector3.zero;
		/// <summary>
		/// Edges inset for the vehicle width; UpdatePosition places the line point between them.
		/// </summary>
		Vector3 _effectiveLeftPosition = Vector3.zero;
		Vector3 _effectiveRightPosition = Vector3.zero;
		Vector3 _position = Vector3.zero;
		/// <summary>
		/// Vector from this node's line point to the next node's, zero when there is no next node.
		/// </summary>
		Vector3 _positionOffsetToNextItem = Vector3.zero;
		Vector3 _positionOffsetFromPreviousItem = Vector3.zero;
		Vector3 _up = Vector3.zero;
		Vector3 _forward = Vector3.zero;
		/// <summary>
		/// Cross(_up, _forward), the lateral axis the angular spring pushes along.
		/// </summary>
		Vector3 _upCrossForward = Vector3.zero;
		/// <summary>
		/// Force accumulated during a simulation pass by this node and its neighbours; ApplyForce
		/// consumes and clears it.
		/// </summary>
		Vector3 _force = Vector3.zero;
		Vector3 _velocity = Vector3.zero;
		Vector3 _angularVelocity = Vector3.zero;

		/// <summary>
		/// Leaves every field at its initializer; Clone uses it and then fills the node through
		/// Set.
		/// </summary>
		internal RacingLineItem()
		{ }
		/// <summary>
		/// Creates a standalone node. Its links are still null, so InitializeInternalData leaves
		/// up, forward and the offsets at zero and the radii at their no-neighbour values until
		/// neighbours are assigned.
		/// </summary>
		internal RacingLineItem(int blockIndex, float blockTime,
			Vector3 leftPosition, float leftRoadSideWidth,
			Vector3 rightPosition, float rightRoadSideWidth,
			bool isReversed)
		{
			_blockIndex = blockIndex;
			_blockTime = blockTime;
			_leftPosition = leftPosition;
			// Min with 0 clamps any positive input to 0: 1.5 becomes 0, while -2 stays -2.
			_leftRoadSideWidth = Mathf.Min(leftRoadSideWidth, 0f);
			_rightPosition = rightPosition;
			_rightRoadSideWidth = Mathf.Max(0f, rightRoadSideWidth);
			_isReversed = isReversed;
			InitializeInternalData();
		}
		/// <summary>
		/// Copies everything Set copies, including the neighbour links and the main item, then
		/// moves the copy to the given block index and time.
		/// </summary>
		internal RacingLineItem(int blockIndex, float blockTime, RacingLineItem item)
		{
			Set(item);
			_blockIndex = blockIndex;
			_blockTime = blockTime;
		}

		public int Index { get { return _index; } }

		public int CoItemIndex { get { return _coItemIndex; } internal set { _coItemIndex = value; } }

		public int BlockIndex { get { return _blockIndex; } }
		public float BlockTime { get { return _blockTime; } }

		/// <summary>
		/// The base node is neither a multi-way nor a junction node; subclasses can override both
		/// flags.
		/// </summary>
		public virtual bool IsMultiWayItem { get { return false; } }

		public virtual bool IsJunctionItem { get { return false; } }

		public int PreviousItemCoItemIndex { get { return _previousItemCoItemIndex; } internal set { _previousItemCoItemIndex = value; } }
		/// <summary>
		/// Setting goes through SetPreviousItem, which stores the neighbour's co-item index and
		/// recomputes the previous-side data; the neighbour's own NextItem is left as is.
		/// </summary>
		public RacingLineItem PreviousItem { get { return _previousItem; } internal set { SetPreviousItem(value); } }
		public int NextItemCoItemIndex { get { return _nextItemCoItemIndex; } internal set { _nextItemCoItemIndex = value; } }
		public RacingLineItem NextItem { get { return _nextItem; } internal set { SetNextItem(value); } }

		public RacingLineItem MainItem { get { return _mainItem; } internal set { _mainItem = value; } }
		/// <summary>
		/// The setter clamps to 0–1 and recomputes only when the stored value changes. Setting 1.7
		/// stores 1 and calls UpdatePosition; setting 1 again does nothing.
		/// </summary>
		public float Coefficient
		{
			get { return _coefficient; }
			internal set
			{
				float newCoefficient = Mathf.Clamp01(value);
				if (_coefficient != newCoefficient)
				{
					_coefficient = newCoefficient;
					UpdatePosition();
				}
			}
		}
		public Vector3 LeftPosition { get { return _leftPosition; } }
		public float LeftRoadSideWidth { get { return _leftRoadSideWidth; } }
		public Vector3 RightPosition { get { return _rightPosition; } }
		public float RightRoadSideWidth { get { return _rightRoadSideWidth; } }
		public bool IsReversed { get { return _isReversed; } }
		public float VehicleHalfWidth { get { return _vehicleHalfWidth; } }
		public float Distance { get { return _distance; } internal set { _distance = value; } }

		public Vector3 Right { get { return _right; } }
		public Vector3 ExtremeLeftPosition { get { return _extremeLeftPosition; } }
		public Vector3 ExtremeRightPosition { get { return _extremeRightPosition; } }
		public Vector3 EffectiveLeftPosition { get { return _effectiveLeftPosition; } }
		public Vector3 EffectiveRightPosition { get { return _effectiveRightPosition; } }
		public Vector3 Position { get { return _position; } }
		public float Weight { get { return _weight; } internal set { _weight = value; } }
		public Vector3 PositionOffsetToNextItem { get { return _positionOffsetToNextItem; } }
		public float PositionOffsetToNextItemMagnitude { get { return _positionOffsetToNextItemMagnitude; } }
		public Vector3 PositionOffsetFromPreviousItem { get { return _positionOffsetFromPreviousItem; } }
		public float PositionOffsetFromPreviousItemMagnitude { get { return _positionOffsetFromPreviousItemMagnitude; } }
		public float LeftWidth { get { return _leftWidth; } }
		public float RightWidth { get { return _rightWidth; } }
		public float EffectiveLeftWidth { get { return _effectiveLeftWidth; } }
		public float EffectiveRightWidth { get { return _effectiveRightWidth; } }
		public float EffectiveWidth { get { return _effectiveWidth; } }
		public float TotalLeftWidth { get { return _totalLeftWidth; } }
		public float TotalRightWidth { get { return _totalRightWidth; } }
		public float TotalWidth { get { return _totalWidth; } }
		public Vector3 Up { get { return _up; } }
		public Vector3 Forward { get { return _forward; } }
		public Vector3 UpCrossForward { get { return _upCrossForward; } }
		public float CurvatureRadius { get { return _curvatureRadius; } }
		public float SlopeRadius { get { return _slopeRadius; } }
		public Vector3 Force { get { return _force; } }
		public Vector3 Velocity { get { return _velocity; } }
		public Vector3 AngularVelocity { get { return _angularVelocity; } }

		#region Static internal

		/// <summary>
		/// Returns the unit direction from position to nextPointPosition and the distance; e.g.
		/// (0,0,0) to (3,4,0) gives (0.6,0.8,0) and 5. Points closer than Mathf.Epsilon give zero
		/// values and false.
		/// </summary>
		internal static bool TryGetForward(Vector3 position, Vector3 nextPointPosition, out Vector3 forward, out float positionOffsetMagnitude)
		{
			forward = nextPointPosition - position;
			positionOffsetMagnitude = forward.magnitude;
			if (positionOffsetMagnitude < Mathf.Epsilon)
			{
				forward = Vector3.zero;
				positionOffsetMagnitude = 0f;
				return false;
			}
			forward /= positionOffsetMagnitude;
			return true;
		}
		/// <summary>
		/// Builds a right vector from the outgoing direction and one from the incoming offset, both
		/// perpendicular to normal, and measures the angle between them with TryGetAngle about
		/// normal. A near-zero angle returns ±float.MaxValue with the angle's sign, and an angle at
		/// or beyond Constants.Pi_2 returns 0. Otherwise the incoming offset, with its component
		/// along normal removed, is divided by tan(angle): an in-plane length of 10 and an angle of
		/// 0.1 rad give about 99.7.
		/// </summary>
		internal static float GetCurvatureRadius(Vector3 normal, Vector3 nextPointDirection, Vector3 positionOffsetFromPreviousPoint)
		{
			Vector3 localRightDirection = Vector3.Cross(normal, nextPointDirection).normalized;
			Vector3.Cross(normal, positionOffsetFromPreviousPoint).normalized
				.TryGetAngle(localRightDirection, normal, out float angle);
			float absAngleInRad = Mathf.Abs(angle);
			if (absAngleInRad < Mathf.Epsilon)
			{
				return Mathf.Sign(angle) * float.MaxValue;
			}
			if (absAngleInRad >= Constants.Pi_2)
			{
				return 0f;
			}
			float distanceToCenter = Mathf.Tan(angle);
			return (positionOffsetFromPreviousPoint - normal * Vector3.Dot(normal, positionOffsetFromPreviousPoint)).magnitude
				/ distanceToCenter;
		}
		/// <summary>
		/// Measures the angle between the incoming and outgoing directions about the local right
		/// axis, so it follows changes of pitch rather than heading. The limits and the
		/// length-over-tangent formula match GetCurvatureRadius.
		/// </summary>
		internal static float GetSlopeRadius(Vector3 normal, Vector3 nextPointDirection, Vector3 positionOffsetFromPreviousPoint)
		{
			Vector3 localRightDirection = Vector3.Cross(nextPointDirection, normal).normalized;
			positionOffsetFromPreviousPoint.normalized.TryGetAngle(nextPointDirection, localRightDirection, out float angle);
			float absAngleInRad = Mathf.Abs(angle);
			if (absAngleInRad < Mathf.Epsilon)
			{
				return Mathf.Sign(angle) * float.MaxValue;
			}
			if (absAngleInRad >= Constants.Pi_2)
			{
				return 0f;
			}
			float distanceToCenter = Mathf.Tan(angle);
			return (positionOffsetFromPreviousPoint - normal * Vector3.Dot(normal, positionOffsetFromPreviousPoint)).magnitude
				/ distanceToCenter;
		}

		#endregion

		/// <summary>
		/// The base version only stores the index; isJunctionItem is there for overrides.
		/// </summary>
		internal virtual void InitializeSerializedData(int index, bool isJunctionItem)
		{
			_index = index;
		}

		#region Physical properties

		#region Private

		/// <summary>
		/// Change of forward since the previous node with the part along _up removed, leaving only
		/// the heading change in the road plane; needs a previous node.
		/// </summary>
		Vector3 GetForwardOffsetFromPreviousItem()
		{
			Vector3 difference = _forward - _previousItem._forward;
			difference -= _up * _up.DotProduct(difference);
			return difference;
		}

		/// <summary>
		/// Without a previous node, the incoming offset is zero, curvature reads as straight
		/// (float.MaxValue) and slope becomes float.MinValue. The radii computed here use the
		/// current _up and _positionOffsetToNextItem, which may be stale. UpdatePrecomputedData
		/// therefore runs the next-side update afterwards, and that update computes both radii
		/// again.
		/// </summary>
		bool TryUpdateDataAssociatedWithPreviousItem()
		{
			if (_previousItem == null)
			{
				_positionOffsetFromPreviousItem = Vector3.zero;
				_positionOffsetFromPreviousItemMagnitude = 0;
				_curvatureRadius = float.MaxValue;
				_slopeRadius = float.MinValue;
				return false;
			}
			else
			{
				_positionOffsetFromPreviousItem = _position - _previousItem._position;
				_positionOffsetFromPreviousItemMagnitude = _positionOffsetFromPreviousItem.magnitude;
				_curvatureRadius = RacingLineItem.GetCurvatureRadius(
					_up,
					_positionOffsetToNextItem,
					_positionOffsetFromPreviousItem);
				_slopeRadius = RacingLineItem.GetSlopeRadius(
					_up,
					_positionOffsetToNextItem,
					_positionOffsetFromPreviousItem);
				return true;
			}
		}

		/// <summary>
		/// Records the neighbour's co-item index, or -1, so BindWithPreviousItem can restore the
		/// link after loading.
		/// </summary>
		void SetPreviousItem(RacingLineItem previousItem)
		{
			if (previousItem != null)
			{
				_previousItemCoItemIndex = previousItem.CoItemIndex;
			}
			else
			{
				_previousItemCoItemIndex = -1;
			}

			_previousItem = previousItem;
			TryUpdateDataAssociatedWithPreviousItem();
		}

		/// <summary>
		/// Without a next node, the frame (up, forward, UpCrossForward) is zero and curvature reads
		/// as straight; the slope radius keeps its last value.
		/// </summary>
		bool TryUpdateDataAssociatedWithNextItem()
		{
			if (_nextItem == null)
			{
				_positionOffsetToNextItem = Vector3.zero;
				_positionOffsetToNextItemMagnitude = 0;
				_up = Vector3.zero;
				_forward = Vector3.zero;
				_upCrossForward = Vector3.zero;
				_curvatureRadius = float.MaxValue;
				return false;
			}
			else
			{
				_positionOffsetToNextItem = _nextItem._position - _position;
				_positionOffsetToNextItemMagnitude = _positionOffsetToNextItem.magnitude;
				// Cross(segment, right) points up when the left and right edges lie on the
				// expected sides. If it points downward, the edges are swapped and the coefficient
				// is mirrored, and InitializeInternalData rebuilds _right and the effective edges.
				// Through UpdatePosition it reruns this method, where the flipped _right normally
				// yields an upward vector, so the recursion ends after one level and the lines
				// below use the refreshed frame.
				_up = Vector3.Cross(_positionOffsetToNextItem, _right).normalized;
				if (_up.y < 0f)
				{
					Vector3 tmpPosition = _leftPosition;
					_leftPosition = _rightPosition;
					_rightPosition = tmpPosition;
					_coefficient = 1f - _coefficient;
					InitializeInternalData();
				}
				_forward = _positionOffsetToNextItem / _positionOffsetToNextItemMagnitude;
				_upCrossForward = Vector3.Cross(_up, _forward);
				_curvatureRadius = RacingLineItem.GetCurvatureRadius(
					_up,
					_positionOffsetToNextItem,
					_positionOffsetFromPreviousItem);
				_slopeRadius = RacingLineItem.GetSlopeRadius(
					_up,
					_positionOffsetToNextItem,
					_positionOffsetFromPreviousItem);
				// Angular velocity about up is the relative lateral speed against the next node
				// divided by the segment length; e.g. 2 units/s over a 4-unit segment gives 0.5
				// rad/s.
				_angularVelocity = _up * (_velocity - _nextItem.Velocity).DotProduct(_upCrossForward)
					/ _positionOffsetToNextItemMagnitude;
				return true;
			}
		}

		/// <summary>
		/// Mirrors SetPreviousItem for the next neighbour.
		/// </summary>
		void SetNextItem(RacingLineItem nextItem)
		{
			if (nextItem != null)
			{
				_nextItemCoItemIndex = nextItem.CoItemIndex;
			}
			else
			{
				_nextItemCoItemIndex = -1;
			}

			_nextItem = nextItem;
			TryUpdateDataAssociatedWithNextItem();
		}

		#endregion

		/// <summary>
		/// A plain node is its own single member; subclasses can override GetItems and GetItem.
		/// </summary>
		internal virtual RacingLineItem[] GetItems()
		{
			return new RacingLineItem[] { this };
		}

		internal virtual RacingLineItem GetItem(int coItemIndex)
		{
			return this;
		}

		/// <summary>
		/// The clone shares its neighbour links and main item with the source, but the neighbours
		/// still point at the source. Set does not copy force or velocities, so the clone starts at
		/// rest.
		/// </summary>
		internal virtual RacingLineItem Clone()
		{
			RacingLineItem item = new RacingLineItem();
			item.Set(this);
			return item;
		}

		/// <summary>
		/// A dot product of zero counts as aligned. A perpendicular direction, or a node with zero
		/// forward because it has no next node, returns true.
		/// </summary>
		internal virtual bool HasItemAlignedTo(Vector3 forward)
		{
			return Forward.DotProduct(forward) >= 0f;
		}

		/// <summary>
		/// All widths are projections on _right, and the effective widths are floored at 0. E.g.
		/// with the left edge at x=0, the right edge at x=10, the line point at x=4 and margins -1
		/// and 2: left width 4, right width 6, total left 5, total right 8, total 13.
		/// </summary>
		void UpdateWidths()
		{
			_leftWidth = Vector3.Dot(_position - _leftPosition, _right);
			_rightWidth = Vector3.Dot(_rightPosition - _position, _right);
			_effectiveLeftWidth = Mathf.Max(0f, Vector3.Dot(_position - _effectiveLeftPosition, _right));
			_effectiveRightWidth = Mathf.Max(0f, Vector3.Dot(_effectiveRightPosition - _position, _right));
			_effectiveWidth = _effectiveLeftWidth + _effectiveRightWidth;
			_totalLeftWidth = -_leftRoadSideWidth + _leftWidth;
			_totalRightWidth = _rightWidth + _rightRoadSideWidth;
			_totalWidth = _totalLeftWidth + _totalRightWidth;
		}

		/// <summary>
		/// Order matters. The previous-side update runs first. The next-side update follows: it may
		/// swap the edges, and it recomputes the radii with the fresh incoming offset. The widths
		/// come last because they depend on the final _right and edges.
		/// </summary>
		void UpdatePrecomputedData()
		{
			TryUpdateDataAssociatedWithPreviousItem();
			TryUpdateDataAssociatedWithNextItem();
			UpdateWidths();
		}

		/// <summary>
		/// Rebuilds the lateral geometry from the edges, margins and vehicle half width, then
		/// places the line point. The vehicle centre may use up to 1.5 half widths of margin and
		/// stays one half width inside the extreme edge. With a half width of 1, a left margin of
		/// -3 gives max(-3,-1.5)+1 = -0.5, so the effective left edge sits 0.5 outside the left
		/// edge; with no margin it sits 1 inside. The right side is the mirror image.
		/// </summary>
		internal virtual void InitializeInternalData()
		{
			_right = (_rightPosition - _leftPosition).normalized;
			_extremeLeftPosition = _leftPosition + _leftRoadSideWidth * _right;
			float leftOutsideDistance = Mathf.Max(_leftRoadSideWidth, -_vehicleHalfWidth * 1.5f) + _vehicleHalfWidth;
			_effectiveLeftPosition = _leftPosition + leftOutsideDistance * _right;
			_extremeRightPosition = _rightPosition + _rightRoadSideWidth * _right;
			float rightOutsideDistance = Mathf.Min(_rightRoadSideWidth, _vehicleHalfWidth * 1.5f) - _vehicleHalfWidth;
			_effectiveRightPosition = _rightPosition + rightOutsideDistance * _right;
			UpdatePosition();
		}

		/// <summary>
		/// Negative widths are clamped to 0 before the geometry is rebuilt.
		/// </summary>
		internal virtual void SetVehicleHalfWidth(float vehicleHalfWidth)
		{
			_vehicleHalfWidth = Mathf.Max(0f, vehicleHalfWidth);
			InitializeInternalData();
		}

		/// <summary>
		/// Copies identity, links, lateral setup and all derived geometry field by field. Links are
		/// copied as references, and _force, _velocity and _angularVelocity are not copied.
		/// </summary>
		internal void Set(RacingLineItem item)
		{
			_index = item._index;
			_coItemIndex = item._coItemIndex;
			_blockIndex = item._blockIndex;
			_blockTime = item._blockTime;

			_previousItemCoItemIndex = item._previousItemCoItemIndex;
			_previousItem = item._previousItem;
			_nextItemCoItemIndex = item._nextItemCoItemIndex;
			_nextItem = item._nextItem;

			_mainItem = item._mainItem;
			_coefficient = item._coefficient;
			_leftPosition = item._leftPosition;
			_leftRoadSideWidth = item._leftRoadSideWidth;
			_rightPosition = item._rightPosition;
			_rightRoadSideWidth = item._rightRoadSideWidth;
			_isReversed = item._isReversed;
			_vehicleHalfWidth = item._vehicleHalfWidth;

			_distance = item._distance;

			_right = item._right;
			_extremeLeftPosition = item._extremeLeftPosition;
			_extremeRightPosition = item._extremeRightPosition;
			_effectiveLeftPosition = item._effectiveLeftPosition;
			_effectiveRightPosition = item._effectiveRightPosition;
			_position = item._position;

			_weight = item._weight;

			_positionOffsetToNextItem = item._positionOffsetToNextItem;
			_positionOffsetToNextItemMagnitude = item._positionOffsetToNextItemMagnitude;
			_positionOffsetFromPreviousItem = item._positionOffsetFromPreviousItem;
			_positionOffsetFromPreviousItemMagnitude = item._positionOffsetFromPreviousItemMagnitude;
			_leftWidth = item._leftWidth;
			_rightWidth = item._rightWidth;
			_effectiveLeftWidth = item._effectiveLeftWidth;
			_effectiveRightWidth = item._effectiveRightWidth;
			_effectiveWidth = item._effectiveWidth;
			_totalLeftWidth = item._totalLeftWidth;
			_totalRightWidth = item._totalRightWidth;
			_totalWidth = item._totalWidth;

			_up = item._up;
			_forward = item._forward;
			_upCrossForward = item._upCrossForward;
			_curvatureRadius = item._curvatureRadius;
			_slopeRadius = item._slopeRadius;
		}

		/// <summary>
		/// Two nodes can merge only if their line points are within maxDistanceOffset, compared
		/// squared to avoid a square root. When this node has a forward, the dot product of the two
		/// forwards must also reach minForwardDotProduct. otherItem is dereferenced, so it must not
		/// be null. On success the base node offers itself as the result.
		/// </summary>
		internal virtual bool CanMergeWith(RacingLineItem otherItem,
			float maxDistanceOffset, float minForwardDotProduct,
			out RacingLineItem item)
		{
			if ((_position - otherItem._position).sqrMagnitude > maxDistanceOffset.Square()
					|| _forward != Vector3.zero && _forward.DotProduct(otherItem._forward) < minForwardDotProduct)
			{
				item = null;
				return false;
			}
			item = this;
			return true;
		}

		/// <summary>
		/// When the nodes cannot merge, both are wrapped in a new RacingLineItemCollection and the
		/// other node's MainItem points at it; item is the collection and the return value is
		/// false. When they can merge, item is what CanMergeWith returned.
		/// </summary>
		bool _TryMergeWith(RacingLineItem otherItem,
			float maxDistanceOffset, float minForwardDotProduct,
			out RacingLineItem item)
		{
			if (!CanMergeWith(otherItem, maxDistanceOffset, minForwardDotProduct, out item))
			{
				item = new RacingLineItemCollection(_blockIndex, _blockTime, this, otherItem);
				otherItem.MainItem = item;
				return false;
			}
			return true;
		}
		/// <summary>
		/// When the other side is a collection, the call is turned around with this node as the
		/// argument, so the collection handles the merge.
		/// </summary>
		protected virtual bool TryMergeWith(RacingLineItem otherItem,
			float maxDistanceOffset, float minForwardDotProduct,
			out RacingLineItem item)
		{
			if (otherItem is RacingLineItemCollection)
			{
				return ((RacingLineItemCollection)otherItem).TryMergeWith(this, maxDistanceOffset, minForwardDotProduct, out item);
			}
			else
			{
				return _TryMergeWith(otherItem, maxDistanceOffset, minForwardDotProduct, out item);
			}
		}

		/// <summary>
		/// Ignores the success flag: the caller gets this node or the new collection either way.
		/// </summary>
		internal RacingLineItem MergeWith(RacingLineItem otherItem, float maxDistanceOffset, float minForwardDotProduct)
		{
			TryMergeWith(otherItem, maxDistanceOffset, minForwardDotProduct, out RacingLineItem item);
			return item;
		}

		/// <summary>
		/// Checks the candidate against the current PreviousItem. On success the link is set to the
		/// node CanMergeWith returned through its out parameter, which the base node fills with the
		/// candidate itself; on failure the link is cleared.
		/// </summary>
		internal virtual bool TryRebindWithPreviousItem(RacingLineItem previousItem,
			float maxDistanceOffset, float minForwardDotProduct)
		{
			if (!previousItem.CanMergeWith(PreviousItem, maxDistanceOffset, minForwardDotProduct, out previousItem))
			{
				PreviousItem = null;
				return false;
			}
			PreviousItem = previousItem;
			return true;
		}
		/// <summary>
		/// Same as TryRebindWithPreviousItem, for the next neighbour.
		/// </summary>
		internal virtual bool TryRebindWithNextItem(RacingLineItem nextItem,
			float maxDistanceOffset, float minForwardDotProduct)
		{
			if (!nextItem.CanMergeWith(NextItem, maxDistanceOffset, minForwardDotProduct, out nextItem))
			{
				NextItem = null;
				return false;
			}
			NextItem = nextItem;
			return true;
		}

		/// <summary>
		/// Resolves the stored co-item index inside the neighbour before linking, so a link saved
		/// to one member of a group is restored to that member; the base GetItem returns the
		/// neighbour itself.
		/// </summary>
		internal virtual void BindWithPreviousItem(RacingLineItem previousItem)
		{
			previousItem = previousItem != null ? previousItem.GetItem(_previousItemCoItemIndex) : null;
			SetPreviousItem(previousItem);
		}

		internal virtual void BindWithNextItem(RacingLineItem nextItem)
		{
			nextItem = nextItem != null ? nextItem.GetItem(_nextItemCoItemIndex) : null;
			SetNextItem(nextItem);
		}

		/// <summary>
		/// Places the line point by the coefficient; e.g. 0.25 gives 75% of the effective left edge
		/// plus 25% of the effective right edge. It then refreshes this node, the previous node's
		/// next-side data and the next node's previous-side data, all of which depend on this
		/// point.
		/// </summary>
		internal void UpdatePosition()
		{
			_position = (1f - _coefficient) * _effectiveLeftPosition + _coefficient * _effectiveRightPosition;
			UpdatePrecomputedData();
			if (_previousItem != null)
			{
				_previousItem.TryUpdateDataAssociatedWithNextItem();
			}
			if (_nextItem != null)
			{
				_nextItem.TryUpdateDataAssociatedWithPreviousItem();
			}
		}

		/// <summary>
		/// Inverse of UpdatePosition: projects the point on _right from the effective left edge and
		/// divides by the effective width, clamping to 0–1. E.g. 2 units into an 8-unit effective
		/// width gives 0.25. Writing the field directly makes UpdatePosition run even when the
		/// coefficient is unchanged.
		/// </summary>
		void SetPosition(Vector3 position)
		{
			_coefficient = ((position - _effectiveLeftPosition).DotProduct(_right) / _effectiveWidth).Clamp(0f, 1f);
			UpdatePosition();
		}

		/// <summary>
		/// Fraction of the total width measured from the extreme left edge, capped at 1 but not
		/// floored. With a total width of 13, a point 6.5 from the extreme left gives 0.5, one at
		/// 20 gives 1 and one at -2 gives about -0.15. A zero total width returns 0.
		/// </summary>
		internal float GetLateralCoefficient(Vector3 position)
		{
			float outsideDistance = (position - _extremeLeftPosition).DotProduct(_right);
			if (_totalWidth == 0f)
			{
				return 0f;
			}
			return Math.Min(1f, outsideDistance / _totalWidth);
		}
		/// <summary>
		/// Vector3.Lerp clamps its factor, so coefficients below 0 or above 1 map to the extreme
		/// edges.
		/// </summary>
		internal Vector3 GetPositionFromLateralCoefficient(float lateralCoefficient)
		{
			return Vector3.Lerp(_extremeLeftPosition, _extremeRightPosition, lateralCoefficient);
		}

		/// <summary>
		/// Signed offset from the line point divided by the effective width on the point's side, in
		/// -1..1; signedWidth is that width, negated on the left. With an effective right width of
		/// 4, a point 2 to the right gives 0.5 and one 6 to the right gives 1. A zero width on that
		/// side returns 0.
		/// </summary>
		internal float GetLateralDeviationCoefficient(Vector3 position, out float signedWidth)
		{
			float outsideDistance = (position - _position).DotProduct(_right);
			if (outsideDistance < 0f)
			{
				signedWidth = -_effectiveLeftWidth;
				if (_effectiveLeftWidth == 0f)
				{
					return 0f;
				}
				return Math.Max(-1f, outsideDistance / _effectiveLeftWidth);
			}
			signedWidth = _effectiveRightWidth;
			if (_effectiveRightWidth == 0f)
			{
				return 0f;
			}
			return Math.Min(1f, outsideDistance / _effectiveRightWidth);
		}
		/// <summary>
		/// Inverse of GetLateralDeviationCoefficient: negative values move toward the effective
		/// left edge and positive ones toward the effective right edge, stopping at the edge.
		/// </summary>
		internal Vector3 GetPositionFromLateralDeviationCoefficient(float lateralDeviationCoefficient)
		{
			if (lateralDeviationCoefficient < 0f)
			{
				return Vector3.Lerp(_position, _effectiveLeftPosition, Mathf.Min(1f, -lateralDeviationCoefficient));
			}
			return Vector3.Lerp(_position, _effectiveRightPosition, Mathf.Min(1f, lateralDeviationCoefficient));
		}

		/// <summary>
		/// float.MaxValue means "not given" for each coefficient. A lateral coefficient wins over a
		/// deviation coefficient, and with neither the line point is returned.
		/// </summary>
		internal Vector3 GetPosition(float lateralCoefficient = float.MaxValue,
			float lateralDeviationCoefficient = float.MaxValue)
		{
			if (lateralCoefficient != float.MaxValue)
			{
				return GetPositionFromLateralCoefficient(lateralCoefficient);
			}
			if (lateralDeviationCoefficient != float.MaxValue)
			{
				return GetPositionFromLateralDeviationCoefficient(lateralDeviationCoefficient);
			}
			return _position;
		}

		/// <summary>
		/// Starts the walk from this node's own point in the chosen lateral mode.
		/// </summary>
		Vector3 GetPositionRec(float length, float lateralCoefficient, float lateralDeviationCoefficient,
			ref float minSignedCurvatureRadius, ref float minSignedCurvatureRadiusDistance,
			ref float maxNegativeSlopeRadius, ref float maxNegativeSlopeRadiusDistance,
			out RacingLineItem item, out float lerpCoefficient,
			RacingLineItem itemLimit = null)
		{
			
			return GetPositionRec(GetPosition(lateralCoefficient, lateralDeviationCoefficient), length,
				lateralCoefficient, lateralDeviationCoefficient,
				ref minSignedCurvatureRadius, ref minSignedCurvatureRadiusDistance,
				ref maxNegativeSlopeRadius, ref maxNegativeSlopeRadiusDistance,
				out item, out lerpCoefficient,
				itemLimit);
		}

		/// <summary>
		/// Starts the curvature tracker at float.MaxValue and the slope tracker at float.MinValue,
		/// so the first finite curvature or negative slope visited replaces them.
		/// </summary>
		public Vector3 GetPositionRec(float length, float lateralCoefficient, float lateralDeviationCoefficient,
			out RacingLineItem item, out float lerpCoefficient,
			RacingLineItem itemLimit = null)
		{
			float minInitialSignedCurvatureRadius = float.MaxValue;
			float minInitialSignedCurvatureRadiusDistance = 0f;
			float maxInitialNegativeSlopeRadius = float.MinValue;
			float maxInitialNegativeSlopeRadiusDistance = 0f;
			return GetPositionRec(length, lateralCoefficient, lateralDeviationCoefficient,
				ref minInitialSignedCurvatureRadius, ref minInitialSignedCurvatureRadiusDistance,
				ref maxInitialNegativeSlopeRadius, ref maxInitialNegativeSlopeRadiusDistance,
				out item, out lerpCoefficient,
				itemLimit);
		}
		
		/// <summary>
		/// Walks the chain by a length measured along each node's forward: positive goes toward
		/// next nodes, negative toward previous ones. Each visited node updates the trackers,
		/// keeping the curvature radius with the smallest magnitude and the negative slope radius
		/// closest to zero, with the remaining length at that node. On return, item is the node the
		/// result lies on. lerpCoefficient is in 0..1 toward its next node or -1..0 toward its
		/// previous node, the convention the Get*(lerpCoefficient) methods read.
		/// </summary>
		public Vector3 GetPositionRec(Vector3 initialPosition,
			float length, float lateralCoefficient, float lateralDeviationCoefficient,
			ref float minSignedCurvatureRadius, ref float minSignedCurvatureRadiusDistance,
			ref float maxNegativeSlopeRadius, ref float maxNegativeSlopeRadiusDistance,
			out RacingLineItem item, out float lerpCoefficient,
			RacingLineItem itemLimit = null)
		{
			if (Mathf.Abs(minSignedCurvatureRadius) > Mathf.Abs(_curvatureRadius))
			{
				minSignedCurvatureRadius = _curvatureRadius;
				minSignedCurvatureRadiusDistance = length;
			}
			if (_slopeRadius < 0f)
			{
				maxNegativeSlopeRadius = Mathf.Max(_slopeRadius, maxNegativeSlopeRadius);
				maxNegativeSlopeRadiusDistance = length;
			}

			if (length >= 0f)
			{
				// The walk stops at the end of the chain, or before entering itemLimit or a node
				// whose MainItem is itemLimit, and returns this node's point.
				if (_nextItem == null
					|| (itemLimit != null && (_nextItem == itemLimit || _nextItem.MainItem == itemLimit)))
				{
					item = this;
					lerpCoefficient = 0f;
					return GetPosition(lateralCoefficient, lateralDeviationCoefficient);
				}

				// Distance to the next node is projected on this node's forward from
				// initialPosition. If the remaining length fits, or the next node is not ahead,
				// the result is interpolated inside this segment; otherwise the projection is
				// subtracted and the next node continues. E.g. a length of 25 over segments
				// projecting 10 each ends in the third segment with 5 left.
				Vector3 newPosition = _nextItem.GetPosition(lateralCoefficient, lateralDeviationCoefficient);
				float projectedDist = (newPosition - initialPosition).DotProduct(_forward);
				if (length < projectedDist || projectedDist <= 0f)
				{
					item = this;
					// A zero projection cannot be interpolated, so the start point is returned.
					if (projectedDist == 0f)
					{
						lerpCoefficient = 0f;
						return initialPosition;
					}
					lerpCoefficient = Utils.ClampedIntervalLerp(length, 0f, projectedDist, 0f, 1f);
					return Vector3.Lerp(initialPosition, newPosition, lerpCoefficient);
				}

				length -= projectedDist;
				// itemLimit is passed on, so every item on the walk checks it.
				return _nextItem.GetPositionRec(length, lateralCoefficient, lateralDeviationCoefficient,
					ref minSignedCurvatureRadius, ref minSignedCurvatureRadiusDistance,
					ref maxNegativeSlopeRadius, ref maxNegativeSlopeRadiusDistance,
					out item, out lerpCoefficient,
					itemLimit);
			}
			else
			{
				// Backward walk, mirrored: projections toward previous nodes are negative, and the
				// coefficient runs from -1 at the previous node to 0 at this one, hence the +1 in
				// the final Lerp.
				if (_previousItem == null
					|| (itemLimit != null && (_previousItem == itemLimit || _previousItem.MainItem == itemLimit)))
				{
					item = this;
					lerpCoefficient = 0f;
					return GetPosition(lateralCoefficient, lateralDeviationCoefficient);
				}

				Vector3 newPosition = _previousItem.GetPosition(lateralCoefficient, lateralDeviationCoefficient);
				float projectedDist = (newPosition - initialPosition).DotProduct(_forward);
				if (length > projectedDist || projectedDist >= 0f)
				{
					item = this;
					if (projectedDist == 0f)
					{
						lerpCoefficient = 0f;
						return initialPosition;
					}
					lerpCoefficient = Utils.ClampedIntervalLerp(length, 0f, projectedDist, 0f, -1f);
					return Vector3.Lerp(newPosition, initialPosition, lerpCoefficient + 1f);
				}

				length -= projectedDist;
				return _previousItem.GetPositionRec(length, lateralCoefficient, lateralDeviationCoefficient,
					ref minSignedCurvatureRadius, ref minSignedCurvatureRadiusDistance,
					ref maxNegativeSlopeRadius, ref maxNegativeSlopeRadiusDistance,
					out item, out lerpCoefficient,
					itemLimit);
			}
		}

		/// <summary>
		/// Same walk with fresh trackers, for callers that only need the position, node and
		/// coefficient.
		/// </summary>
		public Vector3 GetPositionRec(Vector3 initialPosition, float length, float lateralCoefficient, float lateralDeviationCoefficient,
			out RacingLineItem item, out float lerpCoefficient,
			RacingLineItem itemLimit = null)
		{
			float minInitialSignedCurvatureRadius = float.MaxValue;
			float minInitialSignedCurvatureRadiusDistance = 0f;
			float maxInitialNegativeSlopeRadius = float.MinValue;
			float maxInitialNegativeSlopeRadiusDistance = 0f;
			return GetPositionRec(initialPosition, length, lateralCoefficient, lateralDeviationCoefficient,
				ref minInitialSignedCurvatureRadius, ref minInitialSignedCurvatureRadiusDistance,
				ref maxInitialNegativeSlopeRadius, ref maxInitialNegativeSlopeRadiusDistance,
				out item, out lerpCoefficient,
				itemLimit);
		}
		/// <summary>
		/// Keeps the caller's trackers but discards the node and coefficient.
		/// </summary>
		public Vector3 GetPositionRec(Vector3 initialPosition, float length, float lateralCoefficient, float lateralDeviationCoefficient,
			ref float minSignedCurvatureRadius, ref float minSignedCurvatureRadiusDistance,
			ref float maxNegativeSlopeRadius, ref float maxNegativeSlopeRadiusDistance,
			RacingLineItem itemLimit = null)
		{
			return GetPositionRec(initialPosition, length, lateralCoefficient, lateralDeviationCoefficient,
				ref minSignedCurvatureRadius, ref minSignedCurvatureRadiusDistance,
				ref maxNegativeSlopeRadius, ref maxNegativeSlopeRadiusDistance,
				out _, out _,
				itemLimit);
		}

		/// <summary>
		/// Returns only the position; the trackers start fresh and are discarded.
		/// </summary>
		public Vector3 GetPositionRec(Vector3 initialPosition, float length, float lateralCoefficient, float lateralDeviationCoefficient,
			RacingLineItem itemLimit = null)
		{
			float minInitialSignedCurvatureRadius = float.MaxValue;
			float minInitialSignedCurvatureRadiusDistance = 0f;
			float maxInitialNegativeSlopeRadius = float.MinValue;
			float maxInitialNegativeSlopeRadiusDistance = 0f;
			return GetPositionRec(initialPosition, length, lateralCoefficient, lateralDeviationCoefficient,
				ref minInitialSignedCurvatureRadius, ref minInitialSignedCurvatureRadiusDistance,
				ref maxInitialNegativeSlopeRadius, ref maxInitialNegativeSlopeRadiusDistance,
				out _, out _,
				itemLimit);
		}

		/// <summary>
		/// Tests whether point lies on the segment from this node to the next. The segment is
		/// bounded by a plane through this node's point normal to its forward and a plane through
		/// the next node's point normal to the next node's forward. A point outside either plane
		/// returns false, with the nearer end as nearest position. Inside, the lateral offset along
		/// the interpolated right vector must be within 50 units without widthLimit, or within the
		/// interpolated total width on that side with it.
		/// </summary>
		internal bool Contains(Vector3 point, Vector3 direction, bool rejectReversedItem,
			out bool isReversedItem,
			out float distance, out Vector3 nearestPosition, out float nearestPositionLerpCoefficient,
			out float lateralCoefficient, out float lateralDeviationCoefficient, out float signedWidth,
			bool widthLimit)
		{
			// Reversed nodes report distance float.MaxValue, so they never win a nearest-distance
			// comparison.
			isReversedItem = _forward.DotProduct(direction) < 0f;
			if (rejectReversedItem && isReversedItem)
			{
				distance = float.MaxValue;
				nearestPosition = _position;
				nearestPositionLerpCoefficient = 0f;
				lateralCoefficient = 0f;
				lateralDeviationCoefficient = 0f;
				signedWidth = 0f;
				return false;
			}

			Vector3 pointOffset = point - _position;
			if (_nextItem == null)
			{
				distance = pointOffset.magnitude;
				nearestPosition = _position;
				nearestPositionLerpCoefficient = 0f;
				lateralCoefficient = 0f;
				lateralDeviationCoefficient = 0f;
				signedWidth = 0f;
				return false;
			}
			float itemLengthOffset = Vector3.Dot(_forward, pointOffset);
			if (itemLengthOffset < 0f)
			{
				distance = pointOffset.magnitude;
				nearestPosition = _position;
				nearestPositionLerpCoefficient = 0f;
				lateralCoefficient = 0f;
				lateralDeviationCoefficient = 0f;
				signedWidth = 0f;
				return false;
			}

			Vector3 nextItemForward = _nextItem._forward;
			Vector3 nextPointOffset = _nextItem._position - point;
			float nextItemLengthOffset = Vector3.Dot(nextItemForward, nextPointOffset);
			// Past the next node's plane, the next node is the nearest point and is reported with
			// coefficient 1.
			if (nextItemLengthOffset <= 0f)
			{
				distance = nextPointOffset.magnitude;
				nearestPosition = _nextItem._position;
				nearestPositionLerpCoefficient = 1f;
				lateralCoefficient = 0f;
				lateralDeviationCoefficient = 0f;
				signedWidth = 0f;
				return false;
			}

			float directionDotProduct = Vector3.Dot(_forward, nextItemForward);
			// Forwards 90 degrees or more apart give a dot product below epsilon, and so does a
			// next node whose forward is zero because it ends the chain; both are treated as past
			// the segment.
			if (directionDotProduct < Mathf.Epsilon)
			{
				distance = nextPointOffset.magnitude;
				nearestPosition = _nextItem._position;
				nearestPositionLerpCoefficient = 1f;
				lateralCoefficient = 0f;
				lateralDeviationCoefficient = 0f;
				signedWidth = 0f;
				return false;
			}
			// The distance to the next plane is scaled by 1/dot before the split; e.g. distances
			// of 3 and 1 with parallel forwards give a coefficient of 0.75.
			nextItemLengthOffset /= directionDotProduct;
			nearestPositionLerpCoefficient = itemLengthOffset / (itemLengthOffset + nextItemLengthOffset);
			// Lateral values and signedWidth are computed against both nodes and blended with the
			// same coefficient.
			lateralCoefficient = Utils.Lerp(
				GetLateralCoefficient(point),
				_nextItem.GetLateralCoefficient(point),
				nearestPositionLerpCoefficient);
			lateralDeviationCoefficient = Utils.Lerp(
				GetLateralDeviationCoefficient(point, out signedWidth),
				_nextItem.GetLateralDeviationCoefficient(point, out float nextItemLateralDeviationSignedWidth),
				nearestPositionLerpCoefficient);
			signedWidth = Utils.Lerp(signedWidth, nextItemLateralDeviationSignedWidth, nearestPositionLerpCoefficient);

			nearestPosition = Vector3.Lerp(_position, _nextItem._position, nearestPositionLerpCoefficient);
			Vector3 nearestPointOffset = point - nearestPosition;
			distance = nearestPointOffset.magnitude;

			Vector3 lerpRight = Vector3.Lerp(_right, _nextItem.Right, nearestPositionLerpCoefficient).normalized;
			float result = Vector3.Dot(nearestPointOffset, lerpRight);
			if (!widthLimit)
			{
				return Mathf.Abs(result) <= 50f;
			}
			if (result < 0f)
			{
				float leftWidth = Mathf.Lerp(_totalLeftWidth, _nextItem._totalLeftWidth, nearestPositionLerpCoefficient);
				return -result <= leftWidth;
			}
			else
			{
				float rightWidth = Mathf.Lerp(_totalRightWidth, _nextItem._totalRightWidth, nearestPositionLerpCoefficient);
				return result <= rightWidth;
			}
		}
		/// <summary>
		/// Base version for a single node: its own nearest point is also reported as the main
		/// node's, and overrides can report a different nearest node.
		/// </summary>
		internal virtual bool Contains(Vector3 point, Vector3 direction, bool rejectReversedItem,
			out bool isReversedItem,
			out float distance,
			out Vector3 mainItemNearestPosition, out float mainItemNearestPositionLerpCoefficient,
			out RacingLineItem nearestItem, out Vector3 nearestPosition, out float nearestPositionLerpCoefficient,
			out float lateralCoefficient, out float lateralDeviationCoefficient, out float signedWidth,
			bool widthLimit, bool exploreAllItems)
		{
			nearestItem = this;
			bool temp = Contains(point, direction, rejectReversedItem, out isReversedItem, out distance,
				out nearestPosition, out nearestPositionLerpCoefficient,
				out lateralCoefficient, out lateralDeviationCoefficient, out signedWidth, widthLimit);
			mainItemNearestPosition = nearestPosition;
			mainItemNearestPositionLerpCoefficient = nearestPositionLerpCoefficient;
			return temp;
		}

		/// <summary>
		/// Wrong-way state with hysteresis. It turns on only when the nearest position moved
		/// backward along the line and the direction points against the node's forward beyond
		/// Mathf.Epsilon. It turns off only when both values are positive, and anything else keeps
		/// the previous state. E.g. previous false, offset -0.2 and dot -0.9 give true; previous
		/// true, offset -0.1 and dot 0.8 stay true.
		/// </summary>
		bool IsOnWrongWay(bool previousOnWrongWayState,
			Vector3 direction, RacingLineItem nearestItem, float nearestLengthOffset)
		{
			float dotProduct = nearestItem.Forward.DotProduct(direction);
			if (!previousOnWrongWayState)
			{
				if (nearestLengthOffset < 0f && dotProduct < -Mathf.Epsilon)
				{
					return true;
				}
				else
				{
					return previousOnWrongWayState;
				}
			}
			else
			{
				if (nearestLengthOffset > 0f && dotProduct > Mathf.Epsilon)
				{
					return false;
				}
				else
				{
					return previousOnWrongWayState;
				}
			}
		}

		/// <summary>
		/// Backward step of the nearest-position search; each node, or its junction main node, is
		/// tested with Contains. A hit stores the results, and the length offsets gain the
		/// position's offset from the next node. On a miss, a closer candidate still replaces the
		/// best so far, and the node's negative length is added to the offsets and to the remaining
		/// budget mainItemMaxLengthOffset. The search then moves to the previous node until the
		/// budget is used up or the chain ends.
		/// </summary>
		bool TryGetPreviousNearestPositionRec(Vector3 point, Vector3 direction, bool rejectReversedItem,
			ref float minDistance,
			bool previousOnWrongWayState, ref bool isOnWrongWay,
			ref float mainItemMaxLengthOffset,
			ref Vector3 mainItemNearestPosition, ref float mainItemNearestLengthOffset, ref float mainItemNearestPositionLerpCoefficient,
			ref RacingLineItem nearestItem, ref Vector3 nearestPosition, ref float nearestLengthOffset, ref float nearestPositionLerpCoefficient,
			ref float lateralCoefficient, ref float lateralDeviationCoefficient, ref float signedWidth,
			bool widthLimit, bool exploreAllItems)
		{
			// A node owned by a junction is tested through its junction main node.
			RacingLineItem mainItem = _mainItem != null && _mainItem.IsJunctionItem ? _mainItem : this;
			if (mainItem.Contains(point, direction, rejectReversedItem, out bool isReversedItem, out float distance,
					out Vector3 temporaryMainItemNearestPosition, out float temporaryMainItemNearestPositionLerpCoefficient,
					out RacingLineItem temporaryNearestItem,
					out Vector3 temporaryNearestPosition, out float temporaryNearestPositionLerpCoefficient,
					out float temporaryLateralCoefficient, out float temporaryLateralDeviationCoefficient, out float temporarySignedWidth,
					widthLimit, exploreAllItems))
			{
				minDistance = distance;
				mainItemNearestPosition = temporaryMainItemNearestPosition;
				mainItemNearestLengthOffset = mainItemNearestLengthOffset
					+ (temporaryMainItemNearestPosition - mainItem.NextItem.Position).DotProduct(mainItem.Forward);
				mainItemNearestPositionLerpCoefficient = temporaryMainItemNearestPositionLerpCoefficient;
				nearestItem = temporaryNearestItem;
				nearestPosition = temporaryNearestPosition;
				nearestLengthOffset = nearestLengthOffset
					+ (temporaryNearestPosition - nearestItem.NextItem.Position).DotProduct(nearestItem.Forward);
				nearestPositionLerpCoefficient = temporaryNearestPositionLerpCoefficient;
				lateralCoefficient = temporaryLateralCoefficient;
				lateralDeviationCoefficient = temporaryLateralDeviationCoefficient;
				signedWidth = temporarySignedWidth;
				isOnWrongWay = IsOnWrongWay(previousOnWrongWayState, direction, nearestItem, nearestLengthOffset);
				return true;
			}
			else
			{
				if (distance < minDistance)
				{
					minDistance = distance;
					mainItemNearestPosition = temporaryMainItemNearestPosition;
					mainItemNearestPositionLerpCoefficient = temporaryMainItemNearestPositionLerpCoefficient;
					nearestItem = temporaryNearestItem;
					nearestPosition = temporaryNearestPosition;
					nearestPositionLerpCoefficient = temporaryNearestPositionLerpCoefficient;
					lateralCoefficient = temporaryLateralCoefficient;
					lateralDeviationCoefficient = temporaryLateralDeviationCoefficient;
					signedWidth = temporarySignedWidth;
					isOnWrongWay = IsOnWrongWay(previousOnWrongWayState, direction, nearestItem, nearestLengthOffset);
				}

				float mainItemLengthOffset = (mainItem.Position - mainItem.NextItem.Position).DotProduct(mainItem.Forward);
				mainItemNearestLengthOffset = mainItemNearestLengthOffset + mainItemLengthOffset;

				float itemLengthOffset = (temporaryNearestItem.Position - temporaryNearestItem.NextItem.Position).DotProduct(temporaryNearestItem.Forward);
				nearestLengthOffset = nearestLengthOffset + itemLengthOffset;

				mainItemMaxLengthOffset += mainItemLengthOffset;
				if (mainItemMaxLengthOffset <= 0f)
				{
					return false;
				}

				RacingLineItem tempItem = temporaryNearestItem.PreviousItem;
				return tempItem != null && tempItem.TryGetPreviousNearestPositionRec(
					point, direction, rejectReversedItem, ref minDistance,
					previousOnWrongWayState, ref isOnWrongWay, ref mainItemMaxLengthOffset,
					ref mainItemNearestPosition, ref mainItemNearestLengthOffset, ref mainItemNearestPositionLerpCoefficient,
					ref nearestItem, ref nearestPosition, ref nearestLengthOffset, ref nearestPositionLerpCoefficient,
					ref lateralCoefficient, ref lateralDeviationCoefficient, ref signedWidth,
					widthLimit, exploreAllItems);
			}
		}
		/// <summary>
		/// Forward step, mirrored. Hit offsets are measured from the node's own point. A miss adds
		/// the segment length toward the next node to the offsets and subtracts it from the budget
		/// before moving on.
		/// </summary>
		bool TryGetNextNearestPositionRec(Vector3 point, Vector3 direction, bool rejectReversedItem,
					ref float minDistance,
					bool previousOnWrongWayState, ref bool isOnWrongWay,
					ref float mainItemMaxLengthOffset,
					ref Vector3 mainItemNearestPosition, ref float mainItemNearestLengthOffset, ref float mainItemNearestPositionLerpCoefficient,
					ref RacingLineItem nearestItem, ref Vector3 nearestPosition, ref float nearestLengthOffset, ref float nearestPositionLerpCoefficient,
					ref float lateralCoefficient, ref float lateralDeviationCoefficient, ref float signedWidth,
					bool widthLimit, bool exploreAllItems)
		{
			RacingLineItem mainItem = _mainItem != null && _mainItem.IsJunctionItem ? _mainItem : this;
			if (mainItem.Contains(point, direction, rejectReversedItem, out bool isReversedItem, out float distance,
					out Vector3 temporaryMainItemNearestPosition, out float temporaryMainItemNearestPositionLerpCoefficient,
					out RacingLineItem temporaryNearestItem,
					out Vector3 temporaryNearestPosition, out float temporaryNearestPositionLerpCoefficient,
					out float temporaryLateralCoefficient, out float temporaryLateralDeviationCoefficient, out float temporarySignedWidth,
					widthLimit, exploreAllItems))
			{
				minDistance = distance;
				mainItemNearestPosition = temporaryMainItemNearestPosition;
				mainItemNearestLengthOffset = mainItemNearestLengthOffset
					+ (temporaryMainItemNearestPosition - mainItem.Position).DotProduct(mainItem.Forward);
				mainItemNearestPositionLerpCoefficient = temporaryMainItemNearestPositionLerpCoefficient;
				nearestItem = temporaryNearestItem;
				nearestPosition = temporaryNearestPosition;
				nearestLengthOffset = nearestLengthOffset
					+ (temporaryNearestPosition - nearestItem.Position).DotProduct(nearestItem.Forward);
				nearestPositionLerpCoefficient = temporaryNearestPositionLerpCoefficient;
				lateralCoefficient = temporaryLateralCoefficient;
				lateralDeviationCoefficient = temporaryLateralDeviationCoefficient;
				signedWidth = temporarySignedWidth;
				isOnWrongWay = IsOnWrongWay(previousOnWrongWayState, direction, nearestItem, nearestLengthOffset);
				return true;
			}
			else
			{
				if (distance < minDistance)
				{
					minDistance = distance;
					mainItemNearestPosition = temporaryMainItemNearestPosition;
					mainItemNearestPositionLerpCoefficient = temporaryMainItemNearestPositionLerpCoefficient;
					nearestItem = temporaryNearestItem;
					nearestPosition = temporaryNearestPosition;
					nearestPositionLerpCoefficient = temporaryNearestPositionLerpCoefficient;
					lateralCoefficient = temporaryLateralCoefficient;
					lateralDeviationCoefficient = temporaryLateralDeviationCoefficient;
					signedWidth = temporarySignedWidth;
					isOnWrongWay = IsOnWrongWay(previousOnWrongWayState, direction, nearestItem, nearestLengthOffset);
				}

				RacingLineItem tempItem = temporaryNearestItem.NextItem;
				if (tempItem == null)
				{
					return false;
				}

				float mainItemLengthOffset = (mainItem.NextItem.Position - mainItem.Position).DotProduct(mainItem.Forward);
				mainItemNearestLengthOffset = mainItemNearestLengthOffset + mainItemLengthOffset;

				float itemLengthOffset = (tempItem.Position - temporaryNearestItem.Position).DotProduct(temporaryNearestItem.Forward);
				nearestLengthOffset = nearestLengthOffset + itemLengthOffset;

				mainItemMaxLengthOffset -= mainItemLengthOffset;
				if (mainItemMaxLengthOffset <= 0f)
				{
					return false;
				}

				return tempItem.TryGetNextNearestPositionRec(
					point, direction, rejectReversedItem, ref minDistance,
					previousOnWrongWayState, ref isOnWrongWay, ref mainItemMaxLengthOffset,
					ref mainItemNearestPosition, ref mainItemNearestLengthOffset, ref mainItemNearestPositionLerpCoefficient,
					ref nearestItem, ref nearestPosition, ref nearestLengthOffset, ref nearestPositionLerpCoefficient,
					ref lateralCoefficient, ref lateralDeviationCoefficient, ref signedWidth,
					widthLimit, exploreAllItems);
			}
		}

		/// <summary>
		/// Finds where point lies on the line near this node. On a hit here, the length offsets are
		/// the movement of the nearest positions since the previous ones, projected on forward, and
		/// they drive IsOnWrongWay. On a miss, the search continues backward or forward from the
		/// candidate, spending at most mainItemMaxLengthOffset of main-node length. At the end of
		/// the chain or when the budget runs out it returns false and keeps the closest candidate
		/// found.
		/// </summary>
		internal bool TryGetNearestPosition(Vector3 point, Vector3 direction, bool rejectReversedItem,
			bool isForwardSearch, bool previousOnWrongWayState, out bool isOnWrongWay,
			float mainItemMaxLengthOffset,
			Vector3 mainItemPreviousNearestPosition,
			out Vector3 mainItemNearestPosition, out float mainItemNearestLengthOffset, out float mainItemNearestPositionLerpCoefficient,
			Vector3 previousNearestPosition,
			out RacingLineItem nearestItem, out Vector3 nearestPosition, out float nearestLengthOffset, out float nearestPositionLerpCoefficient,
			out float lateralCoefficient, out float lateralDeviationCoefficient, out float signedWidth,
			bool widthLimit, bool exploreAllItems)
		{
			RacingLineItem mainItem = _mainItem != null && _mainItem.IsJunctionItem ? _mainItem : this;
			float distance;
			if (mainItem.Contains(point, direction, rejectReversedItem, out bool isReversedItem, out distance,
					out mainItemNearestPosition, out mainItemNearestPositionLerpCoefficient,
					out nearestItem,
					out nearestPosition, out nearestPositionLerpCoefficient,
					out lateralCoefficient, out lateralDeviationCoefficient, out signedWidth,
					widthLimit, exploreAllItems))
			{
				mainItemNearestLengthOffset = (mainItemNearestPosition - mainItemPreviousNearestPosition).DotProduct(mainItem.Forward);
				nearestLengthOffset = (nearestPosition - previousNearestPosition).DotProduct(nearestItem.Forward);
				isOnWrongWay = IsOnWrongWay(previousOnWrongWayState, direction, nearestItem, nearestLengthOffset);
				return true;
			}

			isOnWrongWay = false;
			RacingLineItem tempItem = nearestItem.NextItem;
			if (tempItem == null)
			{
				isOnWrongWay = previousOnWrongWayState;
				mainItemNearestLengthOffset = 0f;
				nearestLengthOffset = 0f;
				lateralCoefficient = 0f;
				lateralDeviationCoefficient = 0f;
				signedWidth = 0f;
				return false;
			}

			// Backward search: the offsets start at this node's point, and the budget grows by
			// that offset, which is negative when this node lies behind the previous nearest
			// position. Without budget or a previous node, the search stops with zeroed lateral
			// values and the previous wrong-way state.
			if (!isForwardSearch)
			{
				mainItemNearestLengthOffset = (mainItem.Position - mainItemPreviousNearestPosition).DotProduct(mainItem.Forward);
				nearestLengthOffset = (nearestItem.Position - previousNearestPosition).DotProduct(nearestItem.Forward);

				mainItemMaxLengthOffset += mainItemNearestLengthOffset;
				if (mainItemMaxLengthOffset <= 0f || _previousItem == null)
				{
					isOnWrongWay = previousOnWrongWayState;
					lateralCoefficient = 0f;
					lateralDeviationCoefficient = 0f;
					signedWidth = 0f;
					return false;
				}
				return nearestItem.PreviousItem.TryGetPreviousNearestPositionRec(
					point, direction, rejectReversedItem, ref distance,
					previousOnWrongWayState, ref isOnWrongWay, ref mainItemMaxLengthOffset,
					ref mainItemNearestPosition, ref mainItemNearestLengthOffset, ref mainItemNearestPositionLerpCoefficient,
					ref nearestItem, ref nearestPosition, ref nearestLengthOffset, ref nearestPositionLerpCoefficient,
					ref lateralCoefficient, ref lateralDeviationCoefficient, ref signedWidth,
					widthLimit, exploreAllItems);
			}

			// Forward search: the offsets start at the next node, and the lateral values from the
			// current candidate stand as the result unless a later node does better.
			mainItemNearestLengthOffset = (mainItem.NextItem.Position - mainItemPreviousNearestPosition).DotProduct(mainItem.Forward);
			nearestLengthOffset = (tempItem.Position - previousNearestPosition).DotProduct(nearestItem.Forward);

			lateralCoefficient = nearestItem.GetLateralCoefficient(point);
			lateralDeviationCoefficient = nearestItem.GetLateralDeviationCoefficient(point, out signedWidth);

			mainItemMaxLengthOffset -= mainItemNearestLengthOffset;
			if (mainItemMaxLengthOffset <= 0f)
			{
				isOnWrongWay = previousOnWrongWayState;
				return false;
			}
			return tempItem.TryGetNextNearestPositionRec(
				point, direction, rejectReversedItem, ref distance,
				previousOnWrongWayState, ref isOnWrongWay, ref mainItemMaxLengthOffset,
				ref mainItemNearestPosition, ref mainItemNearestLengthOffset, ref mainItemNearestPositionLerpCoefficient,
				ref nearestItem, ref nearestPosition, ref nearestLengthOffset, ref nearestPositionLerpCoefficient,
				ref lateralCoefficient, ref lateralDeviationCoefficient, ref signedWidth,
				widthLimit, exploreAllItems);
		}

		/// <summary>
		/// Extends a turn while the curvature keeps the first node's sign and its magnitude stays
		/// at or below absMaxCurvatureRadius. Each node adds its segment length and its turn angle,
		/// arc length over radius converted to degrees; e.g. 5 units at radius 50 add 0.1 rad,
		/// about 5.7 degrees. Returns true with lastItem on the first node outside the turn.
		/// Returns false when the chain ends or when the limit node is reached, after that node's
		/// segment is counted.
		/// </summary>
		bool TryGetNextTurnRec(RacingLineItem limitItem, float firstItemCurvatureRadius, float absMaxCurvatureRadius,
			out RacingLineItem lastItem,
			ref float length, ref float angleInDeg)
		{
			if (_nextItem == null)
			{
				lastItem = this;
				return false;
			}

			float absCurvatureRadius = Mathf.Abs(_curvatureRadius);
			if (Mathf.Sign(firstItemCurvatureRadius) != Mathf.Sign(_curvatureRadius) || absCurvatureRadius > absMaxCurvatureRadius)
			{
				lastItem = this;
				return true;
			}

			length += _positionOffsetToNextItemMagnitude;
			angleInDeg += Constants.RadToDeg * (_positionOffsetToNextItemMagnitude / _curvatureRadius);

			if (this == limitItem || _mainItem == limitItem)
			{
				lastItem = limitItem;
				return false;
			}

			return _nextItem.TryGetNextTurnRec(limitItem, firstItemCurvatureRadius, absMaxCurvatureRadius,
				out lastItem, ref length, ref angleInDeg);
		}
		/// <summary>
		/// Looks ahead from this node for the first turn at least minLength long that turns at
		/// least absMinAngleInDeg. Straighter nodes are skipped first, and reaching limitItem or
		/// the chain end while skipping returns false. A turn that ends before the limit is
		/// accepted if it meets both thresholds; otherwise the search resumes at the node that
		/// ended it. A turn cut off by the limit or the chain end is judged by the thresholds
		/// alone. E.g. with minLength 20 and 30 degrees, a 15-unit, 40-degree turn is skipped.
		/// </summary>
		internal bool TryGetNextTurn(RacingLineItem limitItem, float minLength, float absMinAngleInDeg, float absMaxCurvatureRadius,
			out RacingLineItem firstItem, out RacingLineItem lastItem, out float length, out float angleInDeg)
		{
			RacingLineItem tempItem = this;
			while (true)
			{
				firstItem = tempItem;
				lastItem = tempItem;
				length = 0f;
				angleInDeg = 0f;
				while (Mathf.Abs(tempItem._curvatureRadius) > absMaxCurvatureRadius)
				{
					if (tempItem == limitItem || tempItem.NextItem == null)
					{
						return false;
					}

					tempItem = tempItem.NextItem;
					firstItem = tempItem;
				}

				if (!tempItem.TryGetNextTurnRec(limitItem, tempItem._curvatureRadius, absMaxCurvatureRadius,
					out lastItem,
					ref length, ref angleInDeg))
				{
					return length >= minLength && Mathf.Abs(angleInDeg) >= absMinAngleInDeg;
				}
				else
				{
					// Stepping to the next node when the turn ended at its own start keeps the
					// loop moving forward.
					tempItem = lastItem != tempItem ? lastItem : lastItem.NextItem;
				}

				if (length >= minLength && Mathf.Abs(angleInDeg) >= absMinAngleInDeg)
				{
					break;
				}
			}
			return true;
		}

		internal float GetBumpRadius()
		{
			return 0f;
		}

		/// <summary>
		/// Makes this node an in-between sample of two neighbours. Links are assigned directly, so
		/// co-item indices stay untouched and the neighbours do not link back. Index and block data
		/// come from previousItem. Edges, coefficient, vehicle half width, right vector, effective
		/// edges, line point and weight are interpolated, while the road-side margins and extreme
		/// edges keep this node's values. If UpdatePrecomputedData swaps the edges,
		/// InitializeInternalData replaces the interpolated effective edges and line point.
		/// </summary>
		internal void Lerp(RacingLineItem previousItem, RacingLineItem nextItem, float lerpCoefficient)
		{
			_index = previousItem._index;

			_blockIndex = previousItem._blockIndex;
			_blockTime = previousItem._blockTime;

			_previousItem = previousItem;
			_nextItem = nextItem;
			_coefficient = Mathf.Lerp(previousItem._coefficient, nextItem._coefficient, lerpCoefficient);
			_leftPosition = Vector3.Lerp(previousItem._leftPosition, nextItem._leftPosition, lerpCoefficient);
			_rightPosition = Vector3.Lerp(previousItem._rightPosition, nextItem._rightPosition, lerpCoefficient);
			_vehicleHalfWidth = Mathf.Lerp(previousItem._vehicleHalfWidth, nextItem._vehicleHalfWidth, lerpCoefficient);

			_right = Vector3.Lerp(previousItem._right, nextItem._right, lerpCoefficient).normalized;
			_effectiveLeftPosition = Vector3.Lerp(previousItem._effectiveLeftPosition, nextItem._effectiveLeftPosition, lerpCoefficient);
			_effectiveRightPosition = Vector3.Lerp(previousItem._effectiveRightPosition, nextItem._effectiveRightPosition, lerpCoefficient);
			_position = Vector3.Lerp(previousItem._position, nextItem._position, lerpCoefficient);

			_weight = Mathf.Lerp(previousItem._weight, nextItem._weight, lerpCoefficient);

			UpdatePrecomputedData();
		}

		/// <summary>
		/// lerpCoefficient follows the GetPositionRec convention: 0 is this node, and values inside
		/// IsContained(-1, 0) blend from the previous node, so -0.25 gives 75% of this node. Other
		/// values blend toward the next node. The neighbour on the chosen side must exist.
		/// </summary>
		public Vector3 GetLeftPosition(float lerpCoefficient)
		{
			if (lerpCoefficient == 0f)
			{
				return _leftPosition;
			}
			else if (lerpCoefficient.IsContained(-1f, 0f))
			{
				return Vector3.Lerp(_previousItem._leftPosition, _leftPosition, lerpCoefficient + 1f);
			}
			return Vector3.Lerp(_leftPosition, _nextItem._leftPosition, lerpCoefficient);
		}
		public Vector3 GetRightPosition(float lerpCoefficient)
		{
			if (lerpCoefficient == 0f)
			{
				return _rightPosition;
			}
			else if (lerpCoefficient.IsContained(-1f, 0f))
			{
				return Vector3.Lerp(_previousItem._rightPosition, _rightPosition, lerpCoefficient + 1f);
			}
			return Vector3.Lerp(_rightPosition, _nextItem._rightPosition, lerpCoefficient);
		}
		/// <summary>
		/// The blended vectors are renormalized because interpolating two unit vectors shortens the
		/// result.
		/// </summary>
		public Vector3 GetRight(float lerpCoefficient)
		{
			if (lerpCoefficient == 0f)
			{
				return _right;
			}
			else if (lerpCoefficient.IsContained(-1f, 0f))
			{
				return Vector3.Lerp(_previousItem._right, _right, lerpCoefficient + 1f).normalized;
			}
			return Vector3.Lerp(_right, _nextItem._right, lerpCoefficient).normalized;
		}
		public Vector3 GetUp(float lerpCoefficient)
		{
			if (lerpCoefficient == 0f)
			{
				return _up;
			}
			else if (lerpCoefficient.IsContained(-1f, 0f))
			{
				return Vector3.Lerp(_previousItem._up, _up, lerpCoefficient + 1f).normalized;
			}
			return Vector3.Lerp(_up, _nextItem._up, lerpCoefficient).normalized;
		}
		public Vector3 GetForward(float lerpCoefficient)
		{
			if (lerpCoefficient == 0f)
			{
				return _forward;
			}
			else if (lerpCoefficient.IsContained(-1f, 0f))
			{
				return Vector3.Lerp(_previousItem._forward, _forward, lerpCoefficient + 1f).normalized;
			}
			return Vector3.Lerp(_forward, _nextItem._forward, lerpCoefficient).normalized;
		}

		/// <summary>
		/// Keeps the same lateral fraction on both nodes, each across its own extreme width, and
		/// blends the two points.
		/// </summary>
		public Vector3 GetPositionFromLateralCoefficient(float lerpCoefficient, float lateralCoefficient)
		{
			if (lerpCoefficient == 0f)
			{
				return GetPositionFromLateralCoefficient(lateralCoefficient);
			}

			if (lerpCoefficient.IsContained(-1f, 0f))
			{
				return Vector3.Lerp(
					_previousItem.GetPositionFromLateralCoefficient(lateralCoefficient),
					GetPositionFromLateralCoefficient(lateralCoefficient),
					lerpCoefficient + 1f);
			}
			return Vector3.Lerp(
				GetPositionFromLateralCoefficient(lateralCoefficient),
				_nextItem.GetPositionFromLateralCoefficient(lateralCoefficient),
				lerpCoefficient);
		}

		/// <summary>
		/// Builds the orientation from the forward and up interpolated at the same coefficient.
		/// </summary>
		public Quaternion GetRotation(float lerpCoefficient)
		{
			return Quaternion.LookRotation(GetForward(lerpCoefficient), GetUp(lerpCoefficient));
		}

		#endregion

		#region Physical simulation

		/// <summary>
		/// Going through the Coefficient setter recentres the node and runs UpdatePosition only
		/// when the coefficient was not already 0.5.
		/// </summary>
		internal void ClearPhysicalParameters()
		{
			_force = Vector3.zero;
			_velocity = Vector3.zero;
			_angularVelocity = Vector3.zero;
			Coefficient = 0.5f;
		}

		/// <summary>
		/// Explicit Euler step: velocity gains force times deltaTime, the force is cleared, and
		/// velocity keeps only its component along _right, so nodes move only across the road. E.g.
		/// velocity (2,0,3) with right (1,0,0) becomes (2,0,0) and moves the point 0.2 over 0.1 s.
		/// SetPosition then clamps the result to the effective edges.
		/// </summary>
		internal void ApplyForce(float deltaTime)
		{
			_velocity += _force * deltaTime;
			_force = Vector3.zero;
			_velocity = _right * _velocity.DotProduct(_right);
			Vector3 newPosition = _position + _velocity * deltaTime;

			SetPosition(newPosition);
		}

		/// <summary>
		/// Adds this node's spring forces to itself and its neighbours, then integrates this node.
		/// Returns false at the end of the chain, and otherwise whether this node is not itemLimit.
		/// </summary>
		internal bool TrySimulatePosition(bool isComputingShortestPath, float deltaTime,
			RacingLineItem itemLimit)
		{
			if (_nextItem == null)
			{
				ApplyForce(deltaTime);
				return false;
			}

			// Spring force.
			float offset = _positionOffsetToNextItemMagnitude;
			// Length spring along the segment to the next node: stiffness from RacingLineBuilder
			// times the current length, plus damping of the relative speed along forward. The
			// force is added to this node and subtracted from the next, so the pair's total is
			// zero.
			float stiffness = RacingLineBuilder.GetStiffness(isComputingShortestPath, offset);
			float springForceMagnitude = stiffness * offset;
			float normalizedVelocity = (_velocity - _nextItem.Velocity).DotProduct(_forward);
			float damping = -RacingLineBuilder.GetDamping(isComputingShortestPath) * normalizedVelocity;

			Vector3 springForce = (springForceMagnitude + damping) * _forward;
			_force = _force + springForce;
			_nextItem._force = _nextItem._force - springForce;

			// Global damping
			_force = _force
				- RacingLineBuilder.GlobalDamping * _right * _velocity.DotProduct(_right);

			if (_previousItem == null)
			{
				ApplyForce(deltaTime);
				return this != itemLimit;
			}

			// Kink angle between the previous segment and this one, signed by up. The force acts
			// along UpCrossForward, scaled by the inverse of half the segment length, so a 4-unit
			// segment gives a factor of 0.5. An equal total is taken back from the neighbours,
			// half from each.
			float angle = Mathf.Asin(Vector3.Cross(_previousItem.Forward, _forward).DotProduct(_up));
			float angularStiffness = RacingLineBuilder.GetAngularStiffness(isComputingShortestPath, angle);
			float angularForceMagnitude = angularStiffness * angle;
			float normalizedAngularVelocity = (_angularVelocity - _previousItem._angularVelocity).DotProduct(_up);
			float angularDamping = -RacingLineBuilder.GetAngularDamping(isComputingShortestPath) * normalizedAngularVelocity;
			springForce = (angularForceMagnitude + angularDamping) * _upCrossForward / (0.5f * _positionOffsetToNextItemMagnitude);
			_force = _force + springForce;
			Vector3 splitSpringForce = 0.5f * springForce;
			// In TrySimulatePositionRec's forward walk, the previous node has already integrated
			// in this pass, so its share waits for the next pass, while the next node's shares are
			// integrated when the walk reaches it.
			_previousItem._force = _previousItem._force - splitSpringForce;
			_nextItem._force = _nextItem._force - splitSpringForce;

			ApplyForce(deltaTime);
			return this != itemLimit;
		}

		/// <summary>
		/// Simulates this node and then each following one. Returns true only when the walk stops
		/// at itemLimit and false when it runs off the end of the chain; with a null itemLimit it
		/// always runs to the end.
		/// </summary>
		internal bool TrySimulatePositionRec(bool isComputingShortestPath, float deltaTime,
			RacingLineItem itemLimit)
		{
			if (!TrySimulatePosition(isComputingShortestPath, deltaTime, itemLimit))
			{
				return this == itemLimit;
			}
			return _nextItem.TrySimulatePositionRec(isComputingShortestPath, deltaTime, itemLimit);
		}

		#endregion
	}
}
