/*
 * Named Unity render-queue values grouped around the engine's standard Background, Geometry,
 * AlphaTest, Transparent and Overlay values; lower values draw earlier, so shadow receivers draw
 * just before opaque geometry.
 */
namespace Drasario.Graphics
{
	public static class RenderQueue
	{
		public const int Background = 1000;

		public const int Skydome = 1000;

		public const int LensFlareOccluder = 1001;

		public const int LandscapeBackground = 1002;

		public const int ShadowReceiver = 1997;

		public const int ShadowReceiverAlpha = 1998;

		public const int VehicleShadow = 1999;

		public const int Geometry = 2000;

		public const int VehicleLight = 2002;

		public const int RaceTransparent = 2003;

		/// <summary>
		/// Shares 2003 with RaceTransparent, so queue order alone does not decide which of the two
		/// draws first.
		/// </summary>
		public const int Vegetation = 2003;

		public const int VegetationSlotCount = 20;

		public const int VehicleLightHalo = 2004;

		public const int Ghost = 2024;

		public const int GhostTransparent = 2026;

		public const int AlphaTest = 2450;

		public const int GroundAdd = 2998;

		public const int GroundMul = 2999;

		public const int Transparent = 3000;

		public const int MapCloud = 3003;

		public const int MaxMapCloud = 3010;

		public const int Overlay = 4000;
	}
}
