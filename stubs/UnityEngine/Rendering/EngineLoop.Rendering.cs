// Stands in for the Unity engine's frame step: the rendering's part of EngineLoop.Reset (global keywords and
// properties, quality settings, screen, device, GUI state and the active render texture back to their defaults).
namespace UnityEngine
{
	public static partial class EngineLoop
	{
		internal static void ResetRendering()
		{
			Shader.ResetGlobals();
			QualitySettings.Reset();
			Screen.Reset();
			SystemInfo.Reset();
			RenderTexture.active = null;
			GUI.color = GUI.contentColor = GUI.backgroundColor = Color.white;
			GUI.enabled = true;
		}
	}
}
