/*
 * Renders a depth shadow map of a root object as seen from a directional light, and hands it to
 * the materials of a receiver object. The constructor gathers renderers and shared materials from
 * both hierarchies and records the receivers' world bounds. Compute moves the root's renderers
 * onto one layer and fits an orthographic light view to those bounds. It then renders with the
 * RenderZ replacement shader, through a camera added to the root, into a temporary texture, and
 * puts the layers back. PostCompute then copies the matrix, texture and mode keywords onto
 * receiver materials. ShadowMapCameraParameter sets the matching globals just before that camera
 * renders.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

namespace Drasario.Graphics
{
    public class ShadowMap
    {
        private GameObject _rootObject;
        private Bounds _worldBounds;
        private GameObject _receiverObject;
        private List<Renderer> _rootRenderers = new List<Renderer>();
        private List<Material> _rootMaterials = new List<Material>();
        /// <summary>
        /// The original layer of each root renderer's GameObject. SetupRootRenderers saves it here
        /// and RestoreRootRenderers puts it back.
        /// </summary>
        private Dictionary<GameObject, int> _renderersLayer = new Dictionary<GameObject, int>();
        private List<Renderer> _receiverRenderers = new List<Renderer>();
        private List<Material> _receiverMaterials = new List<Material>();
        private RenderTexture _shadowMap;
        private Light _light;
        /// <summary>
        /// These biases reach the depth pass as shader globals through ShadowMapCameraParameter.
        /// The billboard bias is twice the regular one.
        /// </summary>
        private float _shadowsDepthBias = 0.003f;
        private float _billboardShadowsDepthBias = 0.006f;
        private float _shadowsNormalBias = 0.0f;
        private Camera _camera;
        private ShadowMapCameraParameter _cameraParameters;
        private int _wantedLayer;
        private Shader _renderZShader;
        /// <summary>
        /// Scales the far plane. At 2, the far distance is about 2.83 times the largest side of the
        /// receiver bounds.
        /// </summary>
        private float _shadowFarPlaneFactor = 2;
        /// <summary>
        /// Width and height in pixels of the square shadow texture. The constructor overrides this
        /// default.
        /// </summary>
        private int _textureSize = 512;
        private ShadowMapMode _mode;

        public static readonly string RenderZShaderName = "Drasario/Lightmap/RenderZ";
        public static readonly string ShadowMapProperty = "_ShadowMap";
        public static readonly string ShadowMapScaleProperty = "_ShadowMapScale";
        public static readonly string ShadowMatrixProperty = "shadowMatrix";
        public static readonly string ShadowDepthBiasProperty = "shadowsDepthBias";
        public static readonly string BillboardShadowsDepthBiasProperty = "billboardShadowsDepthBias";
        public static readonly string ShadowsNormalBiasProperty = "shadowsNormalBias";
        public static readonly string LmlightDirectionProperty = "lmlightDirection";

        public int TextureSize
        {
            get { return _textureSize; }
            set { _textureSize = value; }
        }

        public ShadowMapMode Mode
        {
            get { return _mode; }
            set { _mode = value; }
        }

        public float ShadowFarPlaneFactor
        {
            get { return _shadowFarPlaneFactor; }
            set { _shadowFarPlaneFactor = value; }
        }

        public static readonly string HardShadows = "DRASARIO_HARDSHADOWS";
        public static readonly string SoftShadowsBlur = "DRASARIO_SOFTSHADOWSBLUR";
        public static readonly string SoftShadowsDithering = "DRASARIO_SOFTSHADOWSDITHERING";
        public static readonly string SoftShadowsEdgeSmooth = "DRASARIO_SOFTSHADOWSEDGESMOOTH";
        public static readonly string SoftShadowsPCSS = "DRASARIO_SOFTSHADOWSPCSS";

        /// <summary>
        /// Resolved in the constructor and also read by ShadowMapCameraParameter to set its
        /// globals, so they must be valid before the first render.
        /// </summary>
        public int ShadowMapPropertyID = -1;
        public int ShadowMapScalePropertyID = -1;
        public int ShadowMatrixPropertyID = -1;
        public int ShadowDepthBiasPropertyID = -1;
        public int BillboardShadowsDepthBiasPropertyID = -1;
        public int ShadowsNormalBiasPropertyID = -1;
        public int LmlightDirectionPropertyID = -1;

        /// <summary>
        /// Both objects must be non-null, since their children are searched at once. The bounds are
        /// taken only here, so a receiver that later moves or changes its mesh keeps the old fit.
        /// </summary>
        public ShadowMap(GameObject rootObject, GameObject receiver, ShadowMapMode mode, int textureSize)
        {
            _rootObject = rootObject;
            _receiverObject = receiver;
            GetMaterialPropertiesID();
            ProcessRootObject();
            ProcessReceiverObject();
            _mode = mode;
            _textureSize = textureSize;
            // GraphicsManager.Find prefers the manager's shader list and falls back to
            // Shader.Find.
            _renderZShader = GraphicsManager.Find(ShadowMap.RenderZShaderName);
        }

        private void GetMaterialPropertiesID()
        {
            ShadowMapPropertyID = Shader.PropertyToID(ShadowMapProperty);
            ShadowMapScalePropertyID = Shader.PropertyToID(ShadowMapScaleProperty);
            ShadowMatrixPropertyID = Shader.PropertyToID(ShadowMatrixProperty);
            ShadowDepthBiasPropertyID = Shader.PropertyToID(ShadowDepthBiasProperty);
            BillboardShadowsDepthBiasPropertyID = Shader.PropertyToID(BillboardShadowsDepthBiasProperty);
            ShadowsNormalBiasPropertyID = Shader.PropertyToID(ShadowsNormalBiasProperty);
            LmlightDirectionPropertyID = Shader.PropertyToID(LmlightDirectionProperty);
        }

        /// <summary>
        /// A passed-in light is used only if it is directional; otherwise the first directional
        /// light found is taken. If none is found, the method returns before touching the texture,
        /// camera or layers. The layer index becomes a one-bit mask, e.g. layer 8 gives 256.
        /// Anything else already on that layer is drawn too. Layers are restored right after
        /// rendering and before the camera is disabled.
        /// </summary>
        public void Compute(int layer, Light light = null)
        {
            _light = light;
            if (_light == null || _light.type != LightType.Directional)
            {
                _light = FindLight();
            }
            if (_light == null)
            {
                return;
            }
            int cullingMask = 1 << layer;
            CreateTexture();
            EnableCamera();
            SetupRootRenderers(layer);
            ComputeShadowMap(cullingMask);
            RestoreRootRenderers();
            DisableCamera();
        }

        /// <summary>
        /// Binds the latest Compute result to the receiver materials, so it belongs after Compute.
        /// </summary>
        public void PostCompute()
        {
            BindParametersToReceiver();
        }

        /// <summary>
        /// Removes the components EnableCamera added, but not the root object. The lists are set to
        /// null, so the instance cannot compute again after this.
        /// </summary>
        public void Destroy()
        {
            ClearTexture();
            _light = null;
            _rootObject = null;
            _rootRenderers = null;
            _rootMaterials = null;
            _receiverRenderers = null;
            _receiverMaterials = null;
            _receiverObject = null;
            if (_cameraParameters != null)
            {
                UnityEngine.Object.Destroy(_cameraParameters);
                _cameraParameters = null;
            }
            if (_camera != null)
            {
                UnityEngine.Object.Destroy(_camera);
                _camera = null;
            }
        }

        /// <summary>
        /// _lightParameters must be filled before CreateCamera and BindParametersToRoot read it.
        /// With the "LMReplaceShader" tag, only objects whose shaders carry that tag are drawn,
        /// using the matching RenderZ subshader.
        /// </summary>
        private void ComputeShadowMap(int cullingMask = -1)
        {
            _lightParameters = ComputeLightParameters(_light, _worldBounds);
            var camera = CreateCamera(cullingMask, _lightParameters);
            BindParametersToRoot();
            Render(camera, _shadowMap, _renderZShader, "LMReplaceShader");
        }

        /// <summary>
        /// The true argument includes inactive children. Only MeshFilters that have a Renderer on
        /// the same GameObject count, and all shared materials are appended, so a material used by
        /// several renderers appears several times.
        /// </summary>
        private void ProcessRootObject()
        {
            _rootRenderers.Clear();
            _rootMaterials.Clear();
            MeshFilter[] filters = _rootObject.GetComponentsInChildren<MeshFilter>(true);
            if (filters.Length == 0)
            {
                return;
            }
            for (int i = 0; i < filters.Length; ++i)
            {
                Renderer renderer = filters[i].gameObject.GetComponent<Renderer>();
                if (renderer != null)
                {
                    _rootRenderers.Add(renderer);
                    _rootMaterials.AddRange(renderer.sharedMaterials);
                }
            }
        }

        /// <summary>
        /// Same gathering as for the root. With no mesh filters, the early return skips
        /// CalculateBounds and leaves _worldBounds at its default zero size, which
        /// ComputeLightParameters later raises to 0.1.
        /// </summary>
        private void ProcessReceiverObject()
        {
            _receiverRenderers.Clear();
            _receiverMaterials.Clear();
            MeshFilter[] filters = _receiverObject.GetComponentsInChildren<MeshFilter>(true);
            if (filters.Length == 0)
            {
                return;
            }
            for (int i = 0; i < filters.Length; ++i)
            {
                Renderer renderer = filters[i].gameObject.GetComponent<Renderer>();
                if (renderer != null)
                {
                    _receiverRenderers.Add(renderer);
                    _receiverMaterials.AddRange(renderer.sharedMaterials);
                }
            }
            _worldBounds = CalculateBounds();
        }

        /// <summary>
        /// The texture is reused while its width still matches TextureSize. After TextureSize
        /// changes, the next Compute releases it and takes a new square one with a 24-bit depth
        /// buffer.
        /// </summary>
        private void CreateTexture()
        {
            if (_shadowMap == null || _shadowMap.width != _textureSize)
            {
                ClearTexture();
                _shadowMap = RenderTexture.GetTemporary(_textureSize, _textureSize, 24);
                _shadowMap.anisoLevel = 0;
                _shadowMap.filterMode = FilterMode.Bilinear;
                _shadowMap.wrapMode = TextureWrapMode.Clamp;
            }
        }

        /// <summary>
        /// The texture comes from the temporary pool, so it goes back with ReleaseTemporary rather
        /// than being destroyed.
        /// </summary>
        private void ClearTexture()
        {
            if (_shadowMap != null)
            {
                RenderTexture.ReleaseTemporary(_shadowMap);
                _shadowMap = null;
            }
        }

        /// <summary>
        /// Bounds start from the first renderer that has a mesh, instead of encapsulating into the
        /// default Bounds, which would drag the origin in. Renderer.bounds is in world space.
        /// Example: x ranges 0–2 and 5–6 merge to 0–6. With no meshes, a zero-size box at the
        /// origin is returned.
        /// </summary>
        private Bounds CalculateBounds()
        {
            Bounds bounds = new Bounds();
            bool first = true;
            for (int i = 0; i < _receiverRenderers.Count; ++i)
            {
                MeshFilter filter = _receiverRenderers[i].gameObject.GetComponent<MeshFilter>();
                Mesh mesh = filter.sharedMesh;
                if (mesh != null)
                {
                    if (first)
                    {
                        first = false;
                        bounds = _receiverRenderers[i].bounds;
                    }
                    else
                    {
                        bounds.Encapsulate(_receiverRenderers[i].bounds);
                    }
                }
            }
            return bounds;
        }

        private Light FindLight()
        {
            // The first light returned is taken, with no ranking among several directional lights.
            Light[] lights = Light.GetLights(LightType.Directional, 65535);
            if (lights != null && lights.Length > 0)
            {
                return lights[0];
            }
            return null;
        }

        /// <summary>
        /// Each GameObject's current layer is saved before it is overwritten. Entries are
        /// overwritten on every call, so they always hold the layers from before the latest
        /// Compute.
        /// </summary>
        private void SetupRootRenderers(int layer)
        {
            if (_renderersLayer == null)
            {
                _renderersLayer = new Dictionary<GameObject, int>();
            }
            _wantedLayer = layer;
            for (int i = 0; i < _rootRenderers.Count; ++i)
            {
                _renderersLayer[_rootRenderers[i].gameObject] = _rootRenderers[i].gameObject.layer;
                _rootRenderers[i].gameObject.layer = _wantedLayer;
            }
        }

        /// <summary>
        /// Must run after Render; otherwise the root objects stay on the shadow layer. Objects with
        /// no saved entry are left as they are.
        /// </summary>
        private void RestoreRootRenderers()
        {
            for (int i = 0; i < _rootRenderers.Count; ++i)
            {
                if (_renderersLayer.ContainsKey(_rootRenderers[i].gameObject))
                {
                    _rootRenderers[i].gameObject.layer = _renderersLayer[_rootRenderers[i].gameObject];
                }
            }
        }

        /// <summary>
        /// Does nothing until a texture exists. These are shared materials, so every object using
        /// the same material gets this shadow map. ShadowMapScale is one texel in UV, e.g. 1/512 ≈
        /// 0.00195.
        /// </summary>
        private void BindParametersToReceiver()
        {
            if (_shadowMap != null)
            {
                for (int i = 0; i < _receiverMaterials.Count; ++i)
                {
                    Material material = _receiverMaterials[i];
                    if (material != null)
                    {
                        material.SetMatrix(ShadowMatrixPropertyID, _lightParameters.shadowMatrix);
                        material.SetTexture(ShadowMapPropertyID, _shadowMap);
                        material.SetFloat(ShadowMapScalePropertyID, _shadowMap.texelSize.x);
                        ApplyShadowMode(material);
                    }
                }
            }
        }

        /// <summary>
        /// _cameraParameters stays null until EnableCamera has run once.
        /// </summary>
        private void BindParametersToRoot()
        {
            if (_cameraParameters != null)
            {
                _cameraParameters.SetParameters(_lightParameters, _shadowsDepthBias, _billboardShadowsDepthBias, _shadowsNormalBias);
            }
        }

        /// <summary>
        /// The first call adds a Camera and a ShadowMapCameraParameter to the root object itself
        /// and links the parameter back to this map. Later calls only re-enable that camera.
        /// </summary>
        private void EnableCamera()
        {
            if (_camera == null)
            {
                _camera = _rootObject.AddComponent<Camera>();
                _cameraParameters = _camera.gameObject.AddComponent<ShadowMapCameraParameter>();
                _cameraParameters.ShadowMap = this;
            }
            else
            {
                _camera.enabled = true;
            }
        }

        private void DisableCamera()
        {
            if (_camera != null)
            {
                _camera.enabled = false;
            }
        }

        /// <summary>
        /// shadowMatrix is projMatrix times viewMatrix, taking world positions into the light's
        /// clip space.
        /// </summary>
        public struct LightParameters
        {
            public Matrix4x4 shadowMatrix;
            public Matrix4x4 viewMatrix;
            public Matrix4x4 projMatrix;
            public Vector4 lightPosition;
            public float zNear;
            public float zFar;
        }

        private LightParameters _lightParameters;

        /// <summary>
        /// Uses the largest side of the receiver bounds, but centres the view on the root's
        /// position, not on the bounds. Example: a size of (4, 2, 10) gives diag 10 and half-extent
        /// 5. zFar is 10 × 1.4142 × 2 ≈ 28.28, so the light sits about 14.14 behind the root along
        /// its forward. The view matrix is the inverse of the light's placement, looking along
        /// front. Zero-size bounds are raised to 0.1.
        /// </summary>
        private LightParameters ComputeLightParameters(Light light, Bounds worldBounds)
        {
            LightParameters lightParameters = new LightParameters();
            lightParameters.zNear = 0.001f;
            Vector3 front = light.transform.forward.normalized;
            float diag = Mathf.Max(worldBounds.size.x, Mathf.Max(worldBounds.size.y, worldBounds.size.z));
            diag = Mathf.Max(diag, 0.1f);
            float size = diag * 0.5f;
            lightParameters.zFar = diag * 1.4142f;
            lightParameters.zFar = lightParameters.zFar * _shadowFarPlaneFactor;
            lightParameters.lightPosition = _rootObject.transform.position - front * lightParameters.zFar * 0.5f;
            Quaternion lightRotation = Quaternion.LookRotation(-front, Vector3.up);
            lightParameters.viewMatrix.SetTRS(lightParameters.lightPosition, lightRotation, Vector3.one);
            lightParameters.viewMatrix = lightParameters.viewMatrix.inverse;
            lightParameters.projMatrix = Matrix4x4.Ortho(size, -size, -size, size, lightParameters.zNear, lightParameters.zFar * 2.0f);
            lightParameters.shadowMatrix = lightParameters.projMatrix * lightParameters.viewMatrix;
            return lightParameters;
        }

        /// <summary>
        /// Clears earlier overrides, then installs the light's view and projection matrices, which
        /// take precedence over orthographicSize and the clip planes set here. The clear colour
        /// leaves red at 1 wherever no caster is drawn.
        /// </summary>
        private Camera CreateCamera(int cullingMask, LightParameters parameters)
        {
            var camera = _camera;
            camera.ResetProjectionMatrix();
            camera.ResetWorldToCameraMatrix();
            camera.ResetReplacementShader();
            camera.orthographicSize = _shadowMap.width;
            camera.nearClipPlane = parameters.zNear;
            camera.farClipPlane = parameters.zFar;
            camera.worldToCameraMatrix = parameters.viewMatrix;
            camera.projectionMatrix = parameters.projMatrix;
            _camera.clearFlags = CameraClearFlags.Color;
            _camera.renderingPath = RenderingPath.Forward;
            _camera.backgroundColor = new Color(1, 0, 0, 0);
            _camera.orthographic = true;
            _camera.cullingMask = cullingMask;
            return camera;
        }

        /// <summary>
        /// The camera is enabled only around the single RenderDontRestore call, so it does not also
        /// render each frame on its own. OnPreRender on ShadowMapCameraParameter runs as part of
        /// this render. RenderTexture.active is saved and restored around it.
        /// </summary>
        private void Render(Camera camera, RenderTexture renderTexture, Shader shader, string replacementTag = "")
        {
            RenderTexture backup = RenderTexture.active;
            camera.targetTexture = renderTexture;
            camera.SetReplacementShader(shader, replacementTag);
            camera.enabled = true;
            camera.RenderDontRestore();
            camera.enabled = false;
            RenderTexture.active = backup;
        }

        /// <summary>
        /// Example: a mode cast to 2 enables the dithering keyword and disables the other four. A
        /// mode value outside 0–4 disables all five.
        /// </summary>
        private void ApplyShadowMode(Material material)
        {
            // One keyword per mode, in the order of ShadowMapMode; only the mode's own stays on.
            string[] keywords = { HardShadows, SoftShadowsBlur, SoftShadowsDithering, SoftShadowsEdgeSmooth, SoftShadowsPCSS };
            for (int i = 0; i < keywords.Length; ++i)
            {
                if (i == (int)_mode)
                {
                    material.EnableKeyword(keywords[i]);
                }
                else
                {
                    material.DisableKeyword(keywords[i]);
                }
            }
        }
    }

    /// <summary>
    /// Sits on the shadow camera's GameObject. SetParameters stores the latest light values and
    /// biases, and OnPreRender publishes them as shader globals each time that camera renders.
    /// ShadowMap must be assigned first, because its property IDs are read.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    public class ShadowMapCameraParameter : MonoBehaviour
    {
        [HideInInspector]
        private ShadowMap _shadowMap;
        [HideInInspector]
        private ShadowMap.LightParameters _lightParameters;
        [HideInInspector]
        private float _shadowsDepthBias;
        [HideInInspector]
        private float _billboardShadowsDepthBias;
        [HideInInspector]
        private float _shadowsNormalBias;

        public ShadowMap ShadowMap
        {
            get { return _shadowMap; }
            set { _shadowMap = value; }
        }

        public void SetParameters(ShadowMap.LightParameters lightParameters, float shadowsDepthBias, float billboardShadowsDepthBias, float shadowsNormalBias)
        {
            _lightParameters = lightParameters;
            _shadowsDepthBias = shadowsDepthBias;
            _billboardShadowsDepthBias = billboardShadowsDepthBias;
            _shadowsNormalBias = shadowsNormalBias;
        }

        public void OnPreRender()
        {
            BindParameters();
        }

        /// <summary>
        /// These are globals, so they stay in effect for any shader after this render as well.
        /// While the root has not moved since ComputeLightParameters, the direction equals the
        /// reverse of the light's forward.
        /// </summary>
        private void BindParameters()
        {
            Shader.SetGlobalMatrix(_shadowMap.ShadowMatrixPropertyID, _lightParameters.shadowMatrix);
            // The unit direction from the root (this camera's object) back toward the light.
            Shader.SetGlobalVector(_shadowMap.LmlightDirectionPropertyID, ((Vector3)_lightParameters.lightPosition - transform.position).normalized);
            Shader.SetGlobalFloat(_shadowMap.ShadowDepthBiasPropertyID, _shadowsDepthBias);
            Shader.SetGlobalFloat(_shadowMap.BillboardShadowsDepthBiasPropertyID, _billboardShadowsDepthBias);
            Shader.SetGlobalFloat(_shadowMap.ShadowsNormalBiasPropertyID, _shadowsNormalBias);
        }
    }
}
