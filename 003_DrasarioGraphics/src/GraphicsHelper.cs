#pragma warning disable 1591

using UnityEngine;

namespace Drasario.Graphics
{
    /// <summary>
    /// Small rendering helpers used by the benchmark: clearing a render texture, building a grid of
    /// quads and pushing meshes to the GPU ahead of a timed draw.
    /// </summary>
    public static class GraphicsHelper
    {
        /// <summary>
        /// Clear the colour (and optionally the depth) of a render texture; the active render
        /// texture is put back afterwards.
        /// </summary>
        public static void ClearTexture(RenderTexture texture, Color color, bool clearDepth)
        {
            RenderTexture backup = RenderTexture.active;
            RenderTexture.active = texture;
            GL.Clear(clearDepth, true, color);
            RenderTexture.active = backup;
        }

        /// <summary>
        /// Build a unit square in the XY plane cut into resolution x resolution quads facing -Z. Each
        /// quad has its own 4 vertices, so the mesh holds 4 * resolution² vertices and
        /// 2 * resolution² triangles.
        /// </summary>
        public static Mesh BuildQuadMesh(int resolution, bool computeNormals, bool computeUVs)
        {
            int quadCount = resolution * resolution;
            Vector3[] vertices = new Vector3[quadCount * 4];
            int[] triangles = new int[quadCount * 6];
            float step = 1f / resolution;

            for (int y = 0; y < resolution; ++y)
            {
                for (int x = 0; x < resolution; ++x)
                {
                    int quad = y * resolution + x;
                    int v = quad * 4;
                    float x0 = x * step - 0.5f;
                    float y0 = y * step - 0.5f;
                    vertices[v] = new Vector3(x0, y0, 0f);
                    vertices[v + 1] = new Vector3(x0, y0 + step, 0f);
                    vertices[v + 2] = new Vector3(x0 + step, y0 + step, 0f);
                    vertices[v + 3] = new Vector3(x0 + step, y0, 0f);

                    // Clockwise as seen from -Z, the front face for the engine.
                    int t = quad * 6;
                    triangles[t] = v;
                    triangles[t + 1] = v + 1;
                    triangles[t + 2] = v + 2;
                    triangles[t + 3] = v;
                    triangles[t + 4] = v + 2;
                    triangles[t + 5] = v + 3;
                }
            }

            Mesh mesh = new Mesh();
            mesh.vertices = vertices;
            mesh.triangles = triangles;

            if (computeNormals)
            {
                Vector3[] normals = new Vector3[vertices.Length];
                for (int i = 0; i < normals.Length; ++i)
                {
                    normals[i] = -Vector3.forward;
                }
                mesh.normals = normals;
            }

            if (computeUVs)
            {
                Vector2[] uv = new Vector2[vertices.Length];
                for (int i = 0; i < uv.Length; ++i)
                {
                    uv[i] = new Vector2(vertices[i].x + 0.5f, vertices[i].y + 0.5f);
                }
                mesh.uv = uv;
            }
            return mesh;
        }

        /// <summary>
        /// Upload the meshes of the object and its children, inactive ones included, to the GPU.
        /// Once marked no longer readable, their CPU copy is dropped.
        /// </summary>
        public static void PreloadOnGPU(GameObject gameObject, bool markNoLongerReadable)
        {
            MeshFilter[] filters = gameObject.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; ++i)
            {
                if (filters[i].sharedMesh != null)
                {
                    filters[i].sharedMesh.UploadMeshData(markNoLongerReadable);
                }
            }
        }
    }
}
