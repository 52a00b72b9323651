// Stands in for the Unity engine's Gizmos and GL: editor and low-level drawing calls that draw nothing.
namespace UnityEngine
{
	public static partial class Gizmos
	{
		public static void DrawWireSphere(Vector3 center, float radius) { }
	}

	public static partial class GL
	{
		/// <summary>Clears the active render target: the stand-in keeps no pixels, so nothing changes.</summary>
		public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f) { }
	}
}
