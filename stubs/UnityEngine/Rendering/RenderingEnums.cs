// Stands in for the Unity engine's rendering enums: the values the scripts name, with Unity's numbers.
namespace UnityEngine
{
	public enum LightType
	{
		Spot = 0,
		Directional = 1,
		Point = 2
	}

	public enum BlendWeights
	{
		OneBone = 1,
		TwoBones = 2,
		FourBones = 4
	}

	public enum AnisotropicFiltering
	{
		Disable = 0,
		Enable = 1
	}

	public enum ShadowProjection
	{
		StableFit = 1
	}

	public enum RenderTextureFormat
	{
		Depth = 1,
		Default = 7
	}

	public enum FilterMode
	{
		Bilinear = 1
	}

	public enum TextureWrapMode
	{
		Repeat = 0,
		Clamp = 1
	}

	public enum CameraClearFlags
	{
		Skybox = 1,
		Color = 2
	}

	public enum RenderingPath
	{
		UsePlayerSettings = -1,
		Forward = 1
	}
}

namespace UnityEngine.Rendering
{
	public enum GraphicsDeviceType
	{
		Null = 4
	}
}
