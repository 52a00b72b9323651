// Stands in for the Unity engine's Camera: its settings held as values; Render draws nothing but sends
// OnPreRender and OnPostRender to the enabled scripts of the camera's GameObject, as the engine does around
// a render (also for a camera on an inactive GameObject rendered by hand).
using System.Collections.Generic;

namespace UnityEngine
{
	public partial class Camera : Behaviour
	{
		float m_NearClipPlane = 0.3f;
		float m_FarClipPlane = 1000f;
		Matrix4x4? m_WorldToCameraMatrix;
		Matrix4x4? m_ProjectionMatrix;

		public float nearClipPlane { get { return m_NearClipPlane; } set { m_NearClipPlane = value; } }
		public float farClipPlane { get { return m_FarClipPlane; } set { m_FarClipPlane = value; } }
		public float fieldOfView { get; set; } = 60f;
		public bool orthographic { get; set; }
		public float orthographicSize { get; set; } = 5f;
		public float depth { get; set; }
		public Color backgroundColor { get; set; } = new Color(0.192f, 0.302f, 0.475f, 0f);
		public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
		public int cullingMask { get; set; } = -1;
		public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
		public RenderTexture targetTexture { get; set; }

		/// <summary>The shader and tag of SetReplacementShader, null/empty after ResetReplacementShader.</summary>
		internal Shader replacementShader { get; private set; }
		internal string replacementTag { get; private set; }

		/// <summary>The first enabled camera tagged MainCamera.</summary>
		public static Camera main
		{
			get
			{
				foreach (Camera camera in allCameras)
					if (camera.CompareTag("MainCamera")) return camera;
				return null;
			}
		}

		/// <summary>The enabled cameras of active GameObjects.</summary>
		public static Camera[] allCameras
		{
			get
			{
				List<Camera> cameras = new List<Camera>();
				foreach (Camera camera in FindObjectsOfType<Camera>())
					if (camera.isActiveAndEnabled) cameras.Add(camera);
				return cameras.ToArray();
			}
		}

		public static int allCamerasCount { get { return allCameras.Length; } }

		public float aspect
		{
			get
			{
				if (targetTexture != null) return targetTexture.width / (float)targetTexture.height;
				return Screen.height > 0 ? Screen.width / (float)Screen.height : 1f;
			}
		}

		#region Matrices

		/// <summary>World to view, looking down -z as in OpenGL, from the transform unless set.</summary>
		public Matrix4x4 worldToCameraMatrix
		{
			get
			{
				if (m_WorldToCameraMatrix.HasValue) return m_WorldToCameraMatrix.Value;
				Matrix4x4 flip = Matrix4x4.identity;
				flip.m22 = -1f;
				return flip * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
			}
			set { m_WorldToCameraMatrix = value; }
		}

		/// <summary>The projection of the camera's settings unless set.</summary>
		public Matrix4x4 projectionMatrix
		{
			get
			{
				if (m_ProjectionMatrix.HasValue) return m_ProjectionMatrix.Value;
				float halfHeight = orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
				if (orthographic) return Matrix4x4.Ortho(-halfHeight * aspect, halfHeight * aspect, -halfHeight, halfHeight, m_NearClipPlane, m_FarClipPlane);
				Matrix4x4 projection = new Matrix4x4();
				projection.m00 = 1f / (halfHeight * aspect);
				projection.m11 = 1f / halfHeight;
				projection.m22 = -(m_FarClipPlane + m_NearClipPlane) / (m_FarClipPlane - m_NearClipPlane);
				projection.m23 = -2f * m_FarClipPlane * m_NearClipPlane / (m_FarClipPlane - m_NearClipPlane);
				projection.m32 = -1f;
				return projection;
			}
			set { m_ProjectionMatrix = value; }
		}

		public void ResetWorldToCameraMatrix() { m_WorldToCameraMatrix = null; }
		public void ResetProjectionMatrix() { m_ProjectionMatrix = null; }

		#endregion

		public void SetReplacementShader(Shader shader, string replacementTag)
		{
			replacementShader = shader;
			this.replacementTag = replacementTag;
		}

		public void ResetReplacementShader()
		{
			replacementShader = null;
			replacementTag = null;
		}

		/// <summary>A viewport point (0..1, 0..1, distance along the view) in world space.</summary>
		public Vector3 ViewportToWorldPoint(Vector3 position)
		{
			float halfHeight = orthographic ? orthographicSize : position.z * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
			float halfWidth = halfHeight * aspect;
			Transform t = transform;
			return t.position + t.forward * position.z + t.right * ((position.x * 2f - 1f) * halfWidth) + t.up * ((position.y * 2f - 1f) * halfHeight);
		}

		#region Render

		public void Render()
		{
			RenderTexture previous = RenderTexture.active;
			Draw();
			RenderTexture.active = previous;
		}

		/// <summary>Renders and leaves the camera's target active.</summary>
		public void RenderDontRestore()
		{
			Draw();
			RenderTexture.active = targetTexture;
		}

		void Draw()
		{
			SendToScripts("OnPreRender");
			SendToScripts("OnPostRender");
		}

		// the enabled scripts of the camera's GameObject, active or not
		void SendToScripts(string message)
		{
			foreach (MonoBehaviour script in gameObject.GetComponents<MonoBehaviour>())
				if (script.enabled) EngineLoop.SendMessage(script, message, null);
		}

		#endregion
	}
}
