// Stands in for the Unity engine's Resources: the assets under "Resources" folders. The stand-in has no asset
// files; the host or a test registers objects under a path with Register, and Load hands them out.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public static partial class Resources
	{
		static readonly Dictionary<string, Object> s_Assets = new Dictionary<string, Object>();

		/// <summary>The host's way in: makes the object loadable under that path (without extension).</summary>
		public static void Register(string path, Object obj) { s_Assets[path] = obj; }

		/// <summary>The object registered under that path if it is of that type, else null.</summary>
		public static Object Load(string path, Type systemTypeInstance)
		{
			Object obj;
			if (path != null && s_Assets.TryGetValue(path, out obj) && obj != null && systemTypeInstance.IsInstanceOfType(obj)) return obj;
			return null;
		}

		public static T Load<T>(string path) where T : Object { return (T)Load(path, typeof(T)); }

		/// <summary>Nothing to unload: done at once.</summary>
		public static AsyncOperation UnloadUnusedAssets() { return new AsyncOperation(true); }

		internal static void Reset() { s_Assets.Clear(); }
	}
}
