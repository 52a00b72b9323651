using UnityEngine;

namespace Drasario.Graphics.Billboard {
	/// <summary>
	/// This component adjusts the object's Z axis' direction to always look at a target,
	/// while trying to keep the Y axis the closer to the target's up as possible.
	/// Update orientation can be performed manually or automatically at each frame.
	/// </summary>
	public class BillboardRotation : MonoBehaviour {
		#region Serialized Fields
		/// <summary>
		/// Hidden from the default inspector but still serialized, so values set through the
		/// properties persist in the scene.
		/// </summary>
		[HideInInspector]
		[SerializeField]
		private Transform _target = null;
		[HideInInspector]
		[SerializeField]
		private bool _updateAtEachFrame = true;
		#endregion

		#region Properties
		public Transform Target {
			get { return _target; }
			set { _target = value; }
		}

		/// <summary>
		/// Turning this off keeps orientation fixed until UpdateOrientation is called.
		/// </summary>
		public bool UpdateAtEachFrame {
			get { return _updateAtEachFrame; }
			set { _updateAtEachFrame = value; }
		}
		#endregion

		#region Unity Methods
		/// <summary>
		/// Only checked once at start; a target cleared later is silently skipped each frame.
		/// </summary>
		void Start () {
			// validate missing target
			if (UpdateAtEachFrame && Target == null) {
				Debug.LogError ("Cannot set billboard orientation with Target null.");
			}
		}

		private void Update () {
			if (UpdateAtEachFrame) {
				UpdateOrientation ();
			}
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Call this method to manually update the object's orientation,
		/// independently of UpdateAtEachFrame.
		/// </summary>
		public void UpdateOrientation () {
			// With no target the rotation is left unchanged; if the target sits at this object's
			// position or its up is parallel to the view direction, the vectors become zero and
			// LookRotation gets a zero forward.
			if (Target != null) {
				// set z to object -> point direction
				Vector3 z = (Target.position - transform.position).normalized;
				// set x perpendicular to the target's up and z
				Vector3 x = Vector3.Cross (Target.up, z).normalized;
				// set y as the cross product
				Vector3 y = Vector3.Cross (z, x).normalized;

				// assign rotation
				transform.rotation = Quaternion.LookRotation (z, y);
			}
		}
		#endregion
	}
}
