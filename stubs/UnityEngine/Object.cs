// Stands in for the Unity engine's Object: the base of everything the scene holds, with Unity's fake null
// (a destroyed object compares equal to null), Destroy and the look-ups over live objects.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public partial class Object
	{
		// every live object, in creation order (the scene and the loaded assets)
		internal static readonly List<Object> s_Objects = new List<Object>();
		static int s_NextInstanceID;

		string m_Name = "";
		int m_InstanceID;
		internal bool m_Destroyed;

		public Object()
		{
			m_InstanceID = ++s_NextInstanceID;
			s_Objects.Add(this);
		}

		public string name
		{
			get
			{
				Component component = this as Component;
				return component != null && component.m_GameObject != null ? component.m_GameObject.name : m_Name;
			}
			set
			{
				Component component = this as Component;
				if (component != null && component.m_GameObject != null) component.m_GameObject.name = value;
				else m_Name = value;
			}
		}

		public HideFlags hideFlags { get; set; }

		public int GetInstanceID() { return m_InstanceID; }

		public override int GetHashCode() { return m_InstanceID; }

		public override bool Equals(object other)
		{
			if (other != null && !(other is Object)) return false;
			return CompareBaseObjects(this, other as Object);
		}

		public override string ToString() { return name + " (" + GetType().FullName + ")"; }

		public static bool operator ==(Object x, Object y) { return CompareBaseObjects(x, y); }
		public static bool operator !=(Object x, Object y) { return !CompareBaseObjects(x, y); }

		static bool CompareBaseObjects(Object x, Object y)
		{
			bool xNull = ReferenceEquals(x, null) || x.m_Destroyed;
			bool yNull = ReferenceEquals(y, null) || y.m_Destroyed;
			if (xNull || yNull) return xNull && yNull;
			return ReferenceEquals(x, y);
		}

		#region Destroy

		/// <summary>Destroys at once: the stand-in does not wait for the end of the frame.</summary>
		public static void Destroy(Object obj) { DestroyImmediate(obj); }

		public static void DestroyImmediate(Object obj)
		{
			if (obj == null) return;
			GameObject gameObject = obj as GameObject;
			Component component = obj as Component;
			if (gameObject != null)
			{
				gameObject.DestroyGameObject();
			}
			else if (component != null)
			{
				if (component is Transform)
				{
					Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
					return;
				}
				component.DestroyComponent();
			}
			else
			{
				ScriptableObject scriptable = obj as ScriptableObject;
				if (scriptable != null) scriptable.DestroyScriptableObject();
				obj.MarkDestroyed();
			}
		}

		internal void MarkDestroyed()
		{
			if (m_Destroyed) return;
			m_Destroyed = true;
			s_Objects.Remove(this);
		}

		/// <summary>Nothing is unloaded in the stand-in: kept as a flag only.</summary>
		public static void DontDestroyOnLoad(Object target)
		{
			if (target != null) target.m_DontDestroyOnLoad = true;
		}

		internal bool m_DontDestroyOnLoad;

		#endregion

		#region Find

		public static Object FindObjectOfType(Type type)
		{
			foreach (Object obj in s_Objects)
				if (type.IsInstanceOfType(obj) && IsFindable(obj)) return obj;
			return null;
		}

		public static T FindObjectOfType<T>() where T : Object { return (T)FindObjectOfType(typeof(T)); }

		public static T[] FindObjectsOfType<T>() where T : Object
		{
			List<T> found = new List<T>();
			foreach (Object obj in s_Objects)
				if (obj is T && IsFindable(obj)) found.Add((T)obj);
			return found.ToArray();
		}

		// as Unity: objects of inactive GameObjects are not found
		static bool IsFindable(Object obj)
		{
			if (obj.m_Destroyed) return false;
			GameObject gameObject = obj as GameObject;
			Component component = obj as Component;
			if (component != null) gameObject = component.m_GameObject;
			return gameObject == null || gameObject.activeInHierarchy;
		}

		#endregion
	}

	[Flags]
	public enum HideFlags
	{
		HideInHierarchy = 1,
		HideInInspector = 2,
		DontSave = 52
	}
}
