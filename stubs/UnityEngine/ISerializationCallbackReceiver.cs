// Stands in for the Unity engine's ISerializationCallbackReceiver (called by the engine's serializer, which the stand-in has not).
namespace UnityEngine
{
	public interface ISerializationCallbackReceiver
	{
		void OnBeforeSerialize();
		void OnAfterDeserialize();
	}
}
