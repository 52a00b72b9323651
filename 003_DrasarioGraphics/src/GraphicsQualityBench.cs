#pragma warning disable 1591

using System.Collections;
using System.Diagnostics;
using System.Text;
using Drasario.Common;
using Debug = UnityEngine.Debug;
using Random = System.Random;
using Object = UnityEngine.Object;

// ReSharper disable once CheckNamespace
namespace Drasario.Graphics
{
    /// <summary>
    /// Picks a GraphicsQualityMode in two stages: a memory check that can settle the tier without
    /// rendering, then a timed GPU render plus a CPU workload compared against the scene's targets.
    /// </summary>
    public class GraphicsQualityBench
    {
        #region constants defs

        [UnityEngine.HideInInspector]
        private static readonly int MinBenchMemory = 700;

        #endregion
        #region Private Fields

        private bool _debugMode;

        private GraphicsQualityBenchScene _scene;

        private bool _preLoadMeshes = true;

        private bool _benchRunning;

        private GraphicsQualityMode _lastMode;

        private double _gpuTimeInMS;

        private double _cpuTimeInMs;

        private double _totalTimeInMs;

        #endregion
        #region Public properties

        public bool DebugMode
        {
            get { return _debugMode;}
            set { _debugMode = value;}
        }

        /// <summary>
        ///  Get or Set the benchmarking scene.
        /// </summary>
        public GraphicsQualityBenchScene Scene
        {
            get { return _scene; }
            set { _scene = value; }
            
        }

        /// <summary>
        /// Get or Set if benchmarking mesh creation should be spread over frames.
        /// </summary>
        public bool PreLoadMeshes
        {
            get { return _preLoadMeshes; }
            set { _preLoadMeshes = value; }
        }

        /// <summary>
        /// Get the GPU benchmark time in milliseconds.
        /// </summary>
        public double GpuTimeInMS
        {
            get { return _gpuTimeInMS; }
        }

        /// <summary>
        /// Get the total benchmark time in milliseconds.
        /// </summary>
        public double TotalTimeInMs
        {
            get { return _totalTimeInMs; }
        }

        /// <summary>
        /// Get the CPU benchmark time in milliseconds.
        /// </summary>
        public double CpuTimeInMs
        {
            get { return _cpuTimeInMs; }
        }

        /// <summary>
        /// Get the last benchmark mode that was executed.
        /// </summary>
        public GraphicsQualityMode LastMode
        {
            get { return _lastMode; }
        }

        /// <summary>
        /// Get if the benchmark is running.
        /// </summary>
        public bool BenchRunning
        {
            get { return _benchRunning; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Create a new instance of GraphicsQualityBench with a valid scene and optionally defines if the benchmarking will
        /// preload the meshes and if it runs in debug mode.
        /// The benchmarking process will not begin directly but will be controlled though other functions.
        /// </summary>
        public GraphicsQualityBench( GraphicsQualityBenchScene scene, bool preLoadMeshes = true, bool debugMode = false)
        {
            _scene = scene;
            _preLoadMeshes = preLoadMeshes;
            _debugMode = debugMode;
        }

        /// <summary>
        /// Draw the last benchmark result at the bottom left of the screen for debugging.
        /// Also display a button to start bench mark. If the benchmark is running, the button will be grayed. 
        /// </summary>
        public void OnGUI()
        {
            // Runs every OnGUI call, so the string and style are rebuilt each frame; values show
            // as zero and the mode as its default until a bench finishes.
            string str = string.Format("<size=18>Last Bench : GPU({0}ms) + CPU({1}ms) = TOTAL({2}ms) -> {3}</size>",_gpuTimeInMS,_cpuTimeInMs,_totalTimeInMs,_lastMode.ToString());
            var textSize = UnityEngine.GUI.skin.button.CalcSize(new UnityEngine.GUIContent(str));
            var textStyle = new UnityEngine.GUIStyle();
            textStyle.richText = true;
            UnityEngine.GUI.contentColor = UnityEngine.Color.white;
            UnityEngine.GUI.backgroundColor = UnityEngine.Color.grey;
            UnityEngine.GUI.TextArea(new UnityEngine.Rect(20,UnityEngine.Screen.height-150,textSize.x,textSize.y),str,textStyle);

            string text = "";
            if (_benchRunning)
            {
                text = "Running...";
                // Greys out the button while a bench runs; GUI.enabled is restored below so later
                // GUI code is not left disabled.
                UnityEngine.GUI.enabled = false;
            }
            else
            {
                text = "Start Bench Mark";
                UnityEngine.GUI.enabled = true;
            }

            var size = UnityEngine.GUI.skin.button.CalcSize(new UnityEngine.GUIContent(text));
                if (UnityEngine.GUI.Button(new UnityEngine.Rect(20,UnityEngine.Screen.height-100,size.x,size.y),text))
                {
                    // Started without a callback, so a bench from this button only updates
                    // LastMode and the timings.
                    StartBenchMark();
                }
            UnityEngine.GUI.enabled = true;
        }

        /// <summary>
        /// Start benchmarking the hardware by meshing the benchscene. If the target device's memory is under
        /// a specific threshold, the benchmarking will take the lowest graphics setting.
        /// </summary>
        public void StartBenchMark(System.Action<GraphicsQualityMode> callback = null )
        {
            // A null scene and a second call while running both land in the same error branch, and
            // in that case the callback is never invoked.
            if (_scene != null && !_benchRunning)
            {
                _lastMode = GetModeFromMemory(UnityEngine.SystemInfo.systemMemorySize);
                // Only AutomaticOrDefault means memory did not decide the tier; Low or Obsolete is
                // returned at once and nothing is rendered.
                if (_lastMode != GraphicsQualityMode.AutomaticOrDefault)
                {
                    if(callback!=null) callback.Invoke(_lastMode);
                }
                else
                {
                    _benchRunning = true;
                    // Runs as a coroutine, so the callback fires frames later; until then
                    // BenchRunning stays true and further starts are refused.
                    CoroutineManager.Start(BenchMarkOperation(callback));
                }
            }
            else
            {
                Logger.LogError(GetType().Name,"Scene cannot be null and benchmark cannot run twice.");
            }
        }

        /// <summary>
        /// Handle the actual benchmark operation by calling scene initialize, drawing, performing cpu benchmark
        /// and getting the new quality setting.
        /// </summary>
        /// <returns>An enumerator to yield on Coroutine</returns>
        public IEnumerator BenchMarkOperation(System.Action<GraphicsQualityMode> callback)
        {
            if (_debugMode)
            {
                StringBuilder anStringBuilder = new StringBuilder();
                anStringBuilder.AppendLine("Start Benchmark with parameters");
                anStringBuilder.AppendLine("Version = " + _scene.Version);
                anStringBuilder.AppendLine("Retry = " + _scene.Retry);
                anStringBuilder.AppendLine("Draw Calls = " + _scene.DrawCalls);
                anStringBuilder.AppendLine("Vertices = " + _scene.Vertices);
                anStringBuilder.AppendLine("CPU Iteration = " + _scene.CpuIteration);
                anStringBuilder.AppendLine("Material = " + _scene.Material.name);
                Logger.Log(GetType().Name,anStringBuilder.ToString());
            }
            var stop = new Stopwatch();
            stop.Start();
            // Builds 10 objects per frame so the build does not stall a single frame.
            yield return _scene.BuildScene(10);
            // Warm-up renders push meshes to the GPU first so the timed draws below do not include
            // upload cost.
            if(_preLoadMeshes) yield return _scene.PreDrawScene(10);
            _gpuTimeInMS = 0;
            for (int i = 0; i < _scene.Retry ; i++)
            {
                _scene.DrawScene();
                while( !_scene.CameraProfiler.IsDone) yield return null;
                _gpuTimeInMS += _scene.CameraProfiler.RenderTimeInMs;
            }
            // Average over Retry draws, e.g. 5 draws of 4, 6, 5, 5, 5 ms give 5 ms; a Retry of 0
            // skips the loop and divides 0 by 0.
            _gpuTimeInMS /= _scene.Retry;
            // Quads are destroyed before the CPU test so their memory and GC work are not counted
            // in it; the camera and texture stay for Clean.
            _scene.CleanObjects();
            _cpuTimeInMs = CPUBench();
            _benchRunning = false;
            stop.Stop();
            _totalTimeInMs = stop.Elapsed.TotalMilliseconds;
            // The total includes scene building and preloading, but the tier depends only on the
            // averaged GPU time and the CPU time.
            _lastMode = GetModeFromBenchTime((float)_gpuTimeInMS, (float)_cpuTimeInMs);
            if(callback!=null) callback.Invoke(_lastMode);
            if(_debugMode) Logger.Log(GetType().Name,string.Format("Last Bench : GPU({0}ms) + CPU({1}ms) = TOTAL({2}ms) -> {3}",_gpuTimeInMS,_cpuTimeInMs,_totalTimeInMs,_lastMode.ToString()));
        }

        /// <summary>
        /// Clean the benchmark scene and dispose every allocated ressource.
        /// </summary>
        public void Clean()
        {
            if (_scene != null) _scene.Clean();
        }

        /// <summary>
        /// Get the graphics settings mode that should be enabled based on memory usage.
        /// </summary>
        public GraphicsQualityMode GetModeFromMemory(float memory)
        {
            // Checked from Low up: memory too low for Low forces Obsolete, too low for Medium
            // forces Low; a missing target is skipped, not treated as a failure.
            if (_scene.Targets.ContainsKey(GraphicsQualityMode.Low) && !_scene.Targets[GraphicsQualityMode.Low].CanRunTarget(memory))
            {
                return GraphicsQualityMode.Obsolete;
            }
            if (_scene.Targets.ContainsKey(GraphicsQualityMode.Medium) && !_scene.Targets[GraphicsQualityMode.Medium].CanRunTarget(memory))
            {
                return GraphicsQualityMode.Low;
            }
            return GraphicsQualityMode.AutomaticOrDefault;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Get the graphics settings mode that should be enabled based on last benchmark result.
        /// </summary>
        private GraphicsQualityMode GetModeFromBenchTime(float gpuTime, float cpuTime)
        {
            // Tries tiers from best to worst and returns the first whose GPU and CPU limits are
            // both met; if none fits, or none is defined, the result is Obsolete.
            if (_scene.Targets.ContainsKey(GraphicsQualityMode.VeryHigh) && _scene.Targets[GraphicsQualityMode.VeryHigh].CanRunTarget(gpuTime, cpuTime))
            {
                return GraphicsQualityMode.VeryHigh;
            }
            if (_scene.Targets.ContainsKey(GraphicsQualityMode.High) && _scene.Targets[GraphicsQualityMode.High].CanRunTarget(gpuTime, cpuTime))
            {
                return GraphicsQualityMode.High;
            }
            if (_scene.Targets.ContainsKey(GraphicsQualityMode.Medium) && _scene.Targets[GraphicsQualityMode.Medium].CanRunTarget(gpuTime, cpuTime))
            {
                return GraphicsQualityMode.Medium;
            }
            if (_scene.Targets.ContainsKey(GraphicsQualityMode.Low) && _scene.Targets[GraphicsQualityMode.Low].CanRunTarget(gpuTime, cpuTime))
            {
                return GraphicsQualityMode.Low;
            }
            return GraphicsQualityMode.Obsolete;
        }

        /// <summary>
        /// Benchmarking the CPU time by putting matrixs and vector values to benchmark.
        /// </summary>
        /// <returns>The benchmarking time in milliseconds</returns>
        private double CPUBench()
        {
            Stopwatch stop = new Stopwatch();
            stop.Start();
            // Unseeded, so each run gets different matrices; the timing should not depend on the
            // exact values.
            Random rnd = new Random();
            for (int i = 0; i < _scene.CpuIteration; i++)
            {
                var m00 = rnd.NextFloat();
                var m01 = rnd.NextFloat();
                var m02 = rnd.NextFloat();
                var m03 = rnd.NextFloat();

                var m10 = rnd.NextFloat();
                var m11 = rnd.NextFloat();
                var m12 = rnd.NextFloat();
                var m13 = rnd.NextFloat();

                var m20 = rnd.NextFloat();
                var m21 = rnd.NextFloat();
                var m22 = rnd.NextFloat();
                var m23 = rnd.NextFloat();

                var m30 = rnd.NextFloat();
                var m31 = rnd.NextFloat();
                var m32 = rnd.NextFloat();
                var m33 = rnd.NextFloat();

                UnityEngine.Matrix4x4 m = new UnityEngine.Matrix4x4();

                m[0, 0] = m00;
                m[0, 1] = m01;
                m[0, 2] = m02;
                m[0, 3] = m03;

                m[1, 0] = m10;
                m[1, 1] = m11;
                m[1, 2] = m12;
                m[1, 3] = m13;

                m[2, 0] = m20;
                m[2, 1] = m21;
                m[2, 2] = m22;
                m[2, 3] = m23;

                m[3, 0] = m30;
                m[3, 1] = m31;
                m[3, 2] = m32;
                m[3, 3] = m33;

                // Inverts a random 4x4 and transforms a random vector each iteration, giving a
                // fixed amount of float work per CpuIteration.
                UnityEngine.Vector3 vec = m.inverse.PreMultiplyVector(new UnityEngine.Vector3(rnd.NextFloat(), rnd.NextFloat(), rnd.NextFloat()));

                //Another Matrix operation
                Matrix4x4Extensions.SetExactUpIdealForward(ref m, UnityEngine.Vector3.up, vec);
            }
            stop.Stop();
            return stop.Elapsed.TotalMilliseconds;
        }

        #endregion
    }
}
