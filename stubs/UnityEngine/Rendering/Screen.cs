// Stands in for the Unity engine's Screen and Resolution: the display's size, dpi and refresh rate, set by
// the host (internal setters) and changed by SetResolution.
namespace UnityEngine
{
	public struct Resolution
	{
		public int width { get; set; }
		public int height { get; set; }
		public int refreshRate { get; set; }
	}

	public static partial class Screen
	{
		public static int width { get; internal set; }
		public static int height { get; internal set; }
		public static float dpi { get; internal set; }

		/// <summary>The display's refresh rate, set by the host.</summary>
		internal static int refreshRate { get; set; }

		public static Resolution currentResolution
		{
			get { return new Resolution { width = width, height = height, refreshRate = refreshRate }; }
		}

		/// <summary>The stand-in has no window: only the size is kept.</summary>
		public static void SetResolution(int width, int height, bool fullscreen)
		{
			Screen.width = width;
			Screen.height = height;
		}

		static Screen() { Reset(); }

		/// <summary>The host's display: a 1920x1080 screen at 96 dpi and 60 Hz until it says otherwise.</summary>
		internal static void Reset()
		{
			width = 1920;
			height = 1080;
			dpi = 96f;
			refreshRate = 60;
		}
	}
}
