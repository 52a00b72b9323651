// Stands in for the Unity engine's Behaviour: a component that can be enabled (true by default);
// toggling it sends OnEnable/OnDisable to scripts.
namespace UnityEngine
{
	public partial class Behaviour : Component
	{
		bool m_Enabled = true;
		internal bool m_Awoken;          // Awake was sent
		internal bool m_ActiveAndEnabled; // OnEnable was sent, OnDisable not yet
		internal bool m_Started;         // Start was sent

		public bool enabled
		{
			get { return m_Enabled; }
			set
			{
				if (m_Enabled == value) return;
				m_Enabled = value;
				UpdateState();
			}
		}

		public bool isActiveAndEnabled { get { return m_Enabled && !m_Destroyed && m_GameObject != null && m_GameObject.activeInHierarchy; } }

		// Awake once the GameObject is active, then OnEnable/OnDisable as the state changes
		internal void UpdateState()
		{
			if (m_Destroyed || m_GameObject == null) return;
			bool active = m_GameObject.activeInHierarchy;
			if (active && !m_Awoken)
			{
				m_Awoken = true;
				EngineLoop.SendMessage(this, "Awake", null);
				if (m_Destroyed) return;
			}
			bool now = active && m_Enabled;
			if (now == m_ActiveAndEnabled) return;
			m_ActiveAndEnabled = now;
			EngineLoop.SendMessage(this, now ? "OnEnable" : "OnDisable", null);
		}

		// before destruction: OnDisable if enabled, OnDestroy if it was ever awake
		internal void Shutdown()
		{
			if (m_Destroyed) return;
			if (m_ActiveAndEnabled)
			{
				m_ActiveAndEnabled = false;
				EngineLoop.SendMessage(this, "OnDisable", null);
			}
			if (m_Awoken)
			{
				m_Awoken = false;
				EngineLoop.SendMessage(this, "OnDestroy", null);
			}
		}
	}
}
