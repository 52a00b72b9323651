// Stands in for the Unity engine's Application: platform and paths of this machine, log events.
using System.IO;

namespace UnityEngine
{
	public static partial class Application
	{
		public delegate void LogCallback(string condition, string stackTrace, LogType type);

		public static event LogCallback logMessageReceived;
		public static event LogCallback logMessageReceivedThreaded;

		public static bool isPlaying { get { return true; } }

		public static bool isEditor { get { return false; } }

		/// <summary>The platform the scripts believe they run on; the host may set it.</summary>
		public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;

		public static int targetFrameRate { get; set; } = -1;

		public static string persistentDataPath
		{
			get
			{
				string path = Path.Combine(Path.GetTempPath(), "drasario-data");
				Directory.CreateDirectory(path);
				return path;
			}
		}

		internal static void RaiseLog(string condition, string stackTrace, LogType type)
		{
			if (logMessageReceived != null) logMessageReceived(condition, stackTrace, type);
			if (logMessageReceivedThreaded != null) logMessageReceivedThreaded(condition, stackTrace, type);
		}
	}

	// Unity's numbers
	public enum RuntimePlatform
	{
		OSXEditor = 0,
		WindowsPlayer = 2,
		WindowsEditor = 7,
		IPhonePlayer = 8,
		Android = 11,
		LinuxPlayer = 13,
		tvOS = 31
	}
}
