// Stands in for the Unity engine's physics body: keeps pose (that of its transform), velocities, mass and
// inertia; Physics.Simulate moves it by its velocities. No collision response, no solver.
using System;

namespace UnityEngine
{
	public partial class Rigidbody : Component
	{
		// the engine's defaults for what the scripts never set
		const float k_AngularDrag = 0.05f;
		const float k_MaxAngularVelocity = 7f;

		Vector3 m_Velocity;
		Vector3 m_AngularVelocity;
		float m_Mass = 1f;
		Vector3 m_CenterOfMass;
		bool m_CenterOfMassSet;
		Vector3 m_InertiaTensor;
		bool m_InertiaTensorSet;
		Quaternion m_InertiaTensorRotation = Quaternion.identity;

		#region Pose

		public Vector3 position
		{
			get { return transform.position; }
			set { transform.position = value; }
		}

		public Quaternion rotation
		{
			get { return transform.rotation; }
			set { transform.rotation = value; }
		}

		/// <summary>The stand-in moves the body at once (Physics.Simulate comes right after FixedUpdate).</summary>
		public void MovePosition(Vector3 position) { this.position = position; }

		public void MoveRotation(Quaternion rot) { rotation = rot; }

		#endregion

		#region Motion

		public Vector3 velocity { get { return m_Velocity; } set { m_Velocity = value; } }

		/// <summary>In radians per second.</summary>
		public Vector3 angularVelocity { get { return m_AngularVelocity; } set { m_AngularVelocity = value; } }

		public bool isKinematic { get; set; }

		public bool useGravity { get; set; } = true;

		public bool detectCollisions { get; set; } = true;

		public RigidbodyInterpolation interpolation { get; set; }

		public CollisionDetectionMode collisionDetectionMode { get; set; }

		#endregion

		#region Mass

		public float mass { get { return m_Mass; } set { m_Mass = value; } }

		/// <summary>In the body's space (its position and rotation); the centre of its colliders' box until set.</summary>
		public Vector3 centerOfMass
		{
			get { return m_CenterOfMassSet ? m_CenterOfMass : ColliderBounds().center; }
			set { m_CenterOfMass = value; m_CenterOfMassSet = true; }
		}

		public Vector3 worldCenterOfMass { get { return position + rotation * centerOfMass; } }

		/// <summary>The diagonal in the frame of inertiaTensorRotation; until set, that of a solid box of the colliders'
		/// box and the mass ((1, 1, 1) with no collider).</summary>
		public Vector3 inertiaTensor
		{
			get
			{
				if (m_InertiaTensorSet) return m_InertiaTensor;
				Bounds bounds;
				if (!TryGetColliderBounds(out bounds)) return Vector3.one;
				Vector3 s = bounds.size;
				float k = m_Mass / 12f;
				return new Vector3(k * (s.y * s.y + s.z * s.z), k * (s.x * s.x + s.z * s.z), k * (s.x * s.x + s.y * s.y));
			}
			set { m_InertiaTensor = value; m_InertiaTensorSet = true; }
		}

		public Quaternion inertiaTensorRotation { get { return m_InertiaTensorRotation; } set { m_InertiaTensorRotation = value; } }

		Bounds ColliderBounds()
		{
			Bounds bounds;
			TryGetColliderBounds(out bounds);
			return bounds;
		}

		// the box, in the body's space, of the solid colliders that move with this body
		bool TryGetColliderBounds(out Bounds bounds)
		{
			bounds = new Bounds();
			bool found = false;
			Vector3 bodyPosition = position;
			Quaternion toBody = Quaternion.Inverse(rotation);
			foreach (Collider collider in GetComponentsInChildren<Collider>())
			{
				if (!collider.enabled || collider.isTrigger || collider.attachedRigidbody != this) continue;
				Bounds local = collider.LocalBounds;
				Transform t = collider.transform;
				for (int i = 0; i < 8; i++)
				{
					Vector3 corner = local.center + new Vector3((i & 1) != 0 ? local.extents.x : -local.extents.x,
						(i & 2) != 0 ? local.extents.y : -local.extents.y, (i & 4) != 0 ? local.extents.z : -local.extents.z);
					Vector3 inBody = toBody * (t.TransformPoint(corner) - bodyPosition);
					if (found) bounds.Encapsulate(inBody);
					else bounds = new Bounds(inBody, Vector3.zero);
					found = true;
				}
			}
			return found;
		}

		#endregion

		#region Simulation

		/// <summary>One step of Physics.Simulate: gravity, the engine's default angular drag and angular speed limit,
		/// then the move, turning about the centre of mass.</summary>
		internal void Integrate(float dt)
		{
			if (isKinematic) return;
			if (useGravity) m_Velocity += Physics.gravity * dt;

			m_AngularVelocity *= Math.Max(0f, 1f - k_AngularDrag * dt);
			float angularSpeed = m_AngularVelocity.magnitude;
			if (angularSpeed > k_MaxAngularVelocity)
			{
				m_AngularVelocity *= k_MaxAngularVelocity / angularSpeed;
				angularSpeed = k_MaxAngularVelocity;
			}

			Vector3 localCenter = centerOfMass;
			Quaternion bodyRotation = rotation;
			Vector3 center = position + bodyRotation * localCenter + m_Velocity * dt;
			if (angularSpeed > 0f)
			{
				Quaternion q = Quaternion.AngleAxis(angularSpeed * dt * Mathf.Rad2Deg, m_AngularVelocity / angularSpeed) * bodyRotation;
				float length = (float)Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
				bodyRotation = new Quaternion(q.x / length, q.y / length, q.z / length, q.w / length);
			}
			rotation = bodyRotation;
			position = center - bodyRotation * localCenter;
		}

		#endregion
	}

	public enum RigidbodyInterpolation
	{
		None = 0
	}

	public enum CollisionDetectionMode
	{
		Discrete = 0
	}
}
