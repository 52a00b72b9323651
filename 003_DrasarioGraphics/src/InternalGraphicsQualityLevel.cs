/*
 * Keeps the quality mode and level type of one level and reapplies graphics through the
 * GraphicsQualityManager singleton when started or when the mode is set. ArePostEffectsAllowed
 * asks the manager's current quality profile whether this level type has post effects.
 */
namespace Drasario.Graphics
{
	using System;
	using UnityEngine;
	using Drasario.Common;

	[Serializable]
	public class InternalGraphicsQualityLevel
	{
		#region Members

		[SerializeField]
		[HideInInspector]
		private GraphicsQualityMode _selectedGraphicsQualityMode;

		[SerializeField]
		[HideInInspector]
		private GraphicsLevelType _levelType;

		#endregion

		#region Accessor

		[HideInInspector]
		public GraphicsQualityMode SelectedGraphicsQualityMode
		{
			get
			{
				return _selectedGraphicsQualityMode;
			}
			// Storing the mode immediately reapplies settings through ApplyGraphicsSettings.
			set
			{
				_selectedGraphicsQualityMode = value;
				ApplyGraphicsSettings();
			}
		}

		[HideInInspector]
		public GraphicsLevelType LevelType
		{
			get
			{
				return _levelType;
			}
			set
			{
				_levelType = value;
			}
		}

		[HideInInspector]
		public IGraphicsQualityProfile QualityProfile
		{
			get
			{
				return GraphicsQualityManager.QualityProfile;
			}
		}

		#endregion

		#region Methods

		public void Start()
		{
			ApplyGraphicsSettings();
		}

		public void ApplyGraphicsSettings()
		{
			// Does nothing in edit mode or before the manager exists; mode first, then this
			// level's resolution.
			if (Application.isPlaying && GraphicsQualityManager.HasInstance)
			{
				var instance = GraphicsQualityManager.Instance;
				instance.ApplyGraphicsQualityMode(instance.CurrentGraphicsQualityMode);
				instance.ApplyLevelResolution(_levelType);
			}
		}

		/// <summary>
		/// With no quality profile loaded, post effects count as allowed.
		/// </summary>
		public bool ArePostEffectsAllowed()
		{
			return !GraphicsQualityManager.HasQualityProfile || 
				GraphicsQualityManager.QualityProfile.HasPostEffect(_levelType);
		}

		#endregion
	}
}
