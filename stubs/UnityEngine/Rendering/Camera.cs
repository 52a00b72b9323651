// Stands in for the Unity engine's Camera: its settings held as values; Render draws nothing but sends
// OnPreRender and OnPostRender to the enabled scripts of the camera's GameObject, as the engine does around
// a render (also for a camera on an inactive GameObject rendered by hand).
using System.Collections.Generic;

namespace UnityEngine
{
	public partial class Camera : Behaviour
	{
		public float nearClipPlane { get; set; } = 0.3f;
		public float farClipPlane { get; set; } = 1000f;
		public float fieldOfView { get; set; } = 60f;
		public bool orthographic { get; set; }
		public float orthographicSize { get; set; } = 5f;
		public Color backgroundColor { get; set; } = new Color(0.192f, 0.302f, 0.475f, 0f);
		public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
		public int cullingMask { get; set; } = -1;
		public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
		public RenderTexture targetTexture { get; set; }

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

		public float aspect
		{
			get
			{
				if (targetTexture != null) return targetTexture.width / (float)targetTexture.height;
				return Screen.height > 0 ? Screen.width / (float)Screen.height : 1f;
			}
		}

		#region Matrices

		/// <summary>Nothing is drawn: the matrices the scripts set are not kept.</summary>
		public Matrix4x4 worldToCameraMatrix { set { } }

		public Matrix4x4 projectionMatrix { set { } }

		public void ResetWorldToCameraMatrix() { }
		public void ResetProjectionMatrix() { }

		#endregion

		/// <summary>Nothing is drawn: the replacement shader is not kept.</summary>
		public void SetReplacementShader(Shader shader, string replacementTag) { }

		public void ResetReplacementShader() { }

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
