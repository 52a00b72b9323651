// Stands in for the Unity engine's Material: a shader with keywords and named properties, held as values.
using System.Collections.Generic;

namespace UnityEngine
{
	public partial class Material : Object
	{
		Shader m_Shader;
		readonly HashSet<string> m_Keywords = new HashSet<string>();
		readonly Dictionary<int, object> m_Properties = new Dictionary<int, object>();

		public Material(Shader shader)
		{
			m_Shader = shader;
			if (shader != null) name = shader.name;
		}

		public Material(Material source)
		{
			name = source.name;
			m_Shader = source.m_Shader;
			m_Keywords.UnionWith(source.m_Keywords);
			foreach (KeyValuePair<int, object> property in source.m_Properties) m_Properties[property.Key] = property.Value;
		}

		public Shader shader
		{
			get { return m_Shader; }
			set { m_Shader = value; }
		}

		#region Keywords

		public void EnableKeyword(string keyword) { m_Keywords.Add(keyword); }
		public void DisableKeyword(string keyword) { m_Keywords.Remove(keyword); }
		public bool IsKeywordEnabled(string keyword) { return m_Keywords.Contains(keyword); }

		#endregion

		#region Properties

		public bool HasProperty(string name) { return m_Properties.ContainsKey(Shader.PropertyToID(name)); }

		public void SetFloat(int nameID, float value) { m_Properties[nameID] = value; }
		public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
		public float GetFloat(int nameID) { return Get<float>(nameID); }
		public float GetFloat(string name) { return GetFloat(Shader.PropertyToID(name)); }

		public void SetColor(int nameID, Color value) { m_Properties[nameID] = value; }
		public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
		public Color GetColor(int nameID) { return Get<Color>(nameID); }
		public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }

		public void SetVector(int nameID, Vector4 value) { m_Properties[nameID] = value; }
		public void SetVector(string name, Vector4 value) { SetVector(Shader.PropertyToID(name), value); }
		public Vector4 GetVector(int nameID) { return Get<Vector4>(nameID); }
		public Vector4 GetVector(string name) { return GetVector(Shader.PropertyToID(name)); }

		public void SetMatrix(int nameID, Matrix4x4 value) { m_Properties[nameID] = value; }
		public void SetMatrix(string name, Matrix4x4 value) { SetMatrix(Shader.PropertyToID(name), value); }
		public Matrix4x4 GetMatrix(int nameID) { return Get<Matrix4x4>(nameID); }
		public Matrix4x4 GetMatrix(string name) { return GetMatrix(Shader.PropertyToID(name)); }

		public void SetTexture(int nameID, Texture value) { m_Properties[nameID] = value; }
		public void SetTexture(string name, Texture value) { SetTexture(Shader.PropertyToID(name), value); }
		public Texture GetTexture(int nameID) { return Get<Texture>(nameID); }
		public Texture GetTexture(string name) { return GetTexture(Shader.PropertyToID(name)); }

		// a property never set reads as zero, as in Unity
		T Get<T>(int nameID)
		{
			object value;
			return m_Properties.TryGetValue(nameID, out value) && value is T ? (T)value : default(T);
		}

		#endregion
	}
}
