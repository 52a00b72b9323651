/*
 * Each frame, picks the registered local light nearest the main camera and publishes it to
 * shaders. Update sorts the list by squared camera distance, makes the first entry active, and
 * lets that light upload its own values. It then switches three global shader keywords so that
 * exactly one matches the active light's type, with "off" when there is no light. Lights join and
 * leave through Register and Unregister. Awake resolves the shader property IDs and keeps them in
 * public fields. Because of ExecuteInEditMode, this also runs in the editor.
 */
using UnityEngine;
using System.Collections.Generic;
using Drasario;

namespace Drasario.Graphics
{
    [ExecuteInEditMode]
    public class LocalLightManager : Singleton<LocalLightManager>
    {
        [HideInInspector]
        private List<LocalLight> _localLights = new List<LocalLight>();
        [HideInInspector]
        private LocalLight _activeLocalLight = null;

        public List<LocalLight> LocalLights
        {
            get { return _localLights; }
            set { _localLights = value; }
        }

        public LocalLight ActiveLocalLight
        {
            get { return _activeLocalLight; }
            set { _activeLocalLight = value; }
        }

        /// <summary>
        /// These IDs stay -1 until Awake has resolved them, so anything that reads them earlier
        /// gets -1.
        /// </summary>
        [HideInInspector]
        public int LocalLightColorPropertyID = -1;
        [HideInInspector]
        public int LocalLightPositionPropertyID = -1;
        [HideInInspector]
        public int LocalLightDirectionPropertyID = -1;
        [HideInInspector]
        public int LocalLightFallOff0PropertyID = -1;

        private static readonly string LocalLightColorProperty = "_LocalLightColor0";
        private static readonly string LocalLightFallOff0Property = "_LocalLightFallOff0";
        private static readonly string LocalLightPositionProperty = "_LocalLightPosition0";
        private static readonly string LocalLightDirectionProperty = "_LocalLightDirection0";

        private static readonly string LocalLightPointKeyword = "LOCALLIGHT_POINT";
        private static readonly string LocalLightSpotKeyword = "LOCALLIGHT_SPOT";
        private static readonly string LocalLightOffKeyword = "LOCALLIGHT_OFF";

        /// <summary>
        /// The base Awake is called before the property IDs are resolved.
        /// </summary>
        public override void Awake()
        {
            base.Awake();
            LocalLightColorPropertyID = Shader.PropertyToID(LocalLightColorProperty);
            LocalLightPositionPropertyID = Shader.PropertyToID(LocalLightPositionProperty);
            LocalLightDirectionPropertyID = Shader.PropertyToID(LocalLightDirectionProperty);
            LocalLightFallOff0PropertyID = Shader.PropertyToID(LocalLightFallOff0Property);
        }

        /// <summary>
        /// The sort must come before index 0 is read. Example: lights at squared distances 9, 1 and
        /// 4 sort to 1, 4, 9, so the light at 1 becomes active. An empty list gives a null active
        /// light.
        /// </summary>
        void Update()
        {
            SortLocalLights();
            _activeLocalLight = _localLights.Count > 0 ? _localLights[0] : null;
            SendToGPU(_activeLocalLight, NeedKeywordUpdate());
        }

        private LightType GetCurrentLightType()
        {
            // No active light counts as Directional, which maps to the off keyword.
            return _activeLocalLight != null ? _activeLocalLight.LightType : LightType.Directional;
        }

        /// <summary>
        /// There is no duplicate check, so registering a light twice lists it twice. Unregister
        /// removes one occurrence per call.
        /// </summary>
        public void Register(LocalLight localLight)
        {
            _localLights.Add(localLight);
        }

        public void Unregister(LocalLight localLight)
        {
            _localLights.Remove(localLight);
        }

        /// <summary>
        /// Forwards the gizmo drawing to every registered light while the manager is selected.
        /// </summary>
        public void OnDrawGizmosSelected()
        {
            for(int i = 0; i < _localLights.Count; ++i)
            {
                _localLights[i].OnDrawGizmosSelected();
            }
        }

        private void SortLocalLights()
        {
            // List.Sort is not stable, so lights at equal distance may come out in either order
            // from frame to frame.
            _localLights.Sort(
                delegate (LocalLight a, LocalLight b)
                {
                    return a.SqrDistanceToMainCamera.CompareTo(b.SqrDistanceToMainCamera);
                }
            );
        }

        /// <summary>
        /// Returns true only when the keyword for the current type is not already enabled globally.
        /// This spares Update from setting all three keywords every frame. Only the wanted keyword
        /// is checked, not whether the other two are off.
        /// </summary>
        private bool NeedKeywordUpdate()
        {
            LightType lightType = GetCurrentLightType();
            switch (lightType)
            {
                case LightType.Point:
                    return !Shader.IsKeywordEnabled(LocalLightPointKeyword);
                case LightType.Spot:
                    return !Shader.IsKeywordEnabled(LocalLightSpotKeyword);
                case LightType.Directional:
                default:
                    return !Shader.IsKeywordEnabled(LocalLightOffKeyword);
            }
        }

        private void SendToGPU(LocalLight localLight, bool updateKeywords)
        {
            // With no active light nothing is uploaded, but the keywords can still be switched to
            // off below.
            if (localLight != null)
            {
                localLight._SendToGPU();
            }
            // Each branch enables one keyword and disables the other two. It uses the same
            // type-to-keyword mapping as NeedKeywordUpdate, so the check and the switch agree.
            if (updateKeywords)
            {
                LightType lightType = GetCurrentLightType();
                switch (lightType)
                {
                    case LightType.Point:
                        Shader.EnableKeyword(LocalLightPointKeyword);
                        Shader.DisableKeyword(LocalLightSpotKeyword);
                        Shader.DisableKeyword(LocalLightOffKeyword);
                        break;
                    case LightType.Spot:
                        Shader.EnableKeyword(LocalLightSpotKeyword);
                        Shader.DisableKeyword(LocalLightPointKeyword);
                        Shader.DisableKeyword(LocalLightOffKeyword);
                        break;
                    default:
                        Shader.EnableKeyword(LocalLightOffKeyword);
                        Shader.DisableKeyword(LocalLightSpotKeyword);
                        Shader.DisableKeyword(LocalLightPointKeyword);
                        break;
                }
            }
        }
    }
}
