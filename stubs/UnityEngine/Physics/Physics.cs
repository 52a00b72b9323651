// Stands in for the Unity engine's physics: Physics holds gravity and the layer settings, casts rays at the
// scene's colliders by plain geometry, steps the rigidbodies and reports their contacts by plain overlap of
// bounds (Physics.Contacts.cs; no collision response, no solver).
using System;

namespace UnityEngine
{
	public static partial class Physics
	{
		public const int IgnoreRaycastLayer = 1 << 2;
		public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;

		static readonly Vector3 s_DefaultGravity = new Vector3(0f, -9.81f, 0f);
		static Vector3 s_Gravity = s_DefaultGravity;

		// the layer pairs whose collisions are ignored: bit j of s_IgnoredLayers[i]
		static readonly int[] s_IgnoredLayers = new int[32];

		public static Vector3 gravity { get { return s_Gravity; } set { s_Gravity = value; } }

		#region Layers

		public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore)
		{
			if (layer1 < 0 || layer1 > 31 || layer2 < 0 || layer2 > 31)
			{
				Debug.LogError("layer numbers must be between 0 and 31");
				return;
			}
			if (ignore)
			{
				s_IgnoredLayers[layer1] |= 1 << layer2;
				s_IgnoredLayers[layer2] |= 1 << layer1;
			}
			else
			{
				s_IgnoredLayers[layer1] &= ~(1 << layer2);
				s_IgnoredLayers[layer2] &= ~(1 << layer1);
			}
		}

		#endregion

		#region Raycast

		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
		{
			return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask);
		}

		/// <summary>The nearest hit within maxDistance on the enabled, non-trigger colliders of live GameObjects whose
		/// layer is in layerMask. As in Unity, a collider that holds the origin is not hit.</summary>
		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
		{
			hitInfo = default(RaycastHit);
			float length = direction.magnitude;
			if (length < 1E-06f || maxDistance < 0f) return false;
			direction = direction / length;

			bool found = false;
			foreach (Collider collider in Object.FindObjectsOfType<Collider>())
			{
				if (!collider.enabled || collider.isTrigger) continue;
				if ((layerMask & (1 << collider.gameObject.layer)) == 0) continue;
				RaycastHit hit;
				if (collider.RaycastShape(origin, direction, maxDistance, out hit) && (!found || hit.distance < hitInfo.distance))
				{
					hitInfo = hit;
					found = true;
				}
			}
			return found;
		}

		#endregion

		#region Simulation

		/// <summary>The engine's own step (called by the frame step after each FixedUpdate pass): moves every live,
		/// non-kinematic rigidbody by its velocity after gravity and the forces added since the last step.</summary>
		public static void Simulate(float step)
		{
			if (step <= 0f) return;
			foreach (Rigidbody body in Object.FindObjectsOfType<Rigidbody>())
				body.Integrate(step);

			SendCollisionMessages();
		}

		/// <summary>Back to the engine's defaults (for EngineLoop.Reset).</summary>
		internal static void Reset()
		{
			s_Gravity = s_DefaultGravity;
			Array.Clear(s_IgnoredLayers, 0, s_IgnoredLayers.Length);
			s_Touching.Clear();
			LayerMask.Reset();
		}

		#endregion
	}
}
