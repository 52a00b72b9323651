// Stands in for the Unity engine's physics: the contact report handed to OnCollisionEnter/Stay/Exit (built by
// Physics.Contacts.cs from plain overlap of bounds).
namespace UnityEngine
{
	public partial class Collision
	{
		internal Collider m_Collider;
		internal ContactPoint[] m_Contacts = new ContactPoint[0];

		/// <summary>The other collider.</summary>
		public Collider collider { get { return m_Collider; } }

		/// <summary>The other collider's rigidbody, or null.</summary>
		public Rigidbody rigidbody { get { return m_Collider != null ? m_Collider.attachedRigidbody : null; } }

		public ContactPoint[] contacts { get { return m_Contacts; } }
	}

	public partial struct ContactPoint
	{
		internal Vector3 m_Point;
		internal Vector3 m_Normal;

		public Vector3 point { get { return m_Point; } }
		public Vector3 normal { get { return m_Normal; } }
	}
}
