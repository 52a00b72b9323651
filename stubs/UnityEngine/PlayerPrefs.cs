// Stands in for the Unity engine's PlayerPrefs: key/value preferences held in memory for the run.
using System.Collections.Generic;

namespace UnityEngine
{
	public static partial class PlayerPrefs
	{
		static readonly Dictionary<string, object> s_Values = new Dictionary<string, object>();

		public static bool HasKey(string key) { return s_Values.ContainsKey(key); }

		public static void SetString(string key, string value) { s_Values[key] = value; }
		public static void SetFloat(string key, float value) { s_Values[key] = value; }
		public static void SetInt(string key, int value) { s_Values[key] = value; }

		public static string GetString(string key) { return Get(key, ""); }
		public static float GetFloat(string key) { return Get(key, 0f); }
		public static int GetInt(string key) { return Get(key, 0); }

		// as Unity: a key stored with another type reads as the default
		static T Get<T>(string key, T defaultValue)
		{
			object value;
			return s_Values.TryGetValue(key, out value) && value is T ? (T)value : defaultValue;
		}

		public static void DeleteKey(string key) { s_Values.Remove(key); }

		public static void DeleteAll() { s_Values.Clear(); }

		/// <summary>Nothing to write: the prefs live in memory.</summary>
		public static void Save() { }
	}
}
