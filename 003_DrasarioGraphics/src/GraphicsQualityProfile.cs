/*
 * Describes one graphics quality profile as a ScriptableObject asset and pushes it into the
 * engine. Apply writes the profile's fields and some fixed values into Unity's QualitySettings,
 * sets global shader keywords and forwards vsync to GraphicsQualityManager. Post effects are held
 * per platform in two PostEffectsGraphicsProfile assets, each keeping one
 * PostEffectsGraphicsSettings per level type; HasPostEffect picks the platform asset, then the
 * level entry.
 */
namespace Drasario.Graphics
{
	using System;
	using UnityEngine;
	using Drasario.Common;

	[Serializable]
	public class IGraphicsQualityProfile : ScriptableObject
	{
		#region Enums

		public enum ShaderQualityMode
		{
			Low = 0,
			Medium = 1,
			High = 2,
		}

		/// <summary>
		/// Each value is cast straight to QualitySettings.masterTextureLimit, so every step halves
		/// the texture size: 0 is full size, 3 is one eighth.
		/// </summary>
		public enum TextureResolution
		{
			FullResolution = 0,
			HalfResolution = 1,
			QuarterResolution = 2,
			EighthResolution = 3,
		}

		/// <summary>
		/// Each value is cast straight to QualitySettings.antiAliasing, so the number is the sample
		/// count; Disable passes 1.
		/// </summary>
		public enum AntialisingMode
		{
			Disable = 1,
			TwoSamples = 2,
			FourSamples = 4,
			EightSamples = 8,
		}

		/// <summary>
		/// The value is handed to GraphicsQualityManager.SetVSyncMode; the numbers count vertical
		/// blanks to wait between frames.
		/// </summary>
		public enum VSyncMode
		{
			NoSync = 0,
			EveryVBlank = 1,
			EverySecondVBlank = 2,
		}

		/// <summary>
		/// Read by PostEffectsGraphicsSettings.LensFlareFade; Apply itself does not consult it.
		/// </summary>
		public enum FlareFadeMode
		{
			Hard = 0,
			Smooth = 1,
		}

		#endregion

		#region Members
		
		[HideInInspector]
		[SerializeField]
		private ShaderQualityMode _shaderQuality;

		[HideInInspector]
		[SerializeField]
		private bool _specular;

		/// <summary>
		/// The platform check in GetPostEffectsProfile decides which of the two post effect assets
		/// is used at runtime.
		/// </summary>
		[SerializeField]
		[HideInInspector]
		private PostEffectsGraphicsProfile _androidPostProcessEffects;
		
		[HideInInspector]
		[SerializeField]
		private PostEffectsGraphicsProfile _iphonePostProcessEffects;
		
		[HideInInspector]
		[SerializeField]
		private bool _forceStaticEnvironmentMap;

		[HideInInspector]
		[SerializeField]
		private AnisotropicFiltering _anisotropicFiltering;

		[HideInInspector]
		[SerializeField]
		private AntialisingMode _antialiasing = AntialisingMode.Disable;

		[HideInInspector]
		[SerializeField]
		private BlendWeights _blendWeights = BlendWeights.OneBone;

		[HideInInspector]
		[SerializeField]
		private float _lodBias = 1.0f;

		[SerializeField]
		[HideInInspector]
		private TextureResolution _textureQuality;

		[SerializeField]
		[HideInInspector]
		private bool _softParticle;

		[HideInInspector]
		[SerializeField]
		private VSyncMode _vSyncCount = VSyncMode.EveryVBlank;

		#endregion

		#region Accessors

		public ShaderQualityMode ShaderQuality
		{
			get
			{
				return _shaderQuality;
			}
			set
			{
				_shaderQuality = value;
			}
		}

		public bool Specular
		{
			get
			{
				return _specular;
			}
			set
			{
				_specular = value;
			}
		}

		public PostEffectsGraphicsProfile AndroidPostProcessEffects
		{
			get
			{
				return _androidPostProcessEffects;
			}
			set
			{
				_androidPostProcessEffects = value;
			}
		}

		public PostEffectsGraphicsProfile IphonePostProcessEffects
		{
			get
			{
				return _iphonePostProcessEffects;
			}
			set
			{
				_iphonePostProcessEffects = value;
			}
		}

		public bool ForceStaticEnvironmentMap
		{
			get
			{
				return _forceStaticEnvironmentMap;
			}
			set
			{
				_forceStaticEnvironmentMap = value;
			}
		}

		public AnisotropicFiltering AnisotropicFiltering
		{
			get
			{
				return _anisotropicFiltering;
			}
			set
			{
				_anisotropicFiltering = value;
			}
		}

		public AntialisingMode Antialiasing
		{
			get
			{
				return _antialiasing;
			}
			set
			{
				_antialiasing = value;
			}
		}

		public BlendWeights BlendWeights
		{
			get
			{
				return _blendWeights;
			}
			set
			{
				_blendWeights = value;
			}
		}

		public float LodBias
		{
			get
			{
				return _lodBias;
			}
			set
			{
				_lodBias = value;
			}
		}

		public TextureResolution TextureQuality
		{
			get
			{
				return _textureQuality;
			}
			set
			{
				_textureQuality = value;
			}
		}
		public bool SoftParticle
		{
			get
			{
				return _softParticle;
			}
			set
			{
				_softParticle = value;
			}
		}

		public VSyncMode VSyncCount
		{
			get
			{
				return _vSyncCount;
			}
			set
			{
				_vSyncCount = value;
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// Overwrites global engine state, so the last profile applied wins; virtual so a subclass
		/// can add steps.
		/// </summary>
		public virtual void Apply()
		{
			// Shader keywords are set first, then the QualitySettings values, then vsync and the
			// remaining keywords.
			ApplyShaderQuality(_shaderQuality);

			QualitySettings.antiAliasing = (int)_antialiasing;
			QualitySettings.anisotropicFiltering = _anisotropicFiltering;
			QualitySettings.blendWeights = _blendWeights;
			QualitySettings.lodBias = _lodBias;
			QualitySettings.masterTextureLimit = (int)_textureQuality;
			// These six values are fixed, not profile fields: every profile gets the same queued
			// frames, particle raycast budget, no pixel lights, no shadow cascades, a 15 unit
			// shadow distance and StableFit projection.
			QualitySettings.maxQueuedFrames = 5;
			QualitySettings.particleRaycastBudget = 4;
			QualitySettings.pixelLightCount = 0;
			QualitySettings.shadowCascades = 0;
			QualitySettings.shadowDistance = 15f;
			QualitySettings.shadowProjection = ShadowProjection.StableFit;

			GraphicsQualityManager.SetVSyncMode(_vSyncCount);

			// The smooth lens flare fade keyword is switched off on every Apply, whatever the
			// profile holds.
			GraphicsQualityManager.EnableKeyword(false, "LENSFLARE_SMOOTH_FADE");

			// ALPHA_TEXTURE is on for Android and the Windows editor and off on every other
			// platform.
			if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.WindowsEditor)
			{
				GraphicsQualityManager.EnableKeyword(true, "ALPHA_TEXTURE");
			}
			else
			{
				GraphicsQualityManager.EnableKeyword(false, "ALPHA_TEXTURE");
			}
		}

		/// <summary>
		/// Needs an assigned post effects asset for the current platform and an entry for the level
		/// in it.
		/// </summary>
		public bool HasPostEffect(GraphicsLevelType levelType)
		{
			return GetPostEffectsProfile().ArePostEffectsEnabled(levelType);
		}

		/// <summary>
		/// iPhone and tvOS use the iPhone asset; every other platform, the editor included, uses
		/// the Android one.
		/// </summary>
		public PostEffectsGraphicsProfile GetPostEffectsProfile()
		{
			if (Application.platform == RuntimePlatform.IPhonePlayer ||
				Application.platform == RuntimePlatform.tvOS)
			{
				return _iphonePostProcessEffects;
			}
			else
			{
				return _androidPostProcessEffects;
			}
		}

		/// <summary>
		/// Enables exactly one of the three global quality keywords and disables the other two, so
		/// one shader variant is active; an out-of-range value leaves all three as they were.
		/// </summary>
		public static void ApplyShaderQuality(ShaderQualityMode quality)
		{
			switch (quality)
			{
				case ShaderQualityMode.Low:
					Shader.EnableKeyword("QUALITY_LOW");
					Shader.DisableKeyword("QUALITY_MEDIUM");
					Shader.DisableKeyword("QUALITY_HIGH");
					break;
				case ShaderQualityMode.Medium:
					Shader.EnableKeyword("QUALITY_MEDIUM");
					Shader.DisableKeyword("QUALITY_HIGH");
					Shader.DisableKeyword("QUALITY_LOW");
					break;
				case ShaderQualityMode.High:
					Shader.EnableKeyword("QUALITY_HIGH");
					Shader.DisableKeyword("QUALITY_MEDIUM");
					Shader.DisableKeyword("QUALITY_LOW");
					break;
				default:
					break;
			}
		}

		#endregion
	}

	/// <summary>
	/// Per-level post effect options, stored as the values of a PostEffectsGraphicsProfile
	/// dictionary.
	/// </summary>
	[Serializable]
	public class PostEffectsGraphicsSettings
	{
		#region Members

		/// <summary>
		/// Defaults to on, so a freshly seeded level allows post effects until changed.
		/// </summary>
		[SerializeField]
		[HideInInspector]
		private bool _enablePostEffects = true;

		/// <summary>
		/// Defaults to five flares.
		/// </summary>
		[HideInInspector]
		[SerializeField]
		private int _lensFlareMaxCount = 5;

		[HideInInspector]
		[SerializeField]
		private IGraphicsQualityProfile.FlareFadeMode _lensFlareFade;

		[HideInInspector]
		[SerializeField]
		private bool _allowLightShaft;

		#endregion

		#region Accessors

		public bool EnablePostEffects
		{
			get
			{
				return _enablePostEffects;
			}
			set
			{
				_enablePostEffects = value;
			}
		}

		public int LensFlareMaxCount
		{
			get
			{
				return _lensFlareMaxCount;
			}
			set
			{
				_lensFlareMaxCount = value;
			}
		}

		public IGraphicsQualityProfile.FlareFadeMode LensFlareFade
		{
			get
			{
				return _lensFlareFade;
			}
			set
			{
				_lensFlareFade = value;
			}
		}
		
		public bool AllowLightShaft
		{
			get
			{
				return _allowLightShaft;
			}
			set
			{
				_allowLightShaft = value;
			}
		}

		#endregion
	}

	/// <summary>
	/// Asset holding one PostEffectsGraphicsSettings per level type; the constructor seeds Dealer,
	/// Map, PerformanceShop and Track.
	/// </summary>
	[Serializable]
	public class PostEffectsGraphicsProfile : ScriptableObject
	{
		#region Structure

		[Serializable]
		public class LevelPostEffectSettingsCollection : SerializableDictionary<GraphicsLevelType, PostEffectsGraphicsSettings>
		{

		}

		#endregion

		#region Members

		[SerializeField]
		[HideInInspector]
		private LevelPostEffectSettingsCollection _postEffectsSettings;

		#endregion

		#region Accessors

		public LevelPostEffectSettingsCollection PostEffectsSettings
		{
			get
			{
				return _postEffectsSettings;
			}
			set
			{
				_postEffectsSettings = value;
			}
		}

		#endregion

		#region Methods

		public PostEffectsGraphicsProfile()
		{
			LevelPostEffectSettingsCollection postEffectsSettings = new LevelPostEffectSettingsCollection();
			postEffectsSettings.Add(GraphicsLevelType.Dealer, new PostEffectsGraphicsSettings());
			postEffectsSettings.Add(GraphicsLevelType.Map, new PostEffectsGraphicsSettings());
			postEffectsSettings.Add(GraphicsLevelType.PerformanceShop, new PostEffectsGraphicsSettings());
			postEffectsSettings.Add(GraphicsLevelType.Track, new PostEffectsGraphicsSettings());
			_postEffectsSettings = postEffectsSettings;
		}

		/// <summary>
		/// Uses the dictionary indexer directly, so the level must have an entry; the four seeded
		/// level types do.
		/// </summary>
		public PostEffectsGraphicsSettings GetSettings(GraphicsLevelType level)
		{
			return _postEffectsSettings[level];
		}

		/// <summary>
		/// Same lookup as GetSettings, reduced to the EnablePostEffects flag.
		/// </summary>
		public bool ArePostEffectsEnabled(GraphicsLevelType level)
		{
			return _postEffectsSettings[level].EnablePostEffects;
		}

		#endregion
	}
}
