// Stands in for the Unity engine's Component: a part of a GameObject, forwarding the look-ups to it.
using System;

namespace UnityEngine
{
	public partial class Component : Object
	{
		internal GameObject m_GameObject;

		public GameObject gameObject { get { return m_GameObject; } }

		public Transform transform { get { return m_GameObject != null ? m_GameObject.transform : null; } }

		public bool CompareTag(string tag) { return m_GameObject.CompareTag(tag); }

		public Component GetComponent(Type type) { return m_GameObject.GetComponent(type); }
		public T GetComponent<T>() { return m_GameObject.GetComponent<T>(); }
		public Component[] GetComponents(Type type) { return m_GameObject.GetComponents(type); }
		public T[] GetComponentsInChildren<T>() { return m_GameObject.GetComponentsInChildren<T>(); }
		public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_GameObject.GetComponentsInChildren<T>(includeInactive); }
		public T GetComponentInParent<T>() { return m_GameObject.GetComponentInParent<T>(); }
		public T[] GetComponentsInParent<T>(bool includeInactive) { return m_GameObject.GetComponentsInParent<T>(includeInactive); }

		// Destroy of a single component (not the Transform)
		internal void DestroyComponent()
		{
			if (m_Destroyed) return;
			Behaviour behaviour = this as Behaviour;
			if (behaviour != null) behaviour.Shutdown();
			if (m_GameObject != null) m_GameObject.m_Components.Remove(this);
			MarkDestroyed();
		}
	}
}
