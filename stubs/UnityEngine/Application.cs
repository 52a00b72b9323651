// Stands in for the Unity engine's Application: platform and paths of this machine, log events.
using System;
using System.IO;

namespace UnityEngine
{
	public static class Application
	{
		public delegate void LogCallback(string condition, string stackTrace, LogType type);

		public static event LogCallback logMessageReceived;
		public static event LogCallback logMessageReceivedThreaded;

		/// <summary>The host's switch: whether Debug messages are printed to the console.</summary>
		public static bool PrintLog = true;

		public static bool isPlaying { get { return true; } }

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
}
