#pragma warning disable 1591

using System.Collections;
using System.Diagnostics;
using Drasario.Common;
using Object = UnityEngine.Object;

namespace Drasario.Graphics
{
    /// <summary>
    /// Asset holding the bench settings and targets, plus the runtime camera, render texture and
    /// quads created while a bench runs.
    /// </summary>
    [System.Serializable]
    public class GraphicsQualityBenchScene : UnityEngine.ScriptableObject
    {

        #region PrivateVars

        [UnityEngine.SerializeField]
        [UnityEngine.HideInInspector]
        private int _version;

        [UnityEngine.SerializeField]
        [UnityEngine.HideInInspector]
        private int _retry;

        [UnityEngine.SerializeField]
        [UnityEngine.HideInInspector]
        private int _drawCalls;

        [UnityEngine.SerializeField]
        [UnityEngine.HideInInspector]
        private int _vertices;

        [UnityEngine.SerializeField]
        [UnityEngine.HideInInspector]
        private int _cpuIteration;

        [UnityEngine.SerializeField]
        [UnityEngine.HideInInspector]
        private UnityEngine.Material _material;

        [UnityEngine.SerializeField]
        [UnityEngine.HideInInspector]
        private BenchTargetCollection _targets;

        #endregion

        #region Public properties

        /// <summary>
        /// Get or Set a scene version. If modified the library will consider the scene as new and recompute the hardware profile.
        /// </summary>
        public int Version
        {
            get { return _version; }
            set { _version = value; }
        }

        /// <summary>
        /// Get or Set the number of retry for GPU bench. It may have a high impact on performance if set too high (over 50).
        /// </summary>
        public int Retry
        {
            get { return _retry; }
            set { _retry = value; }
        }

        /// <summary>
        /// Get or Set the different target threshold. Those thresholds are used to interpret the result and define the best setting for the performance.
        /// </summary>
        public BenchTargetCollection Targets
        {
            get { return _targets; }
            set { _targets = value; }
        }

        /// <summary>
        /// Get or Set the number of draw calls to issue for a single GPU benchmark.
        /// </summary>
        public int DrawCalls
        {
            get { return _drawCalls; }
            set { _drawCalls = value; }
        }

        /// <summary>
        /// Get or Set the number of vertices to use for a single GPU Benchmark.
        /// </summary>
        public int Vertices
        {
            get { return _vertices; }
            set { _vertices = value; }
        }

        /// <summary>
        /// Get or Set the number of cpu bench operation to execute. 
        /// </summary>
        public int CpuIteration
        {
            get { return _cpuIteration; }
            set { _cpuIteration = value; }
        }

        /// <summary>
        /// Get or Set the Material to use for the GPU Benchmark.
        /// </summary>
        public UnityEngine.Material Material
        {
            get { return _material; }
            set { _material = value; }
        }

        #endregion

        #region Protected vars

        [UnityEngine.HideInInspector]
        protected UnityEngine.Camera _camera;

        [UnityEngine.HideInInspector]
        protected UnityEngine.RenderTexture _texture;

        [UnityEngine.HideInInspector]
        protected CameraProfiler _cameraProfiler;

        public CameraProfiler CameraProfiler
        {
            get { return _cameraProfiler; }
        }

        [UnityEngine.HideInInspector]
        protected UnityEngine.GameObject[] _gameObjects;



        public UnityEngine.RenderTexture Texture
        { get { return _texture; } }

        #endregion

        #region Private Vars

        [UnityEngine.HideInInspector]
        protected string _benchLayer;

        #endregion

        #region Public Methods

        /// <summary>
        /// Reset this scene instance with default thresholds and execution parameters.
        /// </summary>
        public void Reset()
        {
            // Defaults used when the asset is reset; these targets differ per tier, unlike the
            // constructor's, which give every tier the same limits.
            _version = 1;
            _retry = 5;
            _drawCalls = 300;
            _vertices = 500000;
            _cpuIteration = 20000;
            _targets = new BenchTargetCollection
            {
                {GraphicsQualityMode.VeryHigh, new BenchTarget(3f,200f,1000f)},
                {GraphicsQualityMode.High, new BenchTarget(5f,500f,1000f)},
                {GraphicsQualityMode.Medium, new BenchTarget(10f,12000f,1000f)},
                {GraphicsQualityMode.Low, new BenchTarget(45f,50000f,1000f)}
            };
        }

        /// <summary>
        /// Create and hide all temporary objects of the test scene (Camera,Texture, Quad...).
        /// </summary>
        /// <param name="maxObjectByFrame">Max number of quad to create per frame</param>
        /// <returns></returns>
        public IEnumerator BuildScene(int maxObjectByFrame)
        {
            var watcher = new Stopwatch();
            watcher.Start();
            // The texture must exist before CreateCamera, which assigns it as the camera's target.
            CreateRenderTexture();

            if (_camera == null || _cameraProfiler == null)
            {
                CreateCamera();
            }

            // Grid size per quad from vertices per draw call: 500000 / 300 is about 1667, sqrt
            // about 40.8, times 0.5 gives 20; clamped to 1..127.
            int resolution = UnityEngine.Mathf.Clamp((int)((UnityEngine.Mathf.Sqrt(_vertices / (float)_drawCalls)) * 0.5F), 1, 127);

            UnityEngine.Vector3 start = UnityEngine.Vector3.zero;
            UnityEngine.Vector3 end = UnityEngine.Vector3.one;
            UnityEngine.Vector3 size = UnityEngine.Vector3.one;
            UnityEngine.Vector3 cubeSize = UnityEngine.Vector3.one;

            // Placement depends on the camera created above, spreading the quads across its view
            // over a depth of 15 units.
            GetObjectsPlacement(_camera, _drawCalls, 15f, ref cubeSize, ref start, ref end, ref size);

            int vertexCount = 0;
            int gameObjectCreated = 0;

            _gameObjects = new UnityEngine.GameObject[_drawCalls];

            for (int i = 0; i < _gameObjects.Length; i++)
            {
                _gameObjects[i] = _BuildGameObject(_material, resolution, i, cubeSize, start, end, size, ref vertexCount);
                // Yields once more than maxObjectByFrame objects have been made since the last
                // yield, so each frame builds maxObjectByFrame + 1 or more.
                if (i - gameObjectCreated > maxObjectByFrame)
                {
                    yield return null;
                    gameObjectCreated = i;
                }
            }
            watcher.Stop();
        }

        /// <summary>
        /// Just execute the camera rendering and drawing of all quads.
        /// </summary>
        public void DrawScene()
        {
            // Clears IsDone so the caller's wait loop only ends after this render completes.
            _cameraProfiler.Reset();
            GraphicsHelper.ClearTexture(_texture,UnityEngine.Color.black,true);
            _camera.Render();
        }

        /// <summary>
        /// Draw the object in the scene but does not start rendering in it. This is made to load mesh on the GPU side.
        /// </summary>
        public IEnumerator PreDrawScene(int maxObjects)
        {
            // Every warm-up render below sets IgnoreNext again, since the profiler clears it after
            // each render.
            _cameraProfiler.IgnoreNext = true;
            int processed = 0;
            for (int i = 0; i < _gameObjects.Length; i++)
            {
                _gameObjects[i].SetActive(false);
            }

            while (processed < _gameObjects.Length)
            {
                // Only one batch of maxObjects quads is active per render, so each warm-up render
                // uploads a small slice; e.g. 300 quads in batches of 10 take 30 frames.
                for (int i = processed; i < UnityEngine.Mathf.Min((processed+maxObjects),_gameObjects.Length); i++)
                {
                    _gameObjects[i].SetActive(true);
                }

                _cameraProfiler.IgnoreNext = true;
                _camera.Render();

                for (int i = processed; i < UnityEngine.Mathf.Min((processed + maxObjects), _gameObjects.Length); i++)
                {
                    _gameObjects[i].SetActive(false);
                }
                processed = UnityEngine.Mathf.Min((processed + maxObjects), _gameObjects.Length);
                yield return null;
            }

            // All quads are reactivated so the timed DrawScene renders the full set.
            for (int i = 0; i < _gameObjects.Length; i++)
                _gameObjects[i].SetActive(true);
        }

        /// <summary>
        /// Destroy all quad created by the scene.
        /// </summary>
        public void CleanObjects()
        {
            if (_gameObjects != null)
            {
                for (int i = 0; i < _gameObjects.Length; i++)
                {
                    _DestroyGameObject(_gameObjects[i]);
                }
                _gameObjects = null;
            }
            // Forces a managed GC and an asset unload so freed meshes do not linger into the CPU
            // test or later gameplay.
            System.GC.Collect();
            UnityEngine.Resources.UnloadUnusedAssets();
        }

        /// <summary>
        /// Destroy every temporary object in the scene (Camera,Texture,Quad...)
        /// </summary>
        public void Clean()
        {
            CleanObjects();
            if (_texture != null)
            {
                // Uses ReleaseTemporary because the texture came from RenderTexture.GetTemporary.
                UnityEngine.RenderTexture.ReleaseTemporary(_texture);
                _texture = null;
            }
            if (_camera != null)
            {
                UnityEngine.Object.Destroy(_camera.gameObject);
                _camera = null;
                _cameraProfiler = null;
            }
            // In the editor the material reference is kept, since the asset is saved there; only
            // in a player is it dropped.
            if (!UnityEngine.Application.isEditor)
                _material = null;
            System.GC.Collect();
            UnityEngine.Resources.UnloadUnusedAssets();
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Get the number of object to create on the X, Y and Z axis and the position from where they cometh in world space.
        /// </summary>
        private void GetObjectsPlacement(UnityEngine.Camera camera, int objectsCount, float maxDepth, ref UnityEngine.Vector3 cubeSize, ref UnityEngine.Vector3 start, ref UnityEngine.Vector3 end, ref UnityEngine.Vector3 size)
        {
            // Square grid side, e.g. 300 objects gives ceil(17.32) = 18, an 18 x 18 x 1 grid.
            float rootSq = UnityEngine.Mathf.Ceil(UnityEngine.Mathf.Pow((float)objectsCount, 0.5f));
            start = camera.ViewportToWorldPoint(new UnityEngine.Vector3(0, 0, camera.nearClipPlane + 0.5f));
            end = camera.ViewportToWorldPoint(new UnityEngine.Vector3(1, 1, camera.nearClipPlane + 0.5f + maxDepth));

            size = (end - start) / rootSq;
            // All axes take the largest cell extent so quads are uniformly scaled; on the longer
            // axis they can overlap.
            float maxSize = UnityEngine.Mathf.Max(UnityEngine.Mathf.Max(size.x, size.y), size.z);
            size.x = size.y = size.z = maxSize;

            cubeSize = new UnityEngine.Vector3(rootSq, rootSq, 1f);
        }

        /// <summary>
        /// Create and place a GameObject
        /// </summary>
        private UnityEngine.GameObject _BuildGameObject(UnityEngine.Material material, int resolution, int index, UnityEngine.Vector3 cubeSize, UnityEngine.Vector3 start, UnityEngine.Vector3 end, UnityEngine.Vector3 size, ref int totalVertexCount)
        {
            UnityEngine.GameObject rootObject = new UnityEngine.GameObject("GO_" + index + "_" + UnityEngine.Time.frameCount,
                                                                 typeof(UnityEngine.MeshRenderer),
                                                                 typeof(UnityEngine.MeshFilter));

            UnityEngine.MeshFilter rootMeshFilter = rootObject.GetComponent<UnityEngine.MeshFilter>();
            UnityEngine.MeshRenderer rootMeshRenderer = rootObject.GetComponent<UnityEngine.MeshRenderer>();
            rootMeshRenderer.material = material;

            rootMeshFilter.mesh = GraphicsHelper.BuildQuadMesh(resolution, false, false);

            rootMeshFilter.mesh.name = rootObject.name + " Mesh";
            totalVertexCount += rootMeshFilter.mesh.vertexCount;

            UnityEngine.Vector3 place = end - start;
            UnityEngine.Vector3 cube = UnityEngine.Vector3.zero;
            // Grid cell from the index: x cycles fastest, then y, then z; with an 18 x 18 grid,
            // index 40 lands at x 4, y 2, z 0.
            cube.x = cubeSize.x > 0 ? (UnityEngine.Mathf.Floor(index % cubeSize.x)) : 0;
            cube.y = cubeSize.y > 0 ? (UnityEngine.Mathf.Floor((index / cubeSize.x) % cubeSize.y)) : 0;
            cube.z = cubeSize.z > 0 ? (UnityEngine.Mathf.Floor(index / (cubeSize.x * cubeSize.y))) : 0;

            UnityEngine.Vector3 pos = UnityEngine.Vector3.zero;
            pos.x = place.x * cube.x / cubeSize.x;
            pos.y = place.y * cube.y / cubeSize.y;
            pos.z = place.z * cube.z / cubeSize.z;
            // Offset by half a cell so each quad is centred in its cell, not at its corner.
            pos = pos + start + size * 0.5f;

            rootObject.transform.localScale = size;
            rootObject.transform.position = pos;
            // The quads use the bench layer, the only layer the bench camera's culling mask
            // renders, so the scene itself is not drawn into the test.
            rootObject.layer = UnityEngine.LayerMask.NameToLayer(_benchLayer);

            rootObject.hideFlags = UnityEngine.HideFlags.DontSave;
            rootObject.tag = DontSave.TagName;

            GraphicsHelper.PreloadOnGPU(rootObject, true);

            return rootObject;
        }

        /// <summary>
        /// Destroy all resources allocated by a GameObject
        /// </summary>
        private void _DestroyGameObject(UnityEngine.GameObject gameObject)
        {
            UnityEngine.MeshFilter filter = gameObject.GetComponent<UnityEngine.MeshFilter>();
            // The mesh was created per object, so it is destroyed explicitly; destroying the
            // GameObject alone would leave it allocated.
            if (filter.sharedMesh != null)
            {
                filter.sharedMesh.Clear();
                UnityEngine.Object.DestroyImmediate(filter.sharedMesh);
            }
            UnityEngine.Object.DestroyImmediate(filter);
            filter = null;
            UnityEngine.Object.DestroyImmediate(gameObject);
        }

        /// <summary>
        /// Create test camera
        /// </summary>
        private void CreateCamera()
        {
            UnityEngine.GameObject cameraGameObject = new UnityEngine.GameObject("BenchCamera",
                                                                     typeof(UnityEngine.Camera),
                                                                     typeof(CameraProfiler)
                );
            cameraGameObject.hideFlags = UnityEngine.HideFlags.DontSave;

            _camera = cameraGameObject.GetComponent<UnityEngine.Camera>();
            _cameraProfiler = cameraGameObject.GetComponent<CameraProfiler>();
            // Camera sits at the origin facing +Z, the direction GetObjectsPlacement relies on for
            // depth.
            _camera.transform.LookAt(UnityEngine.Vector3.forward);

            _camera.targetTexture = _texture;
            _camera.cullingMask = 1 << UnityEngine.LayerMask.NameToLayer(_benchLayer);
            _camera.orthographic = true;

            // Kept inactive and disabled so it only renders on explicit Render() calls and never
            // during normal frames.
            _camera.gameObject.SetActive(false);
            _camera.enabled = false;
        }

        /// <summary>
        /// Create test texture
        /// </summary>
        private void CreateRenderTexture()
        {
            if (_texture == null)
            {
                // 2048x2048 with a 24-bit depth buffer; only created once and reused until Clean
                // releases it.
                _texture = UnityEngine.RenderTexture.GetTemporary(2048, 2048, 24, UnityEngine.RenderTextureFormat.Default);
            }
        }
        #endregion

        #region Monobehaviour functions

        /// <summary>
        /// Field defaults for new assets; each target gets the same limits of 3 ms GPU, 200 ms CPU
        /// and 1000 memory, and an Ultra target is added, which GetModeFromBenchTime never checks.
        /// </summary>
        public GraphicsQualityBenchScene()
        {
            _version = 1;
            _retry = 5;
            _drawCalls = 300;
            _vertices = 500000;
            _cpuIteration = 20000;
            _targets = new BenchTargetCollection
            {
                {GraphicsQualityMode.VeryHigh, new BenchTarget(3f,200f,1000f)},
                {GraphicsQualityMode.High, new BenchTarget(3f,200f,1000f)},
                {GraphicsQualityMode.Medium, new BenchTarget(3f,200f,1000f)},
                {GraphicsQualityMode.Low, new BenchTarget(3f,200f,1000f)},
                {GraphicsQualityMode.Ultra, new BenchTarget(3f,200f,1000f)}
            };
            // The layer name must exist in the project's layers; this code does not check what
            // NameToLayer returns for an unknown name.
            _benchLayer = "Bench";
        }

        /// <summary>
        /// Benchmark levels for a given graphics setting mode
        /// </summary>
        [System.Serializable]
        public class BenchTargetCollection : SerializableDictionary<GraphicsQualityMode,BenchTarget> {}

        #endregion
    }
}
