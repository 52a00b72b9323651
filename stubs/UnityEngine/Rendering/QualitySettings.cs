// Stands in for the Unity engine's QualitySettings: the values a quality profile applies, held as values.
namespace UnityEngine
{
	public static partial class QualitySettings
	{
		public static int antiAliasing { get; set; }
		public static AnisotropicFiltering anisotropicFiltering { get; set; }
		public static BlendWeights blendWeights { get; set; }
		public static float lodBias { get; set; }
		public static int masterTextureLimit { get; set; }
		public static int maxQueuedFrames { get; set; }
		public static int particleRaycastBudget { get; set; }
		public static int pixelLightCount { get; set; }
		public static int shadowCascades { get; set; }
		public static float shadowDistance { get; set; }
		public static ShadowProjection shadowProjection { get; set; }
		public static int vSyncCount { get; set; }

		static QualitySettings() { Reset(); }

		/// <summary>Unity's defaults of a new project's top quality level.</summary>
		internal static void Reset()
		{
			antiAliasing = 0;
			anisotropicFiltering = AnisotropicFiltering.Enable;
			blendWeights = BlendWeights.TwoBones;
			lodBias = 1f;
			masterTextureLimit = 0;
			maxQueuedFrames = 2;
			particleRaycastBudget = 256;
			pixelLightCount = 4;
			shadowCascades = 4;
			shadowDistance = 150f;
			shadowProjection = ShadowProjection.StableFit;
			vSyncCount = 1;
		}
	}
}
