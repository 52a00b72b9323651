// Stands in for the Unity engine's SystemInfo: the device the game runs on, as values the host sets
// (internal setters); by default this machine's processors and memory and a null graphics device.
using System;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
	public static partial class SystemInfo
	{
		public static string deviceModel { get; internal set; }
		public static int systemMemorySize { get; internal set; }
		public static int processorCount { get; internal set; }
		public static int processorFrequency { get; internal set; }
		public static string processorType { get; internal set; }
		public static string graphicsDeviceName { get; internal set; }
		public static string graphicsDeviceVersion { get; internal set; }
		public static int graphicsDeviceID { get; internal set; }
		public static GraphicsDeviceType graphicsDeviceType { get; internal set; }
		public static int graphicsMemorySize { get; internal set; }
		public static int graphicsShaderLevel { get; internal set; }
		public static bool graphicsMultiThreaded { get; internal set; }
		public static bool supportsComputeShaders { get; internal set; }
		public static int supportedRenderTargetCount { get; internal set; }

		/// <summary>
		/// Every format reads as supported in this stub, unlike Unity, which answers for the
		/// graphics device actually in use.
		/// </summary>
		public static bool SupportsRenderTextureFormat(RenderTextureFormat format) { return true; }

		static SystemInfo() { Reset(); }

		internal static void Reset()
		{
			deviceModel = "PC";
			systemMemorySize = (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
			processorCount = Environment.ProcessorCount;
			processorFrequency = 0;
			// This stub gives the process architecture's enum name, unlike Unity, which gives the
			// processor's model name.
			processorType = RuntimeInformation.ProcessArchitecture.ToString();
			graphicsDeviceName = "Null Device";
			graphicsDeviceVersion = "NULL 1.0 [1.0]";
			graphicsDeviceID = 0;
			graphicsDeviceType = GraphicsDeviceType.Null;
			graphicsMemorySize = 0;
			graphicsShaderLevel = 50;
			graphicsMultiThreaded = false;
			supportsComputeShaders = false;
			supportedRenderTargetCount = 8;
		}
	}
}
