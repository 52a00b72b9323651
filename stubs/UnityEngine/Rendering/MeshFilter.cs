// Stands in for the Unity engine's MeshFilter: the mesh a renderer of the same GameObject draws.
namespace UnityEngine
{
	public sealed partial class MeshFilter : Component
	{
		Mesh m_Mesh;

		public Mesh sharedMesh
		{
			get { return m_Mesh; }
			set { m_Mesh = value; }
		}

		/// <summary>The stand-in does not copy the mesh on first access: mesh and sharedMesh are one.</summary>
		public Mesh mesh
		{
			get { return m_Mesh; }
			set { m_Mesh = value; }
		}
	}
}
