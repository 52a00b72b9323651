// Stands in for the Unity engine's LayerMask: the layer names of the project settings. The built-in layers are
// known; a user layer (8..31) is given to a new name the first time it is asked for, as the game's own layer
// settings would have named it.
using System;

namespace UnityEngine
{
	public partial struct LayerMask
	{
		static readonly string[] s_BuiltinLayers = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };
		static readonly string[] s_Layers = new string[32];

		static LayerMask() { Reset(); }

		public static int NameToLayer(string layerName)
		{
			if (string.IsNullOrEmpty(layerName)) return -1;
			int free = -1;
			for (int i = 0; i < s_Layers.Length; i++)
			{
				if (s_Layers[i] == layerName) return i;
				if (free < 0 && i >= 8 && s_Layers[i] == null) free = i;
			}
			if (free >= 0) s_Layers[free] = layerName;
			return free;
		}

		internal static void Reset()
		{
			Array.Clear(s_Layers, 0, s_Layers.Length);
			Array.Copy(s_BuiltinLayers, s_Layers, s_BuiltinLayers.Length);
		}
	}
}
