// Stands in for DebugExtension, the editor drawing helpers of the "Debug Drawing Extension" asset (not
// served by NuGet): the cone the scripts draw in the editor view, here drawing nothing.
using UnityEngine;

public static class DebugExtension
{
	/// <summary>Draws a cone from position along direction with the given half angle (nothing is drawn).</summary>
	public static void DebugCone(Vector3 position, Vector3 direction, Color color, float angle = 45, float duration = 0, bool depthTest = true)
	{
	}
}
