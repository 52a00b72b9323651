// Stands in for the Unity engine's StackTraceUtility: the stack of the caller as text.
using System.Diagnostics;

namespace UnityEngine
{
	public static class StackTraceUtility
	{
		public static string ExtractStackTrace() { return new StackTrace(1, true).ToString(); }
	}
}
