// Stands in for the Unity engine's Shader: the loaded shaders found by name, the global keywords and the global
// properties that the scripts send to the GPU, held as values (nothing is drawn).
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed partial class Shader : Object
	{
		static readonly HashSet<string> s_GlobalKeywords = new HashSet<string>();
		static readonly Dictionary<string, int> s_PropertyIDs = new Dictionary<string, int>();
		static readonly Dictionary<int, object> s_GlobalProperties = new Dictionary<int, object>();

		/// <summary>The host's way in: a shader asset loaded with the scene (no script makes shaders).</summary>
		internal Shader(string shaderName)
		{
			name = shaderName;
		}

		/// <summary>The first loaded shader of that name, else null (as for a shader left out of the build).</summary>
		public static Shader Find(string name)
		{
			foreach (Shader shader in FindObjectsOfType<Shader>())
				if (shader.name == name) return shader;
			return null;
		}

		public static int PropertyToID(string name)
		{
			int id;
			if (!s_PropertyIDs.TryGetValue(name, out id))
			{
				id = s_PropertyIDs.Count + 1;
				s_PropertyIDs[name] = id;
			}
			return id;
		}

		#region Keywords

		public static void EnableKeyword(string keyword) { s_GlobalKeywords.Add(keyword); }
		public static void DisableKeyword(string keyword) { s_GlobalKeywords.Remove(keyword); }
		public static bool IsKeywordEnabled(string keyword) { return s_GlobalKeywords.Contains(keyword); }

		/// <summary>The enabled global keywords, sorted (for the host's print).</summary>
		internal static string[] EnabledGlobalKeywords
		{
			get
			{
				List<string> keywords = new List<string>(s_GlobalKeywords);
				keywords.Sort(System.StringComparer.Ordinal);
				return keywords.ToArray();
			}
		}

		#endregion

		#region Global properties

		public static void SetGlobalFloat(int nameID, float value) { s_GlobalProperties[nameID] = value; }
		public static void SetGlobalVector(int nameID, Vector4 value) { s_GlobalProperties[nameID] = value; }
		public static void SetGlobalColor(int nameID, Color value) { s_GlobalProperties[nameID] = value; }
		public static void SetGlobalMatrix(int nameID, Matrix4x4 value) { s_GlobalProperties[nameID] = value; }

		public static Vector4 GetGlobalVector(int nameID) { return GetGlobal<Vector4>(nameID); }
		public static Vector4 GetGlobalVector(string name) { return GetGlobalVector(PropertyToID(name)); }
		public static Color GetGlobalColor(int nameID) { return GetGlobal<Color>(nameID); }
		public static Color GetGlobalColor(string name) { return GetGlobalColor(PropertyToID(name)); }
		public static Matrix4x4 GetGlobalMatrix(int nameID) { return GetGlobal<Matrix4x4>(nameID); }

		static T GetGlobal<T>(int nameID)
		{
			object value;
			return s_GlobalProperties.TryGetValue(nameID, out value) && value is T ? (T)value : default(T);
		}

		#endregion

		/// <summary>The stand-in's reset between runs: no keyword, no global property.</summary>
		internal static void ResetGlobals()
		{
			s_GlobalKeywords.Clear();
			s_GlobalProperties.Clear();
		}
	}
}
