// Stands in for the Unity engine's Debug: messages go to the console and to Application's log events.
using System;

namespace UnityEngine
{
	public static class Debug
	{
		public static void Log(object message) { Write(LogType.Log, message); }
		public static void LogWarning(object message) { Write(LogType.Warning, message); }
		public static void LogError(object message) { Write(LogType.Error, message); }
		public static void LogException(Exception exception) { Write(LogType.Exception, exception); }

		// the context object only points the editor at the sender
		public static void Log(object message, Object context) { Log(message); }
		public static void LogWarning(object message, Object context) { LogWarning(message); }
		public static void LogError(object message, Object context) { LogError(message); }

		static void Write(LogType type, object message)
		{
			string text = message == null ? "Null" : message.ToString();
			Console.WriteLine("[" + type + "] " + text);
			Application.RaiseLog(text, Environment.StackTrace, type);
		}
	}

	public enum LogType { Error, Assert, Warning, Log, Exception }
}
