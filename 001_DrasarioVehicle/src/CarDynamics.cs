/*
 * Specializes Dynamics for a four-wheeled car by owning a FourWheelElement and a Differential and
 * forwarding most lifecycle, simulation, serialization and motion calls to the element after the
 * base class has run. Drive mode decides how gearbox torque reaches the axles: straight to one
 * axle, or through the differential to both. Reset must come before Initialize and before any
 * simulation, because it creates the element, differential, collider and start context that every
 * later call uses. In simplified simulation, data from the brain's racing line analyzer replaces
 * ground contact, and a spring-damper plus kinematic steering model stands in for per-wheel
 * physics.
 */
using UnityEngine;

using Drasario.Common;
using Drasario.Serialization;

namespace Drasario.Vehicle {
	[System.Serializable]
	public class CarDynamics : Dynamics {

	#region Variables

		[FieldColor(0.8f, 0.5f, 0.5f)]
		public DriveMode DriveMode { get { return _driveMode; } internal set { SetDriveMode(value); } }

		[ShowSubObjects]
		public FourWheelElement FourWheelElement { get { return _fourWheelElement; } }
		[ShowSubObjects]
		public Differential Differential { get { return _differential; } }

		/// <summary>
		/// Count matches no case in SetDriveMode, so it marks that no axle wiring has been chosen
		/// yet; Reset replaces it with RearWheels.
		/// </summary>
		private DriveMode _driveMode = DriveMode.Count;

		// Elements
		private FourWheelElement _fourWheelElement;
		private Differential _differential;

		// Simplified simulation
		bool _areRacingLineDataValid;
		Vector3 _racingLinePosition;
		Vector3 _racingLineUp;

		// Motion
		private CarMotion _motion = new CarMotion();
		/// <summary>
		/// Ground, air, drift and steering state are read straight from the four-wheel element, so
		/// they throw once OnDestroy has nulled it.
		/// </summary>
		[HideInInspector]
		public override bool IsOnGround { get { return _fourWheelElement.IsOnGround; } }
		[HideInInspector]
		public override bool IsOnAir { get { return _fourWheelElement.IsOnAir; } }
		[HideInInspector]
		public override float SkiingCoefficient { get { return _fourWheelElement.SkiingCoefficient; } }
		[HideInInspector]
		public override bool IsGroundForced { get { return _fourWheelElement.IsGroundForced; } set { _fourWheelElement.IsGroundForced = value; } }
		[ShowInDebug]
		[FieldColor(0.4f, 0.6f, 0.8f)]
		public override float Oversteering { get { return _fourWheelElement.Oversteering; } }
		[ShowInDebug]
		[FieldColor(0.4f, 0.6f, 0.8f)]
		public override float DriftCoefficient { get { return _fourWheelElement.DriftCoefficient; } }
		[HideInInspector]
		public override BaseMotion Motion { get { return _motion; } }

	#endregion

	#region Serialization

		/// <summary>
		/// The real mode is kept aside and the car is switched to FourWheels while the base and the
		/// element write, so the description is always written from the four-wheel wiring. The real
		/// mode is still stored as one byte between the base data and the element data, and the
		/// mode is restored at the end.
		/// </summary>
		protected override void SerializeDescription(SerializationWriter writer) {
			var driveMode = _driveMode;
			SetDriveMode(DriveMode.FourWheels);

			base.SerializeDescription(writer);
			writer.Write((byte) driveMode);
			_fourWheelElement.SerializeDescription(writer);
			
			SetDriveMode(driveMode);
		}

		/// <summary>
		/// Reads in the same order as SerializeDescription writes: base, mode byte, element. The
		/// byte only goes into _driveMode and the axles stay wired for FourWheels until
		/// PostDeserializeDescription applies it.
		/// </summary>
		protected override void DeserializeDescription(SerializationReader reader) {
			SetDriveMode(DriveMode.FourWheels);

			base.DeserializeDescription(reader);
			_driveMode = (DriveMode) reader.ReadByte();
			_fourWheelElement.DeserializeDescription(reader);
		}

		/// <summary>
		/// Same field layout as DeserializeDescription, with the element's outdated reader.
		/// </summary>
		protected override void DeserializeOutdatedDescription(SerializationReader reader) {
			SetDriveMode(DriveMode.FourWheels);

			base.DeserializeOutdatedDescription(reader);
			_driveMode = (DriveMode) reader.ReadByte();
			_fourWheelElement.DeserializeOutdatedDescription(reader);
		}

		public override void PostDeserializeDescription() {
			base.PostDeserializeDescription();
			_fourWheelElement.PostDeserializeDescription();
			// The stored mode is applied only after the element has finished its own
			// post-deserialization, so the axles are rewired last.
			SetDriveMode(_driveMode);
		}

	#endregion

	#region Initialization

		internal override void OnDestroy() {
			base.OnDestroy();

			// The null checks and the nulling let this run more than once without failing.
			if (_startContext != null) {
				_startContext.Destroy();
				_startContext = null;
			}
			if (_fourWheelElement != null) {
				_fourWheelElement.Destroy();
				_fourWheelElement = null;
			}
			_differential = null;

			_motion = null;
		}

		internal override void Reset() {
			base.Reset();

			// Every component is recreated here, and the gearbox, clutch and engine are connected
			// before SetDriveMode, which reads _gearBox.OutputShaft to wire the axles.
			_startContext = new CarStartContext(this);
			_fourWheelElement = new FourWheelElement(this);
			_differential = new Differential(this);
			_collider = new CarCollider(this);

			_gearBox.Connect();
			_clutch.Connect();
			_engine.Connect();
			SetDriveMode(DriveMode.RearWheels);

			TryRaiseEvent(EventType.Reset);
		}

		public override void Initialize(bool isColliderSimplified) {
			base.Initialize(isColliderSimplified);

			_fourWheelElement.Initialize();

			// _localBounds is replaced only when the collider initializes; otherwise the previous
			// bounds are kept.
			if (_collider.TryInitialize(isColliderSimplified)) {
				_localBounds = _collider.LocalBounds;
			}
		}

	#endregion

	#region Dedicated Methods

		internal override void SetDynamicSettings(DynamicSettings settings) {
			base.SetDynamicSettings(settings);
			_fourWheelElement.SetDynamicSettings(settings);
		}

		protected override void UpdateLevelingDataRange(LevelingDataRange levelingDataRange) {
			base.UpdateLevelingDataRange(levelingDataRange);
			_fourWheelElement.UpdateLevelingDataRange(levelingDataRange);
		}

		/// <summary>
		/// In FrontWheels or RearWheels, the differential is detached, the driven axle takes the
		/// gearbox output directly with DrivenCoefficient 1, and the other axle is neither
		/// simulated nor fed (coefficient 0). In FourWheels, the gearbox feeds the differential,
		/// whose first output goes to the front axle and second to the rear, each with coefficient
		/// 0.5. A value matching no case rewires nothing but is still stored.
		/// </summary>
		private void SetDriveMode(DriveMode driveMode) {
			switch (driveMode) {
				case DriveMode.FrontWheels:
					_differential.SetInputShaft(null);

					var front = _fourWheelElement.FrontAxle;
					front.IsSimulated = true;
					front.DrivenCoefficient = 1f;
					front.SetInputShaft(_gearBox.OutputShaft);

					var rear = _fourWheelElement.RearAxle;
					rear.IsSimulated = false;
					rear.DrivenCoefficient = 0f;
					rear.SetInputShaft(null);
					break;

				case DriveMode.RearWheels:
					_differential.SetInputShaft(null);

					front = _fourWheelElement.FrontAxle;
					front.IsSimulated = false;
					front.DrivenCoefficient = 0f;
					front.SetInputShaft(null);

					rear = _fourWheelElement.RearAxle;
					rear.IsSimulated = true;
					rear.DrivenCoefficient = 1f;
					rear.SetInputShaft(_gearBox.OutputShaft);
					break;

				case DriveMode.FourWheels:
					_differential.SetInputShaft(_gearBox.OutputShaft);

					front = _fourWheelElement.FrontAxle;
					front.IsSimulated = true;
					front.DrivenCoefficient = 0.5f;
					front.SetInputShaft(_differential.FirstOutputShaft);

					rear = _fourWheelElement.RearAxle;
					rear.IsSimulated = true;
					rear.DrivenCoefficient = 0.5f;
					rear.SetInputShaft(_differential.SecondOutputShaft);

					// Differential data is refreshed only when the engine chain reports itself
					// valid.
					if (_engine.IsValidRec()) {
						_differential.UpdateDataRec();
					}
					break;
			}

			_driveMode = driveMode;
		}

	#endregion

	#region Override Methods

		internal override float[] ComputeAeroLoadsInKg(float[] velocitiesInKmph) {
			return _fourWheelElement.ComputeAeroLoadsInKg(velocitiesInKmph);
		}

		protected override void _Start() {
			base._Start();

			_fourWheelElement.Start();
			TryRaiseEvent(EventType.Start);
		}

		protected override void _Restart() {
			base._Restart();

			_fourWheelElement.Start();
			TryRaiseEvent(EventType.Restart);
		}

		protected override void _Update() {
			base._Update();

			_fourWheelElement.Update();
			if (IsMotionInitialized && !HasDataExtracted && !IsRewinding) {
				TryRaiseEvent(EventType.ValidUpdate);
			}

			TryRaiseEvent(EventType.Update);
		}

		protected override void PreSimulate(float deltaTime) {
			base.PreSimulate(deltaTime);

			var analyzer = Brain.RacingLineAnalyzer;
			if (IsSimulationSimplified && analyzer != null && analyzer.IsInitialized) {
				// The validity flag comes from whether an interpolated up vector could be found;
				// the nearest position is taken either way and forced on the element as ground.
				_areRacingLineDataValid = analyzer.TryGetInterpolatedUp(out _racingLineUp);
				_racingLinePosition = analyzer.NearestPosition;
				_fourWheelElement.SetGround(_racingLineUp, _racingLinePosition, true);
			}

			_fourWheelElement.PreSimulate(deltaTime);
		}

		protected override void PreSimulateStep(float deltaTime) {
			base.PreSimulateStep(deltaTime);
			_fourWheelElement.UpdateSteeringAngles();
		}

		protected override void SimulateStep(float deltaTime) {
			base.SimulateStep(deltaTime);

			if (IsActive) {
				if (IsSimulationSimplified) {
					// Spring-damper along the racing line's up vector. strength is how far the
					// racing line point lies above the car along up, and force is applied only
					// when it is zero or more. Example: stiffness 20000, strength 0.4, empty
					// length 0.3, speed -0.5 with bump damping 1000 gives 20000*0.1 + 500 = 2500,
					// applied as an impulse of 2500*deltaTime along up.
					if (IsSimulationVerySimplified && _areRacingLineDataValid) {
						float strength = (_racingLinePosition - Position).DotProduct(_racingLineUp);
						if (strength >= 0f) {
							float speed = Velocity.DotProduct(_racingLineUp);
							// Moving against up (negative speed) uses bump damping; otherwise
							// rebound damping applies.
							float damping = speed < 0f
								? _fourWheelElement.BumpDamping
								: _fourWheelElement.ReboundDamping;
							float forceValue = _fourWheelElement.SpringStiffnessAtRest * (strength - _fourWheelElement.SpringEmptyLength) - damping * speed;
							AddImpulse(_racingLineUp * forceValue * deltaTime);
						}

						// The cross product's magnitude is the sine of the tilt between the car's
						// vertical axis and the racing line up, so Asin recovers the angle. A
						// stiff spring on that angle, damped by spin about the same axis, pulls
						// the car upright. Example: a 0.1 rad tilt with no spin gives
						// 10000*deltaTime.
						Vector3 cross = GetAxis(Axis.Vertical).CrossProduct(_racingLineUp);
						float fCross = cross.magnitude;
						if (fCross > Mathf.Epsilon) {
							cross /= cross.magnitude;
							float angle = Mathf.Asin(fCross);
							float infinitePullForceValue = 100000f * angle - 10000f * cross.DotProduct(AngularVelocity);
							AddAngularImpulse(cross * infinitePullForceValue * deltaTime, false);
						}

						// Yaw rate from the bicycle relation v*tan(steer)/wheelbase, for example
						// 20 m/s, tan 0.1 and wheelbase 2.5 give 0.8 rad/s. The next line swaps
						// the angular velocity's component along up for this rate, and lateral
						// velocity follows from the rear axle's offset.
						float perpendicularLinearVelocity = LongitudinalVelocity * Mathf.Tan(SteeringControl.Angle) / _fourWheelElement.WheelBase;
						AngularVelocity += _racingLineUp * (perpendicularLinearVelocity - _racingLineUp.DotProduct(AngularVelocity));
						LateralVelocity = perpendicularLinearVelocity * _fourWheelElement.RearAxleLocalPosition;
					}
					else {
						_fourWheelElement.SimulateSimplified(deltaTime);
					}

					if (IsOnGround) {
						// Engine pedal position maps between the maximum engine deceleration and
						// acceleration, and a pressed brake pedal then maps between that value and
						// the maximum braking deceleration. All of this applies only with wheels
						// on the ground.
						float acceleration = Utils.ClampedIntervalLerp(_engine.PedalPosition, 0f, 1f, Brain.MaxEngineDeceleration, Brain.MaxEngineAcceleration);
						if (_brakingControl.PedalPosition != 0f) {
							acceleration = Utils.ClampedIntervalLerp(_brakingControl.PedalPosition, 0f, 1f, acceleration, Brain.MaxBrakingDeceleration);
						}

						// Only positive acceleration gets the extra coefficient, for example 0.2
						// turns 5 into 6. Mathf.Sign returns 1 for zero, but scaling zero leaves
						// it zero.
						if (Mathf.Sign(acceleration) > 0f) {
							acceleration = (1f + Brain.ExtraAccelerationCoefficient) * acceleration;
						}
						LongitudinalVelocity += acceleration * deltaTime;
					}
				}
				else {
					_fourWheelElement.Simulate(deltaTime);
				}
			}
			else {
				// An inactive car has its wheel velocities cleared on every step instead of being
				// simulated.
				_fourWheelElement.ClearVelocity();
			}

			// The engine runs only in full simulation; simplified modes drive LongitudinalVelocity
			// directly.
			if (!IsSimulationSimplified) {
				_engine.Simulate(deltaTime);
			}
		}

		protected override void PostSimulate(float deltaTime) {
			base.PostSimulate(deltaTime);

			_fourWheelElement.PostSimulate(deltaTime);

			// The cached _motion instance is refilled on every call instead of allocating;
			// SaveMotion() below allocates a fresh CarMotion for callers that keep it.
			SaveMotion(_motion);
			IsMotionValid = _motion.IsValid();
		}

		protected override void PostReadKeyframe(float deltaTime) {
			base.PostReadKeyframe(deltaTime);

			SaveMotion(_motion);
			IsMotionValid = _motion.IsValid();
		}

		internal override void SerializeVariables(SerializationWriter writer) {
			base.SerializeVariables(writer);

			_fourWheelElement.SerializeVariables(writer);
		}

		internal override void DeserializeVariables(SerializationReader reader) {
			base.DeserializeVariables(reader);

			_fourWheelElement.DeserializeVariables(reader);
		}

		internal override void PostDeserializeVariables() {
			base.PostDeserializeVariables();

			_fourWheelElement.PostDeserializeVariables();
		}

		internal override void SerializeDebug(SerializationWriter writer) {
			base.SerializeDebug(writer);

			_fourWheelElement.SerializeDebug(writer);
		}

		internal override void DeserializeDebug(SerializationReader reader) {
			base.DeserializeDebug(reader);

			_fourWheelElement.DeserializeDebug(reader);
		}

		protected override void UpdateWeightImpulse() {
			base.UpdateWeightImpulse();
			_fourWheelElement.UpdateSpringForceAtRest();
		}

		internal override void ForceGround(Vector3 normal, float distance) {
			_fourWheelElement.SetGround(normal, distance, true);
		}

		internal override void ForceGround(Vector3 normal, Vector3 point) {
			_fourWheelElement.SetGround(normal, point, true);
		}

		internal override void UpdatePosition() {
			base.UpdatePosition();

			_fourWheelElement.UpdatePosition();
		}

		internal override void UpdateRotation() {
			base.UpdateRotation();

			_fourWheelElement.UpdateRotation();
		}

		internal override void UpdateTransform() {
			base.UpdateTransform();

			_fourWheelElement.UpdateTransform();
		}

		internal override void OnGameObjectTransformUpdated() {
			base.OnGameObjectTransformUpdated();

			// Wheel game objects are moved only for a visible car whose camera distance passes
			// IsContained(0, 50).
			if (IsVisible && DistanceFromCamera.IsContained(0f, 50f)) {
				_fourWheelElement.UpdateGameObjectsTransform(VisibleSide);
			}
		}

		internal override BaseMotion CreateMotionInstance() {
			return new CarMotion();
		}

		internal override void ClearVelocity() {
			base.ClearVelocity();

			_fourWheelElement.ClearVelocity();

			// The cached snapshot is cleared too, so it does not hold on to velocity from before
			// the clear.
			_motion.ClearVelocity();
		}

		internal override void SetLockedMotion(LockedMotion motion) {
			base.SetLockedMotion(motion);
			// PostSetLockedMotion is called here directly, so the element receives the locked
			// motion right after the base does.
			PostSetLockedMotion();
		}

		internal override void PostSetLockedMotion() {
			base.PostSetLockedMotion();
			_fourWheelElement.PostSetLockedMotionRec();
		}

		internal override BaseMotion SaveMotion() {
			var motion = new CarMotion();
			SaveMotion(motion);

			return motion;
		}

		protected override void SaveMotion(BaseMotion motion) {
			base.SaveMotion(motion);

			// The cast throws InvalidCastException for any BaseMotion that is not a CarMotion;
			// CreateMotionInstance and SaveMotion() both produce CarMotion.
			_fourWheelElement.SaveMotion((CarMotion) motion);
		}

		protected override void _SetMotion(BaseMotion motion) {
			base._SetMotion(motion);

			_fourWheelElement.SetMotion((CarMotion) motion);
		}

		protected override void PostSetMotion() {
			base.PostSetMotion();

			_fourWheelElement.PostSetMotion();
		}

		internal override Vector3 GetSteeringControlOrigin() {
			return _fourWheelElement.RearAxle.Position;
		}

		internal override float GetSteeringControlPositionFromDirection(Vector3 directionCommand) {
			var rearAxle = _fourWheelElement.RearAxle;
			// The cross product of the longitudinal axis and the desired direction, projected on
			// the rear axle normal, gives the sine of the signed steering angle, and Asin limits
			// it to ±90°. For example, 30° off-axis gives sina 0.5 and about 0.524 rad. The
			// position is negated when reversing, and Mathf.Sign(0) is 1, so a car at standstill
			// counts as moving forward.
			float sina = Vector3.Dot(Vector3.Cross(GetAxis(Axis.Longitudinal), directionCommand.normalized), rearAxle.Normal);
			float position = _steeringControl.GetPositionFromAngle(Mathf.Asin(sina));

			return Mathf.Sign(LongitudinalVelocity) == 1f ? position : -position;
		}

		internal override float GetSteeringControlPositionFromTarget(Vector3 targetCommand) {
			var rearAxle = _fourWheelElement.RearAxle;
			// Same as the direction version, with the direction taken from the rear axle to the
			// target.
			Vector3 directionCommand = (targetCommand - rearAxle.Position).normalized;
			float sina = Vector3.Dot(Vector3.Cross(GetAxis(Axis.Longitudinal), directionCommand), rearAxle.Normal);
			float position = _steeringControl.GetPositionFromAngle(Mathf.Asin(sina));

			return Mathf.Sign(LongitudinalVelocity) == 1f ? position : -position;
		}

		internal override float GetCurvatureRadiusFromSteeringAngle(float steeringAngle) {
			// Radius is wheelbase/tan(angle), for example 2.5/tan(0.1) ≈ 24.9. Angles within
			// Epsilon of zero count as straight and give float.MaxValue, and the radius keeps the
			// angle's sign.
			if (Mathf.Abs(steeringAngle) > Mathf.Epsilon) {
				return _fourWheelElement.WheelBase / Mathf.Tan(steeringAngle);
			}
			return float.MaxValue;
		}

		/// <summary>
		/// Inverse of GetCurvatureRadiusFromSteeringAngle, where float.MaxValue maps back to 0.
		/// The angle has the sign of the radius.
		/// </summary>
		internal override float GetSteeringAngleFromCurvatureRadius(float curvatureRadius) {
			if (curvatureRadius == float.MaxValue) {
				return 0f;
			}
			// For example, Atan(2.5/24.9) ≈ 0.1 rad, which recovers the angle from the forward
			// mapping.
			return Mathf.Atan(_fourWheelElement.WheelBase / curvatureRadius);
		}

		/// <summary>
		/// Wheel counts and ground-contact queries are answered entirely by the four-wheel element.
		/// </summary>
		public override int GetWheelCount() {
			return _fourWheelElement.GetWheelCount();
		}

		public override Wheel[] GetWheels() {
			return _fourWheelElement.GetWheels();
		}

		public override int GetWheelCountOnGround() {
			return _fourWheelElement.GetWheelCountOnGround();
		}

		public override bool AllWheelsOnGround() {
			return _fourWheelElement.AllWheelsOnGround();
		}

		public override bool NoWheelOnGround() {
			return _fourWheelElement.NoWheelOnGround();
		}

		public override bool AllDrivenWheelsOnGround() {
			return _fourWheelElement.AllDrivenWheelsOnGround();
		}

		public override int GetWheelCountFarFromGround() {
			return _fourWheelElement.GetWheelCountFarFromGround();
		}

		public override bool AllWheelsFarFromGround() {
			return _fourWheelElement.AllWheelsFarFromGround();
		}

		public override bool NoWheelFarFromGround() {
			return _fourWheelElement.NoWheelFarFromGround();
		}

		internal override Vector3 ComputeGroundNormal() {
			return _fourWheelElement.ComputeGroundNormal();
		}

	#endregion
	}
}
