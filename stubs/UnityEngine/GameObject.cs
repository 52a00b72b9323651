// Stands in for the Unity engine's GameObject: a named holder of components with a Transform, activation,
// and AddComponent running Awake then OnEnable at once, as Unity does.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed partial class GameObject : Object
	{
		internal readonly List<Component> m_Components = new List<Component>();
		readonly Transform m_Transform;
		bool m_ActiveSelf = true;

		public GameObject() : this("New Game Object") { }

		public GameObject(string name)
		{
			this.name = name;
			m_Transform = (Transform)AddComponentInternal(typeof(Transform));
		}

		public GameObject(string name, params Type[] components) : this(name)
		{
			foreach (Type type in components) AddComponent(type);
		}

		public Transform transform { get { return m_Transform; } }

		/// <summary>
		/// Any string is taken as a tag here, while Unity's setter throws for a tag that is not
		/// defined in the project's tag list.
		/// </summary>
		public string tag { get; set; } = "Untagged";

		/// <summary>
		/// Any number is kept here, while Unity accepts only layers 0 to 31 and logs an error for
		/// any other.
		/// </summary>
		public int layer { get; set; }

		public bool CompareTag(string tag) { return this.tag == tag; }

		#region Activation

		public bool activeInHierarchy
		{
			get
			{
				if (!m_ActiveSelf || m_Destroyed) return false;
				Transform parent = m_Transform.m_Parent;
				return parent == null || parent.m_GameObject.activeInHierarchy;
			}
		}

		public void SetActive(bool value)
		{
			if (m_ActiveSelf == value) return;
			m_ActiveSelf = value;
			UpdateActivation();
		}

		// sends Awake/OnEnable/OnDisable where the activation of the hierarchy changed
		internal void UpdateActivation()
		{
			foreach (Component component in m_Components.ToArray())
			{
				Behaviour behaviour = component as Behaviour;
				if (behaviour != null) behaviour.UpdateState();
			}
			foreach (Transform child in m_Transform.m_Children.ToArray())
				child.m_GameObject.UpdateActivation();
		}

		#endregion

		#region Components

		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

		/// <summary>
		/// Any Component type is created here, even a second Transform, while Unity refuses a
		/// second Transform and returns null.
		/// </summary>
		public Component AddComponent(Type componentType)
		{
			foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
				if (require.m_Type0 != null && GetComponent(require.m_Type0) == null) AddComponent(require.m_Type0);

			Component component = AddComponentInternal(componentType);
			Behaviour behaviour = component as Behaviour;
			if (behaviour != null) behaviour.UpdateState();
			return component;
		}

		Component AddComponentInternal(Type componentType)
		{
			Component component = (Component)Activator.CreateInstance(componentType, true);
			component.m_GameObject = this;
			m_Components.Add(component);
			MonoBehaviour script = component as MonoBehaviour;
			if (script != null) EngineLoop.s_Scripts.Add(script);
			return component;
		}

		public Component GetComponent(Type type)
		{
			foreach (Component component in m_Components)
				if (!component.m_Destroyed && type.IsInstanceOfType(component)) return component;
			return null;
		}

		public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

		public Component[] GetComponents(Type type)
		{
			List<Component> found = new List<Component>();
			CollectOwn(type, found);
			return found.ToArray();
		}

		public T[] GetComponents<T>()
		{
			List<Component> found = new List<Component>();
			CollectOwn(typeof(T), found);
			return Cast<T>(found);
		}

		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			List<Component> found = new List<Component>();
			CollectInChildren(typeof(T), includeInactive, found);
			return Cast<T>(found);
		}

		public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

		public T GetComponentInParent<T>()
		{
			List<Component> found = new List<Component>();
			CollectInParent(typeof(T), false, found);
			return found.Count > 0 ? (T)(object)found[0] : default(T);
		}

		public T[] GetComponentsInParent<T>(bool includeInactive)
		{
			List<Component> found = new List<Component>();
			CollectInParent(typeof(T), includeInactive, found);
			return Cast<T>(found);
		}

		void CollectOwn(Type type, List<Component> found)
		{
			foreach (Component component in m_Components)
				if (!component.m_Destroyed && type.IsInstanceOfType(component)) found.Add(component);
		}

		void CollectInChildren(Type type, bool includeInactive, List<Component> found)
		{
			if (!includeInactive && !activeInHierarchy) return;
			CollectOwn(type, found);
			foreach (Transform child in m_Transform.m_Children)
				child.m_GameObject.CollectInChildren(type, includeInactive, found);
		}

		void CollectInParent(Type type, bool includeInactive, List<Component> found)
		{
			for (Transform t = m_Transform; t != null; t = t.m_Parent)
				if (includeInactive || t.m_GameObject.activeInHierarchy) t.m_GameObject.CollectOwn(type, found);
		}

		static T[] Cast<T>(List<Component> components)
		{
			T[] result = new T[components.Count];
			for (int i = 0; i < components.Count; i++) result[i] = (T)(object)components[i];
			return result;
		}

		#endregion

		#region Messages

		/// <summary>The engine's own call (no script calls it): calls the message on the scripts of this GameObject,
		/// only the active and enabled ones (OnPreRender...) or all (collision messages, as Unity does).</summary>
		internal void SendToScripts(string methodName, object value, bool enabledOnly)
		{
			foreach (Component component in m_Components.ToArray())
			{
				MonoBehaviour script = component as MonoBehaviour;
				if (script != null && !script.m_Destroyed && (!enabledOnly || script.isActiveAndEnabled))
					EngineLoop.SendMessage(script, methodName, value);
			}
		}

		#endregion

		internal void DestroyGameObject()
		{
			if (m_Destroyed) return;
			foreach (Component component in m_Components.ToArray())
			{
				Behaviour behaviour = component as Behaviour;
				if (behaviour != null) behaviour.Shutdown();
			}
			foreach (Transform child in m_Transform.m_Children.ToArray())
				child.m_GameObject.DestroyGameObject();
			if (m_Transform.m_Parent != null) m_Transform.m_Parent.m_Children.Remove(m_Transform);
			m_Transform.m_Parent = null;
			foreach (Component component in m_Components)
				component.MarkDestroyed();
			MarkDestroyed();
		}
	}
}
