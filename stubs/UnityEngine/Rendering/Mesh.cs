// Stands in for the Unity engine's Mesh: vertices, triangles, normals, uv and bounds held as arrays (the
// getters hand out copies, as Unity's do); nothing is sent to a GPU.
namespace UnityEngine
{
	public sealed partial class Mesh : Object
	{
		Vector3[] m_Vertices = new Vector3[0];
		Vector3[] m_Normals = new Vector3[0];
		Vector2[] m_UV = new Vector2[0];
		int[] m_Triangles = new int[0];
		Bounds m_Bounds;

		public Mesh() { }

		public Vector3[] vertices
		{
			get { return (Vector3[])m_Vertices.Clone(); }
			set { m_Vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
		}

		public Vector3[] normals
		{
			get { return (Vector3[])m_Normals.Clone(); }
			set { m_Normals = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
		}

		public Vector2[] uv
		{
			get { return (Vector2[])m_UV.Clone(); }
			set { m_UV = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
		}

		/// <summary>Assigning the triangles recalculates the bounds, as in Unity.</summary>
		public int[] triangles
		{
			get { return (int[])m_Triangles.Clone(); }
			set
			{
				int[] triangles = value != null ? value : new int[0];
				for (int i = 0; i < triangles.Length; i++)
				{
					if (triangles[i] < 0 || triangles[i] >= m_Vertices.Length)
					{
						Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
						return;
					}
				}
				m_Triangles = (int[])triangles.Clone();
				RecalculateBounds();
			}
		}

		public int vertexCount { get { return m_Vertices.Length; } }

		public Bounds bounds
		{
			get { return m_Bounds; }
			set { m_Bounds = value; }
		}

		public void Clear()
		{
			m_Vertices = new Vector3[0];
			m_Normals = new Vector3[0];
			m_UV = new Vector2[0];
			m_Triangles = new int[0];
			m_Bounds = new Bounds();
		}

		public void RecalculateBounds()
		{
			if (m_Vertices.Length == 0)
			{
				m_Bounds = new Bounds();
				return;
			}
			Bounds bounds = new Bounds(m_Vertices[0], Vector3.zero);
			for (int i = 1; i < m_Vertices.Length; i++) bounds.Encapsulate(m_Vertices[i]);
			m_Bounds = bounds;
		}

		/// <summary>Sends the mesh to the GPU: nothing to do in the stand-in.</summary>
		public void UploadMeshData(bool markNoLongerReadable) { }
	}
}
