// Stands in for the Unity engine's physics colliders: plain shapes on a GameObject's transform, hit by
// Physics.Raycast by geometry and read by Rigidbody for its default centre of mass and inertia.
using System;

namespace UnityEngine
{
	public partial class Collider : Component
	{
		PhysicMaterial m_Material;
		bool m_MaterialInstanced;

		public bool enabled { get; set; } = true;

		public bool isTrigger { get; set; }

		/// <summary>The rigidbody this collider moves with: the nearest one on its GameObject or a parent.</summary>
		public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }

		public PhysicMaterial sharedMaterial
		{
			get { return m_Material; }
			set { m_Material = value; m_MaterialInstanced = false; }
		}

		/// <summary>As in Unity, the first read gives this collider its own copy of the shared material (or a new
		/// default one), named "... (Instance)".</summary>
		public PhysicMaterial material
		{
			get
			{
				if (!m_MaterialInstanced)
				{
					PhysicMaterial instance = new PhysicMaterial((m_Material != null ? m_Material.name : "Default") + " (Instance)");
					if (m_Material != null)
					{
						instance.dynamicFriction = m_Material.dynamicFriction;
						instance.staticFriction = m_Material.staticFriction;
						instance.bounciness = m_Material.bounciness;
					}
					m_Material = instance;
					m_MaterialInstanced = true;
				}
				return m_Material;
			}
		}

		/// <summary>The shape's box in the space of its transform (before the transform's scale).</summary>
		internal virtual Bounds LocalBounds { get { return new Bounds(); } }

		/// <summary>The ray (world space, unit direction) against this shape; no hit when the origin is inside.</summary>
		internal virtual bool RaycastShape(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
		{
			hit = default(RaycastHit);
			return false;
		}

		internal RaycastHit MakeHit(Vector3 origin, Vector3 direction, float distance, Vector3 normal)
		{
			RaycastHit hit = new RaycastHit();
			hit.m_Point = origin + direction * distance;
			hit.m_Normal = normal.normalized;
			hit.m_Distance = distance;
			hit.m_Collider = this;
			return hit;
		}

		/// <summary>Nearest entry of the ray into the box [min, max] (slab test), with the face normal; false when
		/// it misses or starts inside.</summary>
		internal static bool RaycastBox(Vector3 origin, Vector3 direction, Vector3 min, Vector3 max, out float distance, out Vector3 normal)
		{
			float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
			normal = Vector3.zero;
			for (int i = 0; i < 3; i++)
			{
				float o = origin[i], d = direction[i];
				if (Math.Abs(d) < 1E-12f)
				{
					if (o < min[i] || o > max[i]) { distance = 0f; return false; }
					continue;
				}
				float t0 = (min[i] - o) / d, t1 = (max[i] - o) / d;
				Vector3 n = Vector3.zero;
				n[i] = -1f;
				if (t0 > t1) { float t = t0; t0 = t1; t1 = t; n[i] = 1f; }
				if (t0 > enter) { enter = t0; normal = n; }
				if (t1 < exit) exit = t1;
			}
			distance = enter;
			return enter <= exit && enter >= 0f;
		}

		/// <summary>Nearest entry of the ray into the sphere; false when it misses or starts inside.</summary>
		internal static bool RaycastSphere(Vector3 origin, Vector3 direction, Vector3 center, float radius, out float distance)
		{
			Vector3 m = origin - center;
			float b = Vector3.Dot(m, direction);
			float c = Vector3.Dot(m, m) - radius * radius;
			distance = 0f;
			if (c <= 0f) return false;
			float discriminant = b * b - c;
			if (b > 0f || discriminant < 0f) return false;
			distance = -b - (float)Math.Sqrt(discriminant);
			return true;
		}

		internal static float MaxAbs(float a, float b) { return Math.Max(Math.Abs(a), Math.Abs(b)); }
	}

	public partial class BoxCollider : Collider
	{
		public Vector3 center { get; set; }

		public Vector3 size { get; set; } = Vector3.one;

		internal override Bounds LocalBounds { get { return new Bounds(center, size); } }

		// the box in its transform's space, where the ray keeps its distances as parameters
		internal override bool RaycastShape(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
		{
			hit = default(RaycastHit);
			Transform t = transform;
			Vector3 half = size * 0.5f;
			float distance;
			Vector3 normal;
			if (!RaycastBox(t.InverseTransformPoint(origin), t.InverseTransformVector(direction), center - half, center + half, out distance, out normal)) return false;
			if (distance > maxDistance) return false;
			Vector3 scale = t.lossyScale;
			hit = MakeHit(origin, direction, distance, t.TransformDirection(new Vector3(normal.x / scale.x, normal.y / scale.y, normal.z / scale.z)));
			return true;
		}
	}

	public partial class CapsuleCollider : Collider
	{
		public Vector3 center { get; set; }

		public float radius { get; set; } = 0.5f;

		public float height { get; set; } = 2f;

		/// <summary>The axis of the capsule: 0 x, 1 y, 2 z.</summary>
		public int direction { get; set; } = 1;

		internal override Bounds LocalBounds
		{
			get
			{
				Vector3 size = Vector3.one * (2f * radius);
				size[direction] = Math.Max(height, 2f * radius);
				return new Bounds(center, size);
			}
		}

		// a cylinder between the two cap centres, and the two cap spheres
		internal override bool RaycastShape(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
		{
			hit = default(RaycastHit);
			Transform t = transform;
			Vector3 scale = t.lossyScale;
			int axisIndex = this.direction;
			Vector3 localAxis = Vector3.zero;
			localAxis[axisIndex] = 1f;
			Vector3 axis = t.TransformDirection(localAxis);
			float r = radius * MaxAbs(scale[(axisIndex + 1) % 3], scale[(axisIndex + 2) % 3]);
			float half = Math.Max(0.5f * height * Math.Abs(scale[axisIndex]) - r, 0f);
			Vector3 worldCenter = t.TransformPoint(center);
			Vector3 a = worldCenter - axis * half;

			// the origin inside: no hit
			Vector3 m = origin - a;
			float s = Math.Min(Math.Max(Vector3.Dot(m, axis), 0f), 2f * half);
			if ((m - axis * s).sqrMagnitude <= r * r) return false;

			float best = float.PositiveInfinity;
			Vector3 bestNormal = Vector3.zero;
			Vector3 mPerp = m - axis * Vector3.Dot(m, axis);
			Vector3 dPerp = direction - axis * Vector3.Dot(direction, axis);
			float qa = Vector3.Dot(dPerp, dPerp), qb = Vector3.Dot(mPerp, dPerp), qc = Vector3.Dot(mPerp, mPerp) - r * r;
			float discriminant = qb * qb - qa * qc;
			if (qa > 1E-12f && discriminant >= 0f)
			{
				float distance = (-qb - (float)Math.Sqrt(discriminant)) / qa;
				float along = Vector3.Dot(m + direction * distance, axis);
				if (distance >= 0f && along >= 0f && along <= 2f * half)
				{
					best = distance;
					bestNormal = mPerp + dPerp * distance;
				}
			}
			for (int i = 0; i < 2; i++)
			{
				Vector3 cap = a + axis * (2f * half * i);
				float distance;
				if (RaycastSphere(origin, direction, cap, r, out distance) && distance < best)
				{
					best = distance;
					bestNormal = origin + direction * distance - cap;
				}
			}
			if (best > maxDistance) return false;
			hit = MakeHit(origin, direction, best, bestNormal);
			return true;
		}
	}

	public partial class MeshCollider : Collider
	{
		Mesh m_SharedMesh;
		// the mesh as baked when it was assigned (Unity's collider does not follow later edits of the mesh)
		Vector3[] m_Vertices = new Vector3[0];
		int[] m_Triangles = new int[0];
		Bounds m_Bounds;

		public Mesh sharedMesh
		{
			get { return m_SharedMesh; }
			set
			{
				m_SharedMesh = value;
				m_Vertices = value != null ? value.vertices : new Vector3[0];
				m_Triangles = value != null ? value.triangles : new int[0];
				m_Bounds = new Bounds(m_Vertices.Length > 0 ? m_Vertices[0] : Vector3.zero, Vector3.zero);
				foreach (Vector3 vertex in m_Vertices) m_Bounds.Encapsulate(vertex);
			}
		}

		internal override Bounds LocalBounds { get { return m_Bounds; } }

		// the triangles in the mesh's space, front faces only (as Unity's queries, which skip back faces)
		internal override bool RaycastShape(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
		{
			hit = default(RaycastHit);
			if (m_Triangles.Length == 0) return false;
			Transform t = transform;
			Vector3 o = t.InverseTransformPoint(origin);
			Vector3 d = t.InverseTransformVector(direction);

			// the ray must reach the mesh's box (or start in it)
			float boxDistance;
			Vector3 boxNormal;
			Vector3 min = m_Bounds.min, max = m_Bounds.max;
			bool inside = o.x >= min.x && o.y >= min.y && o.z >= min.z && o.x <= max.x && o.y <= max.y && o.z <= max.z;
			if (!inside && (!RaycastBox(o, d, min, max, out boxDistance, out boxNormal) || boxDistance > maxDistance)) return false;

			float best = maxDistance;
			int bestTriangle = -1;
			for (int i = 0; i + 2 < m_Triangles.Length; i += 3)
			{
				Vector3 v0 = m_Vertices[m_Triangles[i]];
				Vector3 e1 = m_Vertices[m_Triangles[i + 1]] - v0;
				Vector3 e2 = m_Vertices[m_Triangles[i + 2]] - v0;
				Vector3 p = Vector3.Cross(d, e2);
				float det = Vector3.Dot(e1, p);
				// det > 0: the ray meets the front face, whose normal is Cross(e1, e2) (Unity's clockwise winding)
				if (det < 1E-12f) continue;
				float inv = 1f / det;
				Vector3 s = o - v0;
				float u = Vector3.Dot(s, p) * inv;
				if (u < 0f || u > 1f) continue;
				Vector3 q = Vector3.Cross(s, e1);
				float v = Vector3.Dot(d, q) * inv;
				if (v < 0f || u + v > 1f) continue;
				float distance = Vector3.Dot(e2, q) * inv;
				if (distance < 0f || distance > best) continue;
				best = distance;
				bestTriangle = i;
			}
			if (bestTriangle < 0) return false;
			Vector3 w0 = t.TransformPoint(m_Vertices[m_Triangles[bestTriangle]]);
			Vector3 w1 = t.TransformPoint(m_Vertices[m_Triangles[bestTriangle + 1]]);
			Vector3 w2 = t.TransformPoint(m_Vertices[m_Triangles[bestTriangle + 2]]);
			// a mirroring transform turns the world winding over, not the face
			Vector3 scale = t.lossyScale;
			float side = scale.x * scale.y * scale.z < 0f ? -1f : 1f;
			hit = MakeHit(origin, direction, best, Vector3.Cross(w1 - w0, w2 - w0) * side);
			return true;
		}
	}
}
