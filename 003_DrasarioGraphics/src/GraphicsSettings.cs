/*
 * Keeps a per-level cap, read as DPI by the lookup, and scales a native resolution down to it. The
 * constructor seeds four level types with -1, which ComputeResolutionFromLevel replaces with the
 * native DPI, so ratio 1 keeps native size.
 */
namespace Drasario.Graphics
{
	using UnityEngine;

	using Drasario.Common;

	[System.Serializable]
	public class GraphicsSettings
	{
		[System.Serializable]
		public class ResolutionCollection : SerializableDictionary<GraphicsLevelType, int>
		{

		}

		[SerializeField]
		public ResolutionCollection ResolutionMaxHeight;

		public GraphicsSettings()
		{
			var defaultCollection = new ResolutionCollection();

			defaultCollection.Add(GraphicsLevelType.Track, -1);
			defaultCollection.Add(GraphicsLevelType.PerformanceShop, -1);
			defaultCollection.Add(GraphicsLevelType.Dealer, -1);
			defaultCollection.Add(GraphicsLevelType.Map, -1);

			this.ResolutionMaxHeight = defaultCollection;
		}

		public int GetMaxDpiFromLevel(GraphicsLevelType levelType)
		{
			if (this.ResolutionMaxHeight.ContainsKey(levelType))
			{
				return this.ResolutionMaxHeight[levelType];
			}
			else
			{
				Logger.LogError(this.GetType().Name, "Cannot find this GraphicsLevelType : " + levelType);
				return 120;//when we have a fail to get value, just return the default res
			}
		}

		public Resolution ComputeResolutionFromLevel(GraphicsLevelType levelType, Resolution nativeResolution)
		{
			float maxDpi = this.GetMaxDpiFromLevel(levelType);
			// Zero or negative means no cap, so the native DPI is used instead.
			if (maxDpi <= 0f)
			{
				maxDpi = GraphicsQualityManager.GetNativeDpi();
			}

			return ComputeResolutionFromDpi(nativeResolution, maxDpi);
		}

		public static Resolution ComputeResolution(Resolution nativeResolution, int maxHeight)
		{
			var r = new Resolution();

			// Example: maxHeight 540 with native height 1080 gives 0.5, and 2160 is clamped to 1,
			// so the result is never above native or below half.
			var ratio = Mathf.Clamp((float)maxHeight / (float)nativeResolution.height, 0.5f, 1f);

			r.width = (int)(nativeResolution.width * ratio);
			r.height = (int)(nativeResolution.height * ratio);
			r.refreshRate = nativeResolution.refreshRate;

			return r;
		}

		public static Resolution ComputeResolutionFromDpi(Resolution nativeResolution, float maxDpi)
		{
			var r = new Resolution();

			var ratio = 1f;
			float nativeDpi = GraphicsQualityManager.GetNativeDpi();
			// A zero native DPI leaves ratio at 1 rather than dividing by zero.
			if (nativeDpi != 0f)
			{
				// Example: maxDpi 200 with native 400 gives 0.5, so 1920x1080 becomes 960x540; the
				// Min stops any upscaling.
				ratio = Mathf.Min(maxDpi / GraphicsQualityManager.GetNativeDpi(), 1f);
			}

			r.width = (int)(nativeResolution.width * ratio);
			r.height = (int)(nativeResolution.height * ratio);
			r.refreshRate = nativeResolution.refreshRate;

			return r;
		}
	}
}
