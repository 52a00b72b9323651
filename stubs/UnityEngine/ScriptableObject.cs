// Stands in for the Unity engine's ScriptableObject: a data object out of the scene; CreateInstance sends
// Awake then OnEnable, destruction OnDisable then OnDestroy.
using System;

namespace UnityEngine
{
	public partial class ScriptableObject : Object
	{
		public static ScriptableObject CreateInstance(Type type)
		{
			ScriptableObject instance = (ScriptableObject)Activator.CreateInstance(type, true);
			EngineLoop.SendMessage(instance, "Awake", null);
			if (!instance.m_Destroyed) EngineLoop.SendMessage(instance, "OnEnable", null);
			return instance;
		}

		public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }

		bool m_ShutDown;

		internal void DestroyScriptableObject()
		{
			if (m_ShutDown) return;
			m_ShutDown = true;
			EngineLoop.SendMessage(this, "OnDisable", null);
			EngineLoop.SendMessage(this, "OnDestroy", null);
		}
	}
}
