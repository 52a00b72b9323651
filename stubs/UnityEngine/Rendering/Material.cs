// Stands in for the Unity engine's Material: keywords and named properties, held as values.
using System.Collections.Generic;

namespace UnityEngine
{
	public partial class Material : Object
	{
		readonly HashSet<string> m_Keywords = new HashSet<string>();
		readonly Dictionary<int, object> m_Properties = new Dictionary<int, object>();

		public Material(Shader shader)
		{
			if (shader != null) name = shader.name;
		}

		#region Keywords

		public void EnableKeyword(string keyword) { m_Keywords.Add(keyword); }
		public void DisableKeyword(string keyword) { m_Keywords.Remove(keyword); }
		public bool IsKeywordEnabled(string keyword) { return m_Keywords.Contains(keyword); }

		#endregion

		#region Properties

		public void SetFloat(int nameID, float value) { m_Properties[nameID] = value; }
		public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
		public float GetFloat(int nameID) { return Get<float>(nameID); }
		public float GetFloat(string name) { return GetFloat(Shader.PropertyToID(name)); }

		public void SetMatrix(int nameID, Matrix4x4 value) { m_Properties[nameID] = value; }
		public Matrix4x4 GetMatrix(int nameID) { return Get<Matrix4x4>(nameID); }

		public void SetTexture(int nameID, Texture value) { m_Properties[nameID] = value; }

		// a property never set reads as zero, as in Unity
		T Get<T>(int nameID)
		{
			object value;
			return m_Properties.TryGetValue(nameID, out value) && value is T ? (T)value : default(T);
		}

		#endregion
	}
}
