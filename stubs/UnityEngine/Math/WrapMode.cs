// Stands in for the Unity engine's WrapMode: how a curve continues past its first and last keys.
namespace UnityEngine
{
	public enum WrapMode
	{
		Loop = 2,
		PingPong = 4,
		ClampForever = 8
	}
}
