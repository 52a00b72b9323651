/*
 * Picks a graphics quality mode for the running device, applies the matching quality profile, and
 * manages screen resolution and shader keywords for it. In play mode, Initialize records the
 * native resolution and starts an async operation. That operation either uses the serialized mode
 * or derives one from the platform: a fixed default, an iOS device-model mapping, or Android
 * memory and GPU mappings. When those give no answer, it uses a player-prefs cache or a benchmark.
 * Each branch hands its mode to OnGraphicsBenchDone, directly or as the benchmark callback, which
 * stores and saves it and frees the benchmark objects. A per-level mode and profile set by
 * ApplyGraphicsQualityMode take precedence over the device ones in the static QualityMode and
 * QualityProfile accessors, and resolution changes reach subscribers through a static event raised
 * two frames after Screen.SetResolution.
 */
using UnityEngine;
using System;
using System.Collections;

using Drasario.Common;
using Logger = Drasario.Common.Logger;

namespace Drasario.Graphics
{
    /// <summary>
    /// Because of ExecuteInEditMode, the component also runs in the editor, where Initialize only
    /// reports missing references instead of detecting a mode.
    /// </summary>
    [ExecuteInEditMode]
    public class GraphicsQualityManager : Singleton<GraphicsQualityManager>
    {
        #region Fields & properties

        /// <summary>
        /// Player-prefs key holding the last detected mode as its enum name; SaveModeToFile writes
        /// it and TryReadModeFromFile reads it back.
        /// </summary>
        [HideInInspector]
        public static readonly string GraphicsModeKey = "GraphicsMode";
        /// <summary>
        /// Player-prefs key for the bench scene's Version; a cached mode is only reused when this
        /// stored number equals the current bench scene's Version.
        /// </summary>
        [HideInInspector]
        public static readonly string GraphicsBenchSceneVersionKey = "GraphicsBenchSceneVersion";

        /// <summary>
        /// Backing delegate for ResolutionChangeHandle, shared across instances because it is
        /// static; RaiseResolutionEvent invokes it.
        /// </summary>
        [HideInInspector]
        private static Action<Resolution> _resolutionChangeEvent = null;
        /// <summary>
        /// Cached native screen size; a zero width or height means it has not been captured yet,
        /// which GetNativeResolution uses as its trigger.
        /// </summary>
        [HideInInspector]
        private static UnityEngine.Resolution _nativeResolution;
        /// <summary>
        /// Mode chosen on tvOS, in the macOS editor, on platforms with no dedicated branch, and
        /// when not playing.
        /// </summary>
        [HideInInspector]
        private static GraphicsQualityMode _defaultQualityMode = GraphicsQualityMode.VeryHigh;

        /// <summary>
        /// Configured mode: AutomaticOrDefault makes ComputeGraphicsModeOperation detect from
        /// hardware, any other value is taken as the device mode directly.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private GraphicsQualityMode _graphicsQualityMode;

        [SerializeField]
        [HideInInspector]
        private IOSGraphicsQualityMapping _iOSQualityMapping;
        [SerializeField]
        [HideInInspector]
        private AndroidGraphicsQualityMapping _androidQualityMapping;
        [HideInInspector]
        [SerializeField]
        private GraphicsQualityMapping _qualityMapping;

        /// <summary>
        /// One profile per quality tier; ApplyGraphicsQualityMode and GetGraphicsQualityProfile
        /// select among these four.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private IGraphicsQualityProfile _lowGraphicsSettings;
        [HideInInspector]
        [SerializeField]
        private IGraphicsQualityProfile _mediumGraphicsSettings;
        [SerializeField]
        [HideInInspector]
        private IGraphicsQualityProfile _highGraphicsSettings;
        [HideInInspector]
        [SerializeField]
        private IGraphicsQualityProfile _veryHighGraphicsSettings;

        [HideInInspector]
        [SerializeField]
        private GraphicsQualityBenchScene _graphicsBenchScene;
        /// <summary>
        /// Adds hardware and cache logging, and keeps the bench scene and bench alive after
        /// detection instead of freeing them.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private bool _debugMode;
        /// <summary>
        /// Skips the memory and GPU mappings and the player-prefs cache so the benchmark runs. It
        /// also routes every platform other than tvOS, the macOS editor and iPhone into the
        /// benchmark branch.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private bool _forceBench;

        /// <summary>
        /// Created lazily by StartBenchMark or the Android branch, and dropped by
        /// OnGraphicsBenchDone unless debug or forced bench is on.
        /// </summary>
        [HideInInspector]
        private GraphicsQualityBench _graphicsBench;

        /// <summary>
        /// True when either the level profile or the device profile is set.
        /// </summary>
        [HideInInspector]
        public static bool HasQualityProfile { get { return HasInstance && (Instance.CurrentLevelGraphicsQualityProfile != null || Instance.CurrentGraphicsQualityProfile != null); } }

        /// <summary>
        /// Upper bound applied by ApplyLevelResolution through ClampResolution; the fractional part
        /// of each axis is dropped by the int cast.
        /// </summary>
        [HideInInspector]
        [SerializeField]
        private Vector2 _maxResolution = new Vector2(1920, 1080);

        /// <summary>
        /// Device-wide mode; it stays AutomaticOrDefault while detection runs, and
        /// ComputeGraphicsModeOperation polls it until it changes.
        /// </summary>
        [HideInInspector]
        private GraphicsQualityMode _currentGraphicsQualityMode;
        [HideInInspector]
        private IGraphicsQualityProfile _currentGraphicsQualityProfile;

        /// <summary>
        /// Per-level mode written by ApplyGraphicsQualityMode; it overrides the device mode in
        /// QualityMode and drives GetTargetResolution.
        /// </summary>
        [HideInInspector]
        private GraphicsQualityMode _currentLevelGraphicsQualityMode;
        [HideInInspector]
        private IGraphicsQualityProfile _currentLevelGraphicsQualityProfile;

        /// <summary>
        /// Returns the level profile when one is set, otherwise the device profile, and null when
        /// there is no instance or neither is set.
        /// </summary>
        [HideInInspector]
        public static IGraphicsQualityProfile QualityProfile
        {
            get
            {
                if (HasQualityProfile)
                {
                    if (Instance.CurrentLevelGraphicsQualityProfile != null)
                    {
                        return Instance.CurrentLevelGraphicsQualityProfile;
                    }
                    else
                    {
                        return Instance.CurrentGraphicsQualityProfile;
                    }
                }
                return null;
            }
        }

        [HideInInspector]
        public static bool HasQualityMode
        {
            get
            {
                // A mode counts as set when either the level or the device mode differs from
                // AutomaticOrDefault.
                return HasInstance && (Instance.CurrentLevelGraphicsQualityMode != GraphicsQualityMode.AutomaticOrDefault || Instance.CurrentGraphicsQualityMode != GraphicsQualityMode.AutomaticOrDefault);
            }
        }

        /// <summary>
        /// Gated on HasQualityProfile, not HasQualityMode, so a mode set without any profile still
        /// yields AutomaticOrDefault. The level mode wins over the device mode when both are set.
        /// </summary>
        [HideInInspector]
        public static GraphicsQualityMode QualityMode
        {
            get
            {
                if (HasQualityProfile)
                {
                    if (Instance.CurrentLevelGraphicsQualityMode != GraphicsQualityMode.AutomaticOrDefault)
                    {
                        return Instance.CurrentLevelGraphicsQualityMode;
                    }
                    else
                    {
                        return Instance.CurrentGraphicsQualityMode;
                    }
                }
                return GraphicsQualityMode.AutomaticOrDefault;
            }
        }

        /// <summary>
        /// True once detection has stored a device mode, whether synchronously or through the
        /// benchmark callback.
        /// </summary>
        [HideInInspector]
        public static bool IsReady { get { return HasInstance && Instance.CurrentGraphicsQualityMode != GraphicsQualityMode.AutomaticOrDefault; } }

        [HideInInspector]
        public static bool IsObsolete { get { return HasInstance && Instance.CurrentGraphicsQualityMode == GraphicsQualityMode.Obsolete; } }
        public IOSGraphicsQualityMapping IOSQualityMapping { get { return _iOSQualityMapping; } set { _iOSQualityMapping = value; } }
        public AndroidGraphicsQualityMapping AndroidQualityMapping { get { return _androidQualityMapping; } set { _androidQualityMapping = value; } }
        public GraphicsQualityMapping QualityMapping { get { return _qualityMapping; } set { _qualityMapping = value; } }

        public IGraphicsQualityProfile LowGraphicsSettings { get { return _lowGraphicsSettings; } set { _lowGraphicsSettings = value; } }
        public IGraphicsQualityProfile MediumGraphicsSettings { get { return _mediumGraphicsSettings; } set { _mediumGraphicsSettings = value; } }
        public IGraphicsQualityProfile HighGraphicsSettings { get { return _highGraphicsSettings; } set { _highGraphicsSettings = value; } }
        public IGraphicsQualityProfile VeryHighGraphicsSettings { get { return _veryHighGraphicsSettings; } set { _veryHighGraphicsSettings = value; } }

        public GraphicsQualityBenchScene GraphicsBenchScene { get { return _graphicsBenchScene; } set { _graphicsBenchScene = value; } }
        /// <summary>
        /// Assigning a different value immediately applies it as the level profile through
        /// ApplyGraphicsQualityMode. Assigning the current value stores it without reapplying.
        /// </summary>
        public GraphicsQualityMode GraphicsQualityMode
        {
            get
            {
                return _graphicsQualityMode;
            }
            set
            {

                if (_graphicsQualityMode != value)
                {
                    _graphicsQualityMode = value;
                    ApplyGraphicsQualityMode(_graphicsQualityMode);
                }
                else
                {
                    _graphicsQualityMode = value;

                }
            }
        }

        /// <summary>
        /// Pushes the flag to an existing benchmark as well, so toggling it after the bench exists
        /// still takes effect there.
        /// </summary>
        public bool DebugMode
        {
            get { return _debugMode; }
            set
            {
                _debugMode = value;
                if (_graphicsBench != null)
                {
                    _graphicsBench.DebugMode = _debugMode;
                }
            }
        }

        public bool ForceBench { get { return _forceBench; } set { _forceBench = value; } }

        public Vector2 MaxResolution
        {
            get
            {
                return _maxResolution;
            }
            set
            {
                _maxResolution = value;
            }
        }

        [HideInInspector]
        public GraphicsQualityMode CurrentGraphicsQualityMode { get { return _currentGraphicsQualityMode; } }
        [HideInInspector]
        public IGraphicsQualityProfile CurrentGraphicsQualityProfile { get { return _currentGraphicsQualityProfile; } }

        [HideInInspector]
        public GraphicsQualityMode CurrentLevelGraphicsQualityMode { get { return _currentLevelGraphicsQualityMode; } set { _currentLevelGraphicsQualityMode = value; } }
        [HideInInspector]
        public IGraphicsQualityProfile CurrentLevelGraphicsQualityProfile { get { return _currentLevelGraphicsQualityProfile; } set { _currentLevelGraphicsQualityProfile = value; } }

        [HideInInspector]
        public GraphicsQualityBench _GraphicsBench { get { return _graphicsBench; } }


        /// <summary>
        /// Removing before adding means a handler subscribed twice is held once. A late subscriber
        /// is called at once with Screen.currentResolution when the screen width already differs
        /// from the native width, so it learns of an earlier resolution change.
        /// </summary>
        [HideInInspector]
        public static event Action<Resolution> ResolutionChangeHandle
        {
            add
            {
                _resolutionChangeEvent -= value;
                _resolutionChangeEvent += value;

                Resolution nativeResolution = GetNativeResolution();
                if (value != null && Screen.width != nativeResolution.width)
                {
                    value(Screen.currentResolution);
                }
            }
            remove
            {
                _resolutionChangeEvent -= value;
            }
        }

        #endregion

        #region Static methods

        public static void EnableKeyword(Material material, string keyword)
        {
            material.EnableKeyword(keyword);
        }

        public static void DisableKeyword(Material material, string keyword)
        {
            material.DisableKeyword(keyword);
        }

        public static void EnableKeyword(string keyword)
        {
            Shader.EnableKeyword(keyword);
        }

        public static void DisableKeyword(string keyword)
        {
            Shader.DisableKeyword(keyword);
        }

        /// <summary>
        /// Drives a paired keyword: for "FOG" with enable true, FOG_ON is enabled and FOG_OFF
        /// disabled, so exactly one of the pair is active globally.
        /// </summary>
        public static void EnableKeyword(bool enable, string keyword)
        {
            if (enable)
            {
                Shader.EnableKeyword(keyword + "_ON");
                Shader.DisableKeyword(keyword + "_OFF");
            }
            else
            {
                Shader.EnableKeyword(keyword + "_OFF");
                Shader.DisableKeyword(keyword + "_ON");
            }
        }

        /// <summary>
        /// Same ON/OFF pairing as the global overload, applied to one material's keywords.
        /// </summary>
        public static void EnableKeyword(Material material, bool enable, string keyword)
        {
            if (enable)
            {
                material.EnableKeyword(keyword + "_ON");
                material.DisableKeyword(keyword + "_OFF");
            }
            else
            {
                material.EnableKeyword(keyword + "_OFF");
                material.DisableKeyword(keyword + "_ON");
            }
        }

        /// <summary>
        /// Captures the screen size on the first call and returns that same value afterwards, even
        /// after Screen.SetResolution shrinks the screen. Initialize overwrites the cache in play
        /// mode.
        /// </summary>
        public static Resolution GetNativeResolution()
        {
            // Init native resolution once. 
            if (_nativeResolution.width == 0 || _nativeResolution.height == 0)
            {
                _nativeResolution.width = Screen.width;
                _nativeResolution.height = Screen.height;
                _nativeResolution.refreshRate = Screen.currentResolution.refreshRate;
            }
            return _nativeResolution;
        }

        /// <summary>
        /// Builds a fresh value from the current Screen size on every call, unlike the cached
        /// native resolution.
        /// </summary>
        public static Resolution GetCurrentResolution()
        {
            Resolution currentResolution = new Resolution();
            currentResolution.width = Screen.width;
            currentResolution.height = Screen.height;
            currentResolution.refreshRate = Screen.currentResolution.refreshRate;
            return currentResolution;
        }

        public static float GetNativeDpi()
        {
            return Screen.dpi;
        }

        /// <summary>
        /// Divides the diagonal in pixels by the physical diagonal in inches. Example: 1920x1080
        /// gives about 2202.9 pixels, and on a 5-inch diagonal that is about 440.6. When Screen.dpi
        /// is 0 the size is -1, so the result is negative.
        /// </summary>
        public static float GetCurrentDpi()
        {
            Resolution resolution = GetCurrentResolution();
            float diagRes = Mathf.Sqrt(resolution.height * resolution.height + resolution.width * resolution.width);
            float diag = ComputeScreenPhysicalSize();
            float dpi = diagRes / diag;
            return dpi;
        }

        /// <summary>
        /// Converts the native size to inches using the platform DPI and returns the diagonal; -1
        /// signals that the DPI is unknown.
        /// </summary>
        public static float ComputeScreenPhysicalSize()
        {
            if (Screen.dpi == 0)
            {
                return -1;
            }

            Resolution resolution = GetNativeResolution();

            float x = resolution.width / Screen.dpi;
            float y = resolution.height / Screen.dpi;
            return Mathf.Sqrt(x * x + y * y);
        }

        /// <summary>
        /// Only ever lowers resolution, because the requested DPI is capped at the current one. It
        /// scales the native size by requested DPI over native DPI: native 2560x1440 at 400 DPI
        /// with 300 requested gives ratio 0.75 and 1920x1080.
        /// </summary>
        private static void ApplyDpi(int dpi)
        {
            int currentDpi = (int)GetCurrentDpi();
            dpi = Mathf.Min(dpi, currentDpi);
            if (dpi != currentDpi)
            {
                float ratio = dpi / GetNativeDpi();
                Resolution nativeResolution = GetNativeResolution();
                ApplyResolution((int)(nativeResolution.width * ratio), (int)(nativeResolution.height * ratio));
            }
        }

        /// <summary>
        /// Does nothing when the size already matches or either side is zero or negative. Otherwise
        /// it switches to that size in fullscreen and schedules the change event.
        /// </summary>
        private static void ApplyResolution(int width, int height)
        {
            if (width != Screen.width || height != Screen.height)
            {
                if (width > 0 && height > 0)
                {
                    Screen.SetResolution(width, height, true);

                    Resolution resolution = new Resolution();
                    resolution.width = width;
                    resolution.height = height;
                    resolution.refreshRate = Screen.currentResolution.refreshRate;
                    // Subscribers are notified two frames later through an async operation, not
                    // inside this call.
                    new IAsyncOperation(RaiseResolutionEvent(2, resolution), "Resolution Event").Execute();
                }
            }
        }

        /// <summary>
        /// The subscriber check happens before the delay, so a handler added during the wait is
        /// only reached if another handler was already present. Each yield of null is one step of
        /// the delay.
        /// </summary>
        private static IEnumerator RaiseResolutionEvent(int frameDelay, Resolution resolution)
        {
            if (_resolutionChangeEvent != null)
            {
                while (frameDelay > 0)
                {
                    --frameDelay;
                    yield return null;
                }
                _resolutionChangeEvent(resolution);
            }
            yield break;
        }

        /// <summary>
        /// Scales both axes by the same factor, the smaller of the two limits, so aspect ratio is
        /// kept. Example: 2400x1200 against 1920x1080 gives ratios 0.8 and 0.9, so 0.8 and
        /// 1920x960. Sizes already within bounds come back unchanged, and a clamped result carries
        /// no refresh rate.
        /// </summary>
        public static Resolution ClampResolution(Resolution originalResolution, int width, int height)
        {
            if (originalResolution.width > width || originalResolution.height > height)
            {
                float ratio = Mathf.Min(width / (float)originalResolution.width, height / (float)originalResolution.height);
                Resolution clampedResolution = new Resolution();
                clampedResolution.width = (int)(originalResolution.width * ratio);
                clampedResolution.height = (int)(originalResolution.height * ratio);
                Logger.LogError("GraphicsQualityManager", "Clamp resolution " + originalResolution.width + "x" + originalResolution.height + " to " + clampedResolution.width + "x" + clampedResolution.height);
                return clampedResolution;
            }
            return originalResolution;
        }

        /// <summary>
        /// vSyncCount takes the enum's integer value, and the frame-rate target follows: -1 for no
        /// sync, 60 for every blank, 30 for every second blank. Other values leave targetFrameRate
        /// untouched.
        /// </summary>
        public static void SetVSyncMode(IGraphicsQualityProfile.VSyncMode vSyncMode)
        {
            QualitySettings.vSyncCount = (int)vSyncMode;
            switch (vSyncMode)
            {
                case IGraphicsQualityProfile.VSyncMode.NoSync:
                    Application.targetFrameRate = -1;
                    break;
                case IGraphicsQualityProfile.VSyncMode.EveryVBlank:
                    Application.targetFrameRate = 60;
                    break;
                case IGraphicsQualityProfile.VSyncMode.EverySecondVBlank:
                    Application.targetFrameRate = 30;
                    break;
            }
        }
        #endregion

        #region Private methods
        /// <summary>
        /// In play mode it overwrites the native-resolution cache with the current screen and
        /// starts detection. In the editor it only logs which serialized references are null.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();

            if (Application.isPlaying)
            {
                // Store native resolution. 
                _nativeResolution.width = Screen.width;
                _nativeResolution.height = Screen.height;
                _nativeResolution.refreshRate = Screen.currentResolution.refreshRate;

                ComputeGraphicsMode();
            }
            else
            {
                if (_lowGraphicsSettings == null || _mediumGraphicsSettings == null || _highGraphicsSettings == null || _veryHighGraphicsSettings == null || _qualityMapping == null || _iOSQualityMapping == null || _graphicsBenchScene == null || _androidQualityMapping == null)
                {
                    Logger.LogError(this.GetType().Name, "Some references are null " + ((_lowGraphicsSettings == null) ? " - _lowGraphicsSettings" : "") + ((_mediumGraphicsSettings == null) ? " - _mediumGraphicsSettings" : "") + ((_highGraphicsSettings == null) ? " - _highGraphicsSettings" : "") + ((_veryHighGraphicsSettings == null) ? " - _veryHighGraphicsSettings" : "") + ((_qualityMapping == null) ? " - _qualityMapping" : "") + ((_iOSQualityMapping == null) ? " - _iOSQualityMapping" : "") + ((_graphicsBenchScene == null) ? " - _graphicsBenchScene" : ""));
                }
            }
        }

        public override void Awake()
        {
            base.Awake();
        }

        public void Start()
        {
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
        }

        /// <summary>
        /// Lazily builds the benchmark from the serialized bench scene and runs it. The result goes
        /// only to the given callback, not to OnGraphicsBenchDone, unless the caller passes that.
        /// </summary>
        public void StartBenchMark(Action<GraphicsQualityMode> callback = null)
        {
            if (_graphicsBench == null)
            {
                _graphicsBench = new GraphicsQualityBench(_graphicsBenchScene, true, _debugMode);
            }

            _graphicsBench.StartBenchMark(callback);
        }

        public void ApplyLevelResolution(GraphicsLevelType levelType)
        {
            // The target comes from the quality mapping for the current level mode, is clamped to
            // MaxResolution, then applied. For example, 2400x1200 with the default max becomes
            // 1920x960.
            Resolution resolution = ClampResolution(GetTargetResolution(levelType), (int)_maxResolution.x, (int)_maxResolution.y);

            ApplyResolution(resolution.width, resolution.height);
        }

        /// <summary>
        /// Sets the level profile, never the device one, and calls its Apply before recording the
        /// mode. When the chosen profile is null only a warning is logged and the previous level
        /// state stays.
        /// </summary>
        public void ApplyGraphicsQualityMode(GraphicsQualityMode mode)
        {
            // AutomaticOrDefault is replaced by High here, while GetGraphicsQualityProfile maps it
            // to VeryHigh.
            if (mode == GraphicsQualityMode.AutomaticOrDefault)
            {
                Logger.LogWarning(this.GetType().Name, "Cannot apply default profile! High by default.");
                mode = GraphicsQualityMode.High;
            }

            switch (mode)
            {
                case GraphicsQualityMode.VeryHigh:
                    if (_veryHighGraphicsSettings != null)
                    {
                        CurrentLevelGraphicsQualityProfile = _veryHighGraphicsSettings;
                        CurrentLevelGraphicsQualityProfile.Apply();
                        CurrentLevelGraphicsQualityMode = mode;
                    }
                    else
                    {
                        Logger.LogWarning(this.GetType().Name, "Cannot apply null very high profile!");
                    }
                    break;
                case GraphicsQualityMode.High:
                    if (_highGraphicsSettings != null)
                    {
                        CurrentLevelGraphicsQualityProfile = _highGraphicsSettings;
                        CurrentLevelGraphicsQualityProfile.Apply();
                        CurrentLevelGraphicsQualityMode = mode;
                    }
                    else
                    {
                        Logger.LogWarning(this.GetType().Name, "Cannot apply null high profile!");
                    }
                    break;
                case GraphicsQualityMode.Medium:
                    if (_mediumGraphicsSettings != null)
                    {
                        CurrentLevelGraphicsQualityProfile = _mediumGraphicsSettings;
                        CurrentLevelGraphicsQualityProfile.Apply();
                        CurrentLevelGraphicsQualityMode = mode;
                    }
                    else
                    {
                        Logger.LogWarning(this.GetType().Name, "Cannot apply null medium profile!");
                    }
                    break;
                case GraphicsQualityMode.Low:
                // Any other value, Obsolete included, uses the low profile but records the given
                // mode as the level mode.
                default:
                    if (_lowGraphicsSettings != null)
                    {
                        CurrentLevelGraphicsQualityProfile = _lowGraphicsSettings;
                        CurrentLevelGraphicsQualityProfile.Apply();
                        CurrentLevelGraphicsQualityMode = mode;
                    }
                    else
                    {
                        Logger.LogWarning(this.GetType().Name, "Cannot apply null low profile!");
                    }
                    break;
            }
        }

        /// <summary>
        /// Pure lookup with no side effects: AutomaticOrDefault falls to the very high profile, and
        /// any unlisted mode falls to the low profile.
        /// </summary>
        public IGraphicsQualityProfile GetGraphicsQualityProfile(GraphicsQualityMode mode)
        {
            switch (mode)
            {
                case GraphicsQualityMode.AutomaticOrDefault:
                case GraphicsQualityMode.VeryHigh:
                    return _veryHighGraphicsSettings;
                case GraphicsQualityMode.High:
                    return _highGraphicsSettings;
                case GraphicsQualityMode.Medium:
                    return _mediumGraphicsSettings;
                default:
                    return _lowGraphicsSettings;
            }
        }

        /// <summary>
        /// Falls back to the native resolution when there is no mapping or no level mode has been
        /// applied yet.
        /// </summary>
        private Resolution GetTargetResolution(GraphicsLevelType levelType)
        {
            if (_qualityMapping != null)
            {
                if (_currentLevelGraphicsQualityMode != GraphicsQualityMode.AutomaticOrDefault)
                {
                    return _qualityMapping.GetResolutionFromMode(_currentLevelGraphicsQualityMode, GetNativeResolution(), levelType);
                }
            }
            return GetNativeResolution();
        }

        /// <summary>
        /// Runs detection as an async operation so the benchmark path can span several frames.
        /// </summary>
        private void ComputeGraphicsMode()
        {
            IAsyncOperation asyncOperation = new IAsyncOperation(ComputeGraphicsModeOperation(), "Determine Device Performances");
            asyncOperation.AllowSceneActivation = true;
            asyncOperation.Execute();
        }

        /// <summary>
        /// The device mode is reset first so the wait loop below cannot exit on a stale value.
        /// Synchronous branches set it before the loop, which then exits at once. The benchmark
        /// branch keeps the loop yielding frame by frame until its callback stores a mode other
        /// than AutomaticOrDefault. The profile is only looked up here, not applied.
        /// </summary>
        private IEnumerator ComputeGraphicsModeOperation()
        {
            _currentGraphicsQualityMode = GraphicsQualityMode.AutomaticOrDefault;
            _currentGraphicsQualityProfile = null;

            if (GraphicsQualityMode == GraphicsQualityMode.AutomaticOrDefault)
            {
                GetGraphicsModeFromHardware();
            }
            else
            {
                OnGraphicsBenchDone(GraphicsQualityMode);
            }
            while (_currentGraphicsQualityMode == GraphicsQualityMode.AutomaticOrDefault)
            {
                yield return null;
            }

            _currentGraphicsQualityProfile = GetGraphicsQualityProfile(_currentGraphicsQualityMode);
        }

        /// <summary>
        /// Decision order: non-playing and fixed-default platforms, then the iOS device-model
        /// table, then the Android chain. That chain tries memory size, then GPU name, then the
        /// cached mode, and finally the benchmark.
        /// </summary>
        private void GetGraphicsModeFromHardware()
        {
            if (_debugMode)
            {
                // Debug-only dump of the hardware figures the mappings and benchmark depend on.
                string systemInfo = "graphicsShaderLevel : " + SystemInfo.graphicsShaderLevel + "\n";
                systemInfo += "systemMemorySize : " + SystemInfo.systemMemorySize + "\n";
                systemInfo += "Resolution : " + Screen.currentResolution.height + " x " + Screen.currentResolution.width + "\n";
                systemInfo += "Dpi : " + Screen.dpi + "\n";
                systemInfo += "CPU Core : " + SystemInfo.processorCount + "\n";
                systemInfo += "CPU Frequency : " + SystemInfo.processorFrequency + "\n";
                systemInfo += "CPU Type : " + SystemInfo.processorType + "\n";
                systemInfo += "SupportRenderTextureDepth : " + SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.Depth) + "\n";
                systemInfo += "graphicsDeviceID : " + SystemInfo.graphicsDeviceID + "\n";
                systemInfo += "graphicsDeviceName : " + SystemInfo.graphicsDeviceName + "\n";
                systemInfo += "graphicsDeviceType : " + SystemInfo.graphicsDeviceType + "\n";
                systemInfo += "graphicsDeviceVersion : " + SystemInfo.graphicsDeviceVersion + "\n";
                systemInfo += "graphicsMultiThreaded : " + SystemInfo.graphicsMultiThreaded + "\n";
                systemInfo += "supportsComputeShaders : " + SystemInfo.supportsComputeShaders + "\n";
                systemInfo += "supportedRenderTargetCount : " + SystemInfo.supportedRenderTargetCount + "\n";
                systemInfo += "graphicsMemorySize : " + SystemInfo.graphicsMemorySize + "\n";
                Logger.Log(GetType().Name, "Hardware : " + systemInfo);
            }

            if (Application.isPlaying)
            {
                // tvOS and the macOS editor skip detection and take the static default.
                if (Application.platform == RuntimePlatform.tvOS || Application.platform == RuntimePlatform.OSXEditor)
                {
                    OnGraphicsBenchDone(_defaultQualityMode);
                }
                else if (Application.platform == RuntimePlatform.IPhonePlayer)
                {
                    // IOS have a static resolution mapping.
                    if (_iOSQualityMapping != null)
                    {
                        // The mode logged just below is the one OnGraphicsBenchDone has just
                        // stored.
                        OnGraphicsBenchDone(_iOSQualityMapping.GetModeFromDeviceModel(SystemInfo.deviceModel));

                        if (_debugMode)
                        {
                            Logger.Log(this.GetType().Name, "Quality is : " + _currentGraphicsQualityMode.ToString() + " for " + SystemInfo.deviceModel);
                        }
                    }
                    else
                    {
                        Logger.LogWarning(this.GetType().Name, "You must affect an iOSMapping to the quality manager.");
                        OnGraphicsBenchDone(GraphicsQualityMode.Low);
                    }
                }
                else if (_forceBench || Application.platform == RuntimePlatform.Android)
                {
                    // Both the Android mapping and the bench scene are required; if either is
                    // missing the mode drops to Low.
                    if (_androidQualityMapping != null && _graphicsBenchScene != null)
                    {
                        if (_graphicsBench == null)
                        {
                            _graphicsBench = new GraphicsQualityBench(_graphicsBenchScene, true, _debugMode);
                        }

                        // Memory size is tried first; AutomaticOrDefault means it could not
                        // decide.
                        GraphicsQualityMode mode = _graphicsBench.GetModeFromMemory(SystemInfo.systemMemorySize);

                        if (_forceBench || mode == GraphicsQualityMode.AutomaticOrDefault)
                        {
                            // Try to instant mapping via GPU device model.
                            mode = _androidQualityMapping.GetModeFromGPUDeviceModel(SystemInfo.graphicsDeviceName + " " + SystemInfo.graphicsDeviceVersion, SystemInfo.processorCount, SystemInfo.processorFrequency);

                            // With forced benchmarking, a GPU match is ignored and the cache or
                            // benchmark is used instead.
                            if (_forceBench || mode == GraphicsQualityMode.AutomaticOrDefault)
                            {
                                Logger.Log(this.GetType().Name, "Cannot find Android GPU : " + SystemInfo.graphicsDeviceName + ". Running Benchmark...");

                                // Read from player prefs.
                                if (!TryReadModeFromFile(ref _currentGraphicsQualityMode))
                                {
                                    // GPU device was not found, starting offline GPU bench...
                                    _graphicsBench.StartBenchMark(OnGraphicsBenchDone);
                                }
                                else
                                {
                                    // Mode is already in _currentGraphicsQualityMode as it was a ref so let's continue.
                                    OnGraphicsBenchDone(_currentGraphicsQualityMode);
                                }
                            }
                            else
                            {
                                // Mode was found.
                                OnGraphicsBenchDone(mode);
                            }
                        }
                        else
                        {
                            // Mode was found.
                            OnGraphicsBenchDone(mode);
                        }
                    }
                    else
                    {
                        Logger.LogWarning(this.GetType().Name, "You must affect an AndroidMapping and a graphics bench scene to the quality manager.");
                        OnGraphicsBenchDone(GraphicsQualityMode.Low);
                    }
                }
                else
                {
                    OnGraphicsBenchDone(_defaultQualityMode);
                }
            }
            else
            {
                OnGraphicsBenchDone(_defaultQualityMode);
            }
        }

        /// <summary>
        /// Shared end point of every detection branch. It stores and persists the mode, then,
        /// unless debug or forced bench is on, cleans and drops the bench scene and bench and asks
        /// the runtime to reclaim memory and assets.
        /// </summary>
        private void OnGraphicsBenchDone(GraphicsQualityMode mode)
        {
            _currentGraphicsQualityMode = mode;
            SaveModeToFile(_currentGraphicsQualityMode);

            if (!(_debugMode || _forceBench))
            {
                // Free memory.
                if (_graphicsBenchScene != null)
                {
                    _graphicsBenchScene.Clean();
                }

                // Once the scene is null, later saves write version 0 and TryReadModeFromFile
                // returns false.
                _graphicsBenchScene = null;
                _graphicsBench = null;

                System.GC.Collect();
                Resources.UnloadUnusedAssets();
            }
        }

        #region File system

        /// <summary>
        /// Returns true only when a bench scene exists, forced benchmarking is off, the stored
        /// scene version equals the scene's Version, and a mode string is stored. The version
        /// starts at -1, so a missing key fails unless Version is -1.
        /// </summary>
        private bool TryReadModeFromFile(ref GraphicsQualityMode mode)
        {
            // Scene is not assigned we can't cache result.
            if (_graphicsBenchScene == null || _forceBench)
            {
                return false;
            }

            // Check cached bench scene version.
            int forcedSceneVersion = -1;
            PlayerPrefsHelper.TryGetInt(GraphicsBenchSceneVersionKey, ref forcedSceneVersion);
            if (forcedSceneVersion != _graphicsBenchScene.Version)
            {
                return false;
            }

            string benchMode = "";
            if (PlayerPrefsHelper.TryGetString(GraphicsModeKey, out benchMode))
            {
                // The stored string is turned back into an enum value; what happens with an
                // unknown name depends on Utils.ParseEnum.
                mode = Utils.ParseEnum<GraphicsQualityMode>(benchMode);
                if (_debugMode)
                {
                    Logger.Log(this.GetType().Name, "Graphics mode taken from player prefs : " + benchMode);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Called before the bench scene is released, so the saved version is the scene's own;
        /// without a scene the version is written as 0. Modes from every branch, iOS and defaults
        /// included, are saved.
        /// </summary>
        private void SaveModeToFile(GraphicsQualityMode mode)
        {
            if (_graphicsBenchScene != null)
            {
                PlayerPrefsHelper.SetInt(GraphicsBenchSceneVersionKey, _graphicsBenchScene.Version);
            }
            else
            {
                PlayerPrefsHelper.SetInt(GraphicsBenchSceneVersionKey, 0);
            }

            PlayerPrefsHelper.SetString(GraphicsModeKey, mode.ToString());
        }
        #endregion
        #endregion
    }
}
