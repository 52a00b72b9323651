#pragma warning disable 1591

using UnityEngine;

namespace Drasario.Graphics
{
    /// <summary>
    /// Class that define a target QoS by defining a bench threshold matching a graphics settings
    /// </summary>
    [System.Serializable]
    public class BenchTarget
    {
        /// <summary>
        /// The three limits are upper bounds for GPU and CPU time and a lower bound for memory.
        /// </summary>
        [HideInInspector]
        [SerializeField]
        private float _gpuThreshold = 15f;

        [SerializeField]
        [HideInInspector]
        private float _cpuThreshold = 500f;

        [HideInInspector]
        [SerializeField]
        private float _memoryThreshold = 500f;

        public float GpuThreshold
        {
            get { return _gpuThreshold; }
            set { _gpuThreshold = value; }
        }

        public float CpuThreshold
        {
            get { return _cpuThreshold; }
            set { _cpuThreshold = value; }
        }

        public float MemoryThreshold
        {
            get { return _memoryThreshold; }
            set { _memoryThreshold = value; }
        }

        /// <summary>
        /// Define a bench target with a GPU time and CPU time threshold. Those values are then use to interpret bench results
        /// and define the best matching graphics setting for the current hardware.
        /// 
        /// GPU threshold can not be "<= 0" and define the max time the GPU can take to draw a scene.
        /// CPU theshold can not be "<= 0" and define the max time the CPU can use to initialize and call draw command.
        /// Memory threshold can not be "<= 0" and define the max memory needed to load graphics objects (Mesh, Shaders, Textures).
        /// 
        /// If a device does not meet memory threshold, a predefined setting is applied and rendering will not be benchmarked.
        /// On the first launch, rendering is not benchmarked and the first "memory matching" setting is applied.
        /// If an old setting does not have the bench, the render is considered as "first launch" and benchmark is not performed.
        /// 
        /// </summary>
        public BenchTarget(float gpuTime, float cpuTime, float memory)
        {
            _gpuThreshold = gpuTime;
            _cpuThreshold = cpuTime;
            _memoryThreshold = memory;
        }

        public bool CanRunTarget(float gpuTime, float cpuTime)
        {
            // Strict comparisons: a time equal to the threshold fails, e.g. 5 ms GPU does not pass
            // a 5 ms target.
            return (gpuTime < _gpuThreshold && cpuTime < _cpuThreshold);
        }

        public bool CanRunTarget(float memory)
        {
            // Strictly more memory than the threshold is required; with a 1000 threshold, exactly
            // 1000 fails.
            return memory > _memoryThreshold;
        }
    }
}
