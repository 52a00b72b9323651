// Stands in for the Unity engine's attributes on scripts and fields (read by the editor; markers here,
// but for RequireComponent, which AddComponent follows).
using System;

namespace UnityEngine
{
	public sealed class HideInInspector : Attribute { }

	public sealed class SerializeField : Attribute { }

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ExecuteInEditMode : Attribute { }

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class RequireComponent : Attribute
	{
		internal Type m_Type0;

		public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
	}
}
