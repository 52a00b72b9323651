// Stands in for the Unity engine's frame step: the physics' part of EngineLoop.Reset.
namespace UnityEngine
{
	public static partial class EngineLoop
	{
		static partial void ResetOthers() { Physics.Reset(); }
	}
}
