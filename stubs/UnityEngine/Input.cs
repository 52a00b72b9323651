// Stands in for the Unity engine's Input: the virtual axes of the input settings, whose values the host sets
// (a keyboard or pad would move them in the engine).
using System.Collections.Generic;

namespace UnityEngine
{
	public static partial class Input
	{
		static readonly Dictionary<string, float> s_Axes = new Dictionary<string, float>();

		/// <summary>The axis value, in [-1, 1]; 0 for an axis the host never set.</summary>
		public static float GetAxis(string axisName)
		{
			float value;
			return s_Axes.TryGetValue(axisName, out value) ? value : 0f;
		}

		/// <summary>The host's part: moves an axis, clamped to [-1, 1] as the engine's axes are.</summary>
		public static void SetAxis(string axisName, float value) { s_Axes[axisName] = Mathf.Clamp(value, -1f, 1f); }
	}
}
