// Stands in for the Unity engine's contact reports: after each step every rigidbody's solid colliders are met with
// the scene's other solid colliders by plain overlap of their world boxes, and the rigidbody's GameObject gets
// OnCollisionEnter, OnCollisionStay or OnCollisionExit with the other collider and one contact per own collider
// (the middle of the overlap, the normal along the axis of least overlap, pointing from the other toward it).
// No contact generation beyond that, no response.
using System.Collections.Generic;

namespace UnityEngine
{
	public static partial class Physics
	{
		// the (body, other collider) pairs that touched at the last step
		static Dictionary<(Rigidbody, Collider), Collision> s_Touching = new Dictionary<(Rigidbody, Collider), Collision>();

		#region Contacts

		static void SendCollisionMessages()
		{
			List<Collider> colliders = new List<Collider>();
			foreach (Collider collider in Object.FindObjectsOfType<Collider>())
				if (collider.enabled && !collider.isTrigger) colliders.Add(collider);

			Dictionary<(Rigidbody, Collider), Collision> touching = new Dictionary<(Rigidbody, Collider), Collision>();
			foreach (Rigidbody body in Object.FindObjectsOfType<Rigidbody>())
			{
				if (!body.detectCollisions) continue;
				List<Collider> own = colliders.FindAll(collider => collider.attachedRigidbody == body);
				foreach (Collider other in colliders)
				{
					if (other.attachedRigidbody == body || IsIgnored(body.gameObject.layer, other.gameObject.layer)) continue;
					List<ContactPoint> contacts = new List<ContactPoint>();
					foreach (Collider collider in own)
					{
						ContactPoint contact;
						if (TryGetContact(collider, other, out contact)) contacts.Add(contact);
					}
					if (contacts.Count > 0) touching[(body, other)] = new Collision { m_Collider = other, m_Contacts = contacts.ToArray() };
				}
			}

			Dictionary<(Rigidbody, Collider), Collision> touched = s_Touching;
			s_Touching = touching;
			foreach (KeyValuePair<(Rigidbody, Collider), Collision> pair in touching)
				pair.Key.Item1.gameObject.SendToScripts(touched.ContainsKey(pair.Key) ? "OnCollisionStay" : "OnCollisionEnter", pair.Value, false);
			foreach (KeyValuePair<(Rigidbody, Collider), Collision> pair in touched)
				if (!touching.ContainsKey(pair.Key) && pair.Key.Item1 != null)
					pair.Key.Item1.gameObject.SendToScripts("OnCollisionExit", new Collision { m_Collider = pair.Key.Item2 }, false);
		}

		static bool IsIgnored(int layer1, int layer2) { return (s_IgnoredLayers[layer1] & (1 << layer2)) != 0; }

		// the overlap of the two world boxes, if any
		static bool TryGetContact(Collider collider, Collider other, out ContactPoint contact)
		{
			contact = default(ContactPoint);
			Bounds a = WorldBounds(collider), b = WorldBounds(other);
			Vector3 min = Vector3.Max(a.min, b.min), max = Vector3.Min(a.max, b.max);
			int axis = 0;
			for (int i = 0; i < 3; i++)
			{
				if (min[i] >= max[i]) return false;
				if (max[i] - min[i] < max[axis] - min[axis]) axis = i;
			}
			Vector3 normal = Vector3.zero;
			normal[axis] = a.center[axis] >= b.center[axis] ? 1f : -1f;
			contact.m_Point = (min + max) * 0.5f;
			contact.m_Normal = normal;
			return true;
		}

		// the box, in world space, of the collider's shape
		static Bounds WorldBounds(Collider collider)
		{
			Bounds local = collider.LocalBounds;
			Transform t = collider.transform;
			Bounds bounds = new Bounds(t.TransformPoint(local.min), Vector3.zero);
			for (int i = 1; i < 8; i++)
				bounds.Encapsulate(t.TransformPoint(local.center + new Vector3((i & 1) != 0 ? local.extents.x : -local.extents.x,
					(i & 2) != 0 ? local.extents.y : -local.extents.y, (i & 4) != 0 ? local.extents.z : -local.extents.z)));
			return bounds;
		}

		#endregion
	}
}
