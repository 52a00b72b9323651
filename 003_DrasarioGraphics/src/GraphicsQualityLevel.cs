#pragma warning disable 1591

using UnityEngine;

namespace Drasario.Graphics
{
    /// <summary>
    /// Per-level component holding the selected quality mode and level type, used to pick
    /// post-effect settings for the loaded level.
    /// </summary>
    [System.Serializable]
    [ExecuteInEditMode]
    public class GraphicsQualityLevel : SingletonForLevel<GraphicsQualityLevel>
    {
        #region Private vars
        
        [SerializeField]
        [HideInInspector]
        private InternalGraphicsQualityLevel _internalGraphicsQualityLevel = new InternalGraphicsQualityLevel();

        #endregion

        #region Public Properties

        /// <summary>
        /// Change the selected graphics setting mode. By default, Automatic is selected.
        /// </summary>
        public GraphicsQualityMode SelectedGraphicsQualityMode
        {
            get { return _internalGraphicsQualityLevel.SelectedGraphicsQualityMode; }
            set { _internalGraphicsQualityLevel.SelectedGraphicsQualityMode = value; }
        }

        /// <summary>
        ///  Return the level type of the current quality setting. This parameter is designed to adapt the rendering quality based on
        ///  game levels. Menu may be in great graphics but be easy to render. 3D Levels can content graphics expensive effects while 
        ///  UI levels only needs to have basic texture rendering. 
        ///  
        ///  This parameter is directly used by GraphicsQuality.PostEffectsSettings to return the right graphics settings.
        /// </summary>
        public GraphicsLevelType LevelType
        {
            get { return _internalGraphicsQualityLevel.LevelType; }
            set { _internalGraphicsQualityLevel.LevelType = value; }
        }

        /// <summary>
        /// Get the GraphicsQuality setting profile
        /// </summary>
        [HideInInspector]
        new public static IGraphicsQualityProfile QualityProfile
        {
            get
            {
                // Returns null when no instance exists for the current level, so callers must
                // handle a missing profile.
                return HasInstance ? Instance._internalGraphicsQualityLevel.QualityProfile : null;
            }
        }

        /// <summary>
        /// Get the right graphics settings depending on current quality setting and current level type. This is more a quick access property because this
        /// object could also be accessed by using GraphicsQualityMaanger and levelSingleton profile.
        /// 
        /// In Script:
        /// GraphicsQualityManager.QualityProfile.GetPostEffectsProfile().GetSettings(GraphicsLevelType.MainLevel);
        /// 
        /// Is the same that
        /// 
        /// GraphicsQualityLevel.PostEffectsSettings
        /// </summary>
        public static PostEffectsGraphicsSettings PostEffectsSettings
        {
            get
            {
                // Only checks the manager's profile; Instance is read without a HasInstance check,
                // unlike QualityProfile above.
                return GraphicsQualityManager.HasQualityProfile ? GraphicsQualityManager.QualityProfile.GetPostEffectsProfile().GetSettings((Instance.LevelType)) : null;
            }
        }

        #endregion

        #region Public Methods

        protected override void Initialize()
        {
            base.Initialize();
        }

        public override void Awake()
        {
            base.Awake();
        }

        public void OnEnable()
        {
            // Started on each enable rather than once in Awake, so it runs again whenever the
            // component is re-enabled.
            _internalGraphicsQualityLevel.Start();
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
        }

        /// <summary>
        /// If true, allows post effects rendering, else disable all.
        /// </summary>
        public bool ArePostEffectsAllowed()
        {
            return _internalGraphicsQualityLevel.ArePostEffectsAllowed();
        }
        #endregion
    }
}
