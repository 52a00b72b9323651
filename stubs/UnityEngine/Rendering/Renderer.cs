// Stands in for the Unity engine's Renderer and MeshRenderer: materials and the world bounds of the mesh
// under the transform (nothing is drawn).
namespace UnityEngine
{
	public partial class Renderer : Component
	{
		Material[] m_Materials = new Material[0];

		public Material sharedMaterial
		{
			get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
			set { m_Materials = new Material[] { value }; }
		}

		public Material[] sharedMaterials
		{
			get { return (Material[])m_Materials.Clone(); }
			set { m_Materials = value != null ? (Material[])value.Clone() : new Material[0]; }
		}

		/// <summary>The stand-in does not copy the material on first access: material and sharedMaterial are one.</summary>
		public Material material
		{
			get { return sharedMaterial; }
			set { sharedMaterial = value; }
		}

		internal virtual Mesh RenderedMesh { get { return null; } }

		/// <summary>The world axis-aligned box around the mesh's bounds placed by the transform.</summary>
		public Bounds bounds
		{
			get
			{
				Mesh mesh = RenderedMesh;
				if (mesh == null) return new Bounds(transform.position, Vector3.zero);
				Bounds local = mesh.bounds;
				Vector3 min = local.min, max = local.max;
				Bounds world = new Bounds(transform.TransformPoint(min), Vector3.zero);
				for (int i = 1; i < 8; i++)
				{
					Vector3 corner = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
					world.Encapsulate(transform.TransformPoint(corner));
				}
				return world;
			}
		}
	}

	public partial class MeshRenderer : Renderer
	{
		internal override Mesh RenderedMesh
		{
			get
			{
				MeshFilter filter = GetComponent<MeshFilter>();
				return filter != null ? filter.sharedMesh : null;
			}
		}
	}
}
