// Stands in for the Unity engine's Light: its type held as a value.
using System.Collections.Generic;

namespace UnityEngine
{
	public partial class Light : Behaviour
	{
		public LightType type { get; set; } = LightType.Point;

		/// <summary>The enabled lights of the type on active GameObjects (the stand-in lights every layer).</summary>
		public static Light[] GetLights(LightType type, int layer)
		{
			List<Light> lights = new List<Light>();
			foreach (Light light in FindObjectsOfType<Light>())
				if (light.type == type && light.isActiveAndEnabled) lights.Add(light);
			return lights.ToArray();
		}
	}
}
