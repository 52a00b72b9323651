/*
 * Learns a mapping from a set of 0..1 setting levels to one or more output values with a sigmoid
 * neural network, then answers queries for the current levels. Training samples go in through
 * TryAddData, which reorders each full level array into the model's input order. TryCompute
 * normalizes the stored outputs into 0..1 using the per-output min/max ranges and trains with
 * resilient backpropagation. Every input change recomputes _normalizedOutputs and _outputs,
 * evaluating the network directly when all inputs sit at 0 or all at 1, and averaging five nearby
 * evaluations otherwise. Network weights persist both through SerializationWriter/Reader and, as a
 * byte blob, through Unity's serialization callbacks.
 */
using Drasario.Common;
using Drasario.Neuro;
using Drasario.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Drasario.Vehicle
{
    [Serializable]
    public class LevelingModel : ISerializationCallbackReceiver
    {
        /// <summary>
        /// Upper bound for the loops that walk every DynamicSettingsLevel value from Mass upward,
        /// and so the length those loops expect of full level arrays indexed by enum value.
        /// </summary>
        private const int DynamicSettingsLevelCount = (int)DynamicSettingsLevel.Count;

        /// <summary>
        /// Current input levels, one per level used by the model, in the order given by _levels;
        /// every setter clamps them to 0..1.
        /// </summary>
        private float[] _inputs;

        /// <summary>
        /// Per-output raw value ranges, used to normalize training outputs into 0..1 and to turn
        /// network outputs back into raw values; entry i belongs to network output i.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private float[] _minOutputDataValue;
        [SerializeField]
        [HideInInspector]
        private float[] _maxOutputDataValue;

        /// <summary>
        /// Unity does not serialize the network itself; its weights travel as _networkContent
        /// through OnBeforeSerialize and OnAfterDeserialize.
        /// </summary>
        [NonSerialized]
        private ActivationNetwork _network;
        [NonSerialized]
        private ResilientBackPropagationLearning _networkTeacher;

        /// <summary>
        /// Byte snapshot of the network, refreshed after training and before Unity serializes this
        /// object.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private byte[] _networkContent;

        /// <summary>
        /// Last network outputs in 0..1; _outputs holds the same values mapped back into each
        /// output's min/max range, and subclasses read both.
        /// </summary>
        protected float[] _normalizedOutputs;
        protected float[] _outputs;

        /// <summary>
        /// Training stop criteria; TryCompute assigns these fields directly, so the clamping in the
        /// property setters does not apply to the values passed there.
        /// </summary>
        private float _maxError;
        /// <summary>
        /// Error of the last training epoch, kept through Unity serialization and through the
        /// writer/reader pair.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private float _error;
        private int _minIterationCount;
        private int _maxIterationCount;
        private int _iterationCount;
        private bool _isComputing;
        private bool _restartComputation;

        /// <summary>
        /// Identifiers of stored samples whose model inputs were all exactly 0 or 1, used to reject
        /// duplicates; samples with any other value leave no entry here.
        /// </summary>
        private List<int> _inputDataIdentifiers = new List<int>();
        private List<float[]> _inputDataList = new List<float[]>();
        private List<float[]> _outputDataList = new List<float[]>();

        /// <summary>
        /// Maps each level used by this model to its index in _inputs and in the network's input
        /// vector.
        /// </summary>
        private Dictionary<DynamicSettingsLevel, int> _levels = new Dictionary<DynamicSettingsLevel, int>();

        /// <summary>
        /// Builds the level index map, sizes the inputs from levels and the outputs from the last
        /// entry of neuronsCount, and creates the network and its trainer. A repeated level makes
        /// Dictionary.Add throw, and an empty neuronsCount fails on the index. Example: 7 levels
        /// with neuronsCount 20, 10, 1 give 7 inputs and 1 output.
        /// </summary>
        public LevelingModel(DynamicSettingsLevel[] levels, params int[] neuronsCount)
        {
            int inputCount = levels.Length;

            for (int i = 0; i < levels.Length; i++)
            {
                _levels.Add(levels[i], i);
            }

            _inputs = new float[inputCount];

            int outputCount = neuronsCount[neuronsCount.Length - 1];
            _minOutputDataValue = new float[outputCount];
            _maxOutputDataValue = new float[outputCount];

            _network = new ActivationNetwork(new SigmoidFunction(), inputCount, neuronsCount);
            _networkTeacher = new ResilientBackPropagationLearning(_network);

            _normalizedOutputs = new float[outputCount];
            _outputs = new float[outputCount];
        }

        public LevelingModel(DynamicSettingsLevel[] levels, float[] minOutputDataValue, float[] maxOutputDataValue, params int[] neuronsCount)
            : this(levels, neuronsCount)
        {
            // Copies as many entries as minOutputDataValue holds: an array longer than the output
            // count makes Array.Copy throw, and a shorter one leaves the remaining ranges at 0.
            int length = minOutputDataValue.Length;
            Array.Copy(minOutputDataValue, _minOutputDataValue, length);
            Array.Copy(maxOutputDataValue, _maxOutputDataValue, length);
        }

        public LevelingModel(DynamicSettingsLevel[] levels, SerializationReader reader, params int[] neuronsCount)
            : this(levels, neuronsCount)
        {
            // Deserialize loads the ranges and network state from the stream, so outputs are
            // recomputed afterwards; with every input still 0, this takes the direct, snapped path
            // of ComputeOutputs.
            Deserialize(reader);
            ComputeOutputs();
        }

        /// <summary>
        /// Each level property reads -1 when the model does not use that level; a write clamps to
        /// 0..1 and recomputes outputs only if the level is used, and is otherwise ignored.
        /// </summary>
        public float MassLevel
        {
            get { return GetInput(DynamicSettingsLevel.Mass); }
            set
            {
                if (TrySetInput(DynamicSettingsLevel.Mass, value))
                {
                    ComputeOutputs();
                }
            }
        }

        public float InertiaTensorSizeLevel
        {
            get { return GetInput(DynamicSettingsLevel.InertiaTensorSize); }
            set
            {
                if (TrySetInput(DynamicSettingsLevel.InertiaTensorSize, value))
                {
                    ComputeOutputs();
                }
            }
        }

        public float EngineRpmLevel
        {
            get { return GetInput(DynamicSettingsLevel.EngineRpm); }
            set
            {
                if (TrySetInput(DynamicSettingsLevel.EngineRpm, value))
                {
                    ComputeOutputs();
                }
            }
        }

        public float EngineLowRpmTorqueCurveLevel
        {
            get { return GetInput(DynamicSettingsLevel.EngineLowRpmTorqueCurve); }
            set
            {
                if (TrySetInput(DynamicSettingsLevel.EngineLowRpmTorqueCurve, value))
                {
                    ComputeOutputs();
                }
            }
        }

        public float EngineHighRpmTorqueCurveLevel
        {
            get { return GetInput(DynamicSettingsLevel.EngineHighRpmTorqueCurve); }
            set
            {
                if (TrySetInput(DynamicSettingsLevel.EngineHighRpmTorqueCurve, value))
                {
                    ComputeOutputs();
                }
            }
        }

        public float GearBoxEfficiencyLevel
        {
            get { return GetInput(DynamicSettingsLevel.GearBoxEfficiency); }
            set
            {
                if (TrySetInput(DynamicSettingsLevel.GearBoxEfficiency, value))
                {
                    ComputeOutputs();
                }
            }
        }

        public float GearBoxShiftingLevel
        {
            get { return GetInput(DynamicSettingsLevel.GearBoxShifting); }
            set
            {
                if (TrySetInput(DynamicSettingsLevel.GearBoxShifting, value))
                {
                    ComputeOutputs();
                }
            }
        }

        public float LateralFrictionLevel
        {
            get { return GetInput(DynamicSettingsLevel.LateralFriction); }
            set
            {
                if (TrySetInput(DynamicSettingsLevel.LateralFriction, value))
                {
                    ComputeOutputs();
                }
            }
        }

        public float LongitudinalFrictionLevel
        {
            get { return GetInput(DynamicSettingsLevel.LongitudinalFriction); }
            set
            {
                if (TrySetInput(DynamicSettingsLevel.LongitudinalFriction, value))
                {
                    ComputeOutputs();
                }
            }
        }

        public float DriftToLongitudinalBoostLevel
        {
            get { return GetInput(DynamicSettingsLevel.DriftToLongitudinalBoost); }
            set
            {
                if (TrySetInput(DynamicSettingsLevel.DriftToLongitudinalBoost, value))
                {
                    ComputeOutputs();
                }
            }
        }

        public float BrakingLevel
        {
            get { return GetInput(DynamicSettingsLevel.Braking); }
            set
            {
                if (TrySetInput(DynamicSettingsLevel.Braking, value))
                {
                    ComputeOutputs();
                }
            }
        }

        public float KersLevel
        {
            get { return GetInput(DynamicSettingsLevel.Kers); }
            set
            {
                if (TrySetInput(DynamicSettingsLevel.Kers, value))
                {
                    ComputeOutputs();
                }
            }
        }

        public float AeroDampingLevel
        {
            get { return GetInput(DynamicSettingsLevel.AeroDamping); }
            set
            {
                if (TrySetInput(DynamicSettingsLevel.AeroDamping, value))
                {
                    ComputeOutputs();
                }
            }
        }

        public float AeroLateralDampingLevel
        {
            get { return GetInput(DynamicSettingsLevel.AeroLateralDamping); }
            set
            {
                if (TrySetInput(DynamicSettingsLevel.AeroLateralDamping, value))
                {
                    ComputeOutputs();
                }
            }
        }

        public float AeroLoadLevel
        {
            get { return GetInput(DynamicSettingsLevel.AeroLoad); }
            set
            {
                if (TrySetInput(DynamicSettingsLevel.AeroLoad, value))
                {
                    ComputeOutputs();
                }
            }
        }

        public float AeroGroundLoadLevel
        {
            get { return GetInput(DynamicSettingsLevel.AeroGroundLoad); }
            set
            {
                if (TrySetInput(DynamicSettingsLevel.AeroGroundLoad, value))
                {
                    ComputeOutputs();
                }
            }
        }

        public float WearLevel
        {
            get { return GetInput(DynamicSettingsLevel.Wear); }
            set
            {
                if (TrySetInput(DynamicSettingsLevel.Wear, value))
                {
                    ComputeOutputs();
                }
            }
        }

        /// <summary>
        /// Mean of all inputs. Setting it clamps the value once, writes it to every input and
        /// recomputes; 0 or 1 here puts ComputeOutputs on its direct path.
        /// </summary>
        public float Level
        {
            get { return ListExtensions.Sum(_inputs) / _inputs.Length; }
            set
            {
                float level = Mathf.Clamp01(value);
                for (int i = 0; i < _inputs.Length; i++)
                {
                    _inputs[i] = level;
                }
                ComputeOutputs();
            }
        }

        public int OutputCount
        {
            get { return _outputs.Length; }
        }

        public float MaxError
        {
            get { return _maxError; }
            set { _maxError = Mathf.Max(0f, value); }
        }

        public float Error
        {
            get { return _error; }
        }

        public int MinIterationCount
        {
            get { return _minIterationCount; }
            set { _minIterationCount = Math.Max(0, value); }
        }

        public int MaxIterationCount
        {
            get { return _maxIterationCount; }
            set { _maxIterationCount = Math.Max(0, value); }
        }

        public float IterationCount
        {
            get { return _iterationCount; }
        }

        /// <summary>
        /// Checked after each training epoch; clearing it while TryCompute runs ends training after
        /// the current epoch.
        /// </summary>
        public bool IsComputing
        {
            get { return _isComputing; }
            set { _isComputing = value; }
        }

        [ShowSubObjects]
        public ResilientBackPropagationLearning NetworkTeacher
        {
            get { return _networkTeacher; }
            set { _networkTeacher = value; }
        }

        /// <summary>
        /// Checked after each epoch; when set, TryCompute clears it, re-randomizes the weights and
        /// starts the iteration count again from 0.
        /// </summary>
        public bool RestartComputation
        {
            get { return _restartComputation; }
            set { _restartComputation = value; }
        }

        /// <summary>
        /// Access by input index in _levels order. Unlike the named properties, an out-of-range
        /// index throws instead of being ignored, and every write recomputes the outputs.
        /// </summary>
        [HideInInspector]
        public float this[int index]
        {
            get { return _inputs[index]; }
            set
            {
                _inputs[index] = Mathf.Clamp01(value);
                ComputeOutputs();
            }
        }

        /// <summary>
        /// Releases the lists, arrays, network and trainer. Afterwards the level properties, Level
        /// and every computation dereference null, so the object cannot be used again.
        /// </summary>
        public virtual void Destroy()
        {
            if (_inputDataIdentifiers != null)
            {
                _inputDataIdentifiers.Clear();
                _inputDataIdentifiers = null;
            }

            if (_inputDataList != null)
            {
                _inputDataList.Clear();
                _inputDataList = null;
            }

            if (_outputDataList != null)
            {
                _outputDataList.Clear();
                _outputDataList = null;
            }

            if (_levels != null)
            {
                _levels.Clear();
                _levels = null;
            }

            _inputs = null;
            _minOutputDataValue = null;
            _maxOutputDataValue = null;

            if (_network != null)
            {
                _network.Destroy();
                _network = null;
            }

            if (_networkTeacher != null)
            {
                _networkTeacher.Destroy();
                _networkTeacher = null;
            }

            _networkContent = null;
            _normalizedOutputs = null;
            _outputs = null;
        }

        /// <summary>
        /// The -1 marker for an unused level lies outside the 0..1 range that real inputs keep.
        /// </summary>
        private float GetInput(DynamicSettingsLevel level)
        {
            int index;
            if (!_levels.TryGetValue(level, out index))
            {
                return -1f;
            }
            return _inputs[index];
        }

        /// <summary>
        /// Tells callers whether a used level was written, so they recompute only then;
        /// recomputation follows even when the clamped value equals the old one.
        /// </summary>
        private bool TrySetInput(DynamicSettingsLevel level, float input)
        {
            int index;
            if (!_levels.TryGetValue(level, out index))
            {
                return false;
            }
            _inputs[index] = Mathf.Clamp01(input);
            return true;
        }

        /// <summary>
        /// Takes a full array indexed by DynamicSettingsLevel value and returns the model's inputs
        /// in _levels order. It also builds an identifier over the used levels in enum order: bit k
        /// is set when the k-th such level is exactly 1, stays clear when it is exactly 0, and any
        /// other value makes the identifier -1. Example: seven levels reading 1, 0, 1, 0, 0, 0, 0
        /// give 1 + 4 = 5, while a single 0.5 gives -1.
        /// </summary>
        private float[] ConvertInputData(float[] inputData, out int inputDataIdentifier)
        {
            int bitIndex = 0;
            inputDataIdentifier = 0;
            float[] convertedData = new float[_levels.Count];

            for (int levelIndex = (int)DynamicSettingsLevel.Mass; levelIndex < DynamicSettingsLevelCount; levelIndex++)
            {
                DynamicSettingsLevel level = (DynamicSettingsLevel)levelIndex;
                int index;
                if (_levels.TryGetValue(level, out index))
                {
                    float value = inputData[levelIndex];
                    convertedData[index] = value;

                    if (bitIndex != -1)
                    {
                        if (value == 1f)
                        {
                            inputDataIdentifier += 1 << bitIndex;
                        }
                        else if (value != 0f)
                        {
                            // With bitIndex at -1, both the bit counting and further identifier
                            // updates stop for the rest of the loop.
                            bitIndex = -1;
                            inputDataIdentifier = -1;
                        }

                        if (bitIndex != -1)
                        {
                            bitIndex++;
                        }
                    }
                }
            }

            return convertedData;
        }

        /// <summary>
        /// Stores one training sample and returns false when its all-binary input pattern is
        /// already stored. Identifier -1 is never added to the list, so samples with intermediate
        /// values are always accepted, even repeated ones. The output array is kept by reference,
        /// while the input is a fresh converted array.
        /// </summary>
        public bool TryAddData(float[] inputData, float[] outputData)
        {
            int inputDataIdentifier;
            inputData = ConvertInputData(inputData, out inputDataIdentifier);

            if (_inputDataIdentifiers.Contains(inputDataIdentifier))
            {
                return false;
            }

            if (inputDataIdentifier != -1)
            {
                _inputDataIdentifiers.Add(inputDataIdentifier);
            }

            _inputDataList.Add(inputData);
            _outputDataList.Add(outputData);
            return true;
        }

        /// <summary>
        /// Passes each stored raw output through ClampedIntervalLerp from its per-output min/max
        /// range onto 0..1, which gives the sigmoid network targets it can approach;
        /// ConvertNormalizedOutputs makes the reverse call.
        /// </summary>
        public float[][] ComputeNormalizedOutputData()
        {
            List<float[]> normalizedOutputData = new List<float[]>();

            foreach (float[] outputData in _outputDataList)
            {
                float[] normalizedData = new float[outputData.Length];
                for (int i = 0; i < normalizedData.Length; i++)
                {
                    normalizedData[i] = Utils.ClampedIntervalLerp(outputData[i], _minOutputDataValue[i], _maxOutputDataValue[i], 0f, 1f);
                }
                normalizedOutputData.Add(normalizedData);
            }

            return normalizedOutputData.ToArray();
        }

        /// <summary>
        /// Trains from fresh Nguyen-Widrow random weights on all stored samples. The loop runs at
        /// least one epoch, then stops when IsComputing was cleared, when the error is at most
        /// maxError after at least minIterationCount epochs, or when maxIterationCount epochs are
        /// reached. Example: with maxError 0.01, min 100 and max 1000, an error of 0.005 at epoch
        /// 50 keeps training going, and it ends at epoch 100 if the error is still at or below
        /// 0.01.
        /// </summary>
        public bool TryCompute(float maxError, int minIterationCount, int maxIterationCount)
        {
            _maxError = maxError;
            _error = 0f;
            _minIterationCount = minIterationCount;
            _maxIterationCount = maxIterationCount;
            _iterationCount = 0;

            NguyenWidrow initializer = new NguyenWidrow(_network);
            initializer.Randomize();

            float[][] inputData = _inputDataList.ToArray();
            float[][] outputData = ComputeNormalizedOutputData();

            _isComputing = true;

            ValueRecorder errorRecorder = new ValueRecorder(1f, 0.1f);

            do
            {
                float error = _networkTeacher.RunEpoch(inputData, outputData);
                errorRecorder.AddValue(error);

                _error = error;
                _iterationCount++;

                if (_restartComputation)
                {
                    _restartComputation = false;
                    initializer.Randomize();
                    // MaxValue keeps the stop test from passing on the epoch that triggered the
                    // restart.
                    _error = float.MaxValue;
                    _iterationCount = 0;
                }

                if (!_isComputing || (_error <= _maxError && _iterationCount >= _minIterationCount))
                {
                    break;
                }
            }
            while (_iterationCount < _maxIterationCount);

            // Outputs for the current inputs are refreshed with the trained weights, and the
            // weights are then saved into _networkContent.
            ComputeOutputs();

            _networkContent = _network.GetContent();
            _isComputing = false;
            return true;
        }

        /// <summary>
        /// Repeats TryCompute until it returns true; TryCompute returns true at the end of its run,
        /// so this trains once.
        /// </summary>
        public void Compute(float maxError, int minIterationCount, int maxIterationCount)
        {
            while (!TryCompute(maxError, minIterationCount, maxIterationCount))
            {
            }
        }

        /// <summary>
        /// Runs the network and, when the inputs average exactly 0 or 1 (all at 0 or all at 1,
        /// since inputs stay within 0..1), snaps the outputs: any output below 0.5 sets all of them
        /// to 0, otherwise any above 0.5 sets all of them to 1. Example: {0.3, 0.9} becomes {0, 0},
        /// {0.6, 0.9} becomes {1, 1}, and {0.5, 0.5} is left as is.
        /// </summary>
        private float[] ComputeNormalizedOutputs(float[] inputs)
        {
            float[] outputs = _network.Compute(inputs);
            float averageInput = ListExtensions.Sum(inputs) / inputs.Length;

            if (averageInput == 0f || averageInput == 1f)
            {
                if (Enumerable.Min(outputs) < 0.5f)
                {
                    for (int i = 0; i < outputs.Length; i++)
                    {
                        outputs[i] = 0f;
                    }
                }
                else if (Enumerable.Max(outputs) > 0.5f)
                {
                    for (int i = 0; i < outputs.Length; i++)
                    {
                        outputs[i] = 1f;
                    }
                }
            }

            return outputs;
        }

        private void ConvertNormalizedOutputs(float[] normalizedOutputs, ref float[] outputs)
        {
            for (int i = 0; i < outputs.Length; i++)
            {
                outputs[i] = Utils.ClampedIntervalLerp(normalizedOutputs[i], 0f, 1f, _minOutputDataValue[i], _maxOutputDataValue[i]);
            }
        }

        /// <summary>
        /// Copies the normalized values into _normalizedOutputs, converts the same array in place
        /// to raw values and makes it the new _outputs array, so a reference taken to the old
        /// _outputs array no longer follows updates.
        /// </summary>
        private void ComputeOutputs(float[] inputs)
        {
            float[] outputs = ComputeNormalizedOutputs(inputs);
            Array.Copy(outputs, _normalizedOutputs, outputs.Length);
            ConvertNormalizedOutputs(outputs, ref outputs);
            _outputs = outputs;
        }

        /// <summary>
        /// Smooths the network response by averaging five evaluations: inputs scaled by 1 - d/2, 1
        /// + d/2, 1 - d and 1 + d, each clamped to 0..1, plus the unscaled inputs; the sum is
        /// multiplied by 0.2. With d = 0.2, an input of 0.9 is evaluated at 0.81, 0.99, 0.72, 1
        /// (from 1.08) and 0.9. The averaged array replaces _normalizedOutputs, and the raw values
        /// are written into the existing _outputs array.
        /// </summary>
        private void ComputeAverageOutputs(float inputDeviation)
        {
            float[] deviatedInputs = new float[_inputs.Length];
            float halfDeviation = 0.5f * inputDeviation;
            float factor = 1f - halfDeviation;

            for (int i = 0; i < deviatedInputs.Length; i++)
            {
                deviatedInputs[i] = Mathf.Min(1f, _inputs[i] * factor);
            }
            float[] averageOutputs = ComputeNormalizedOutputs(deviatedInputs);

            factor = 1f + halfDeviation;
            for (int i = 0; i < deviatedInputs.Length; i++)
            {
                deviatedInputs[i] = Mathf.Min(1f, _inputs[i] * factor);
            }
            Utils.AddArrays(averageOutputs, ComputeNormalizedOutputs(deviatedInputs), ref averageOutputs);

            factor = 1f - inputDeviation;
            for (int i = 0; i < deviatedInputs.Length; i++)
            {
                deviatedInputs[i] = Mathf.Max(0f, _inputs[i] * factor);
            }
            Utils.AddArrays(averageOutputs, ComputeNormalizedOutputs(deviatedInputs), ref averageOutputs);

            factor = 1f + inputDeviation;
            for (int i = 0; i < deviatedInputs.Length; i++)
            {
                deviatedInputs[i] = Mathf.Min(1f, _inputs[i] * factor);
            }
            Utils.AddArrays(averageOutputs, ComputeNormalizedOutputs(deviatedInputs), ref averageOutputs);

            Utils.AddArrays(averageOutputs, ComputeNormalizedOutputs(_inputs), ref averageOutputs);
            Utils.ScaleArray(0.2f, averageOutputs, ref averageOutputs);

            _normalizedOutputs = averageOutputs;
            ConvertNormalizedOutputs(averageOutputs, ref _outputs);
        }

        /// <summary>
        /// All-0 or all-1 inputs are evaluated directly so that the snapping in
        /// ComputeNormalizedOutputs yields exact end results; scaled neighbours of all-1 inputs,
        /// such as 1 × 0.9 = 0.9, would no longer be snapped and would blur them.
        /// </summary>
        private void ComputeOutputs()
        {
            float level = Level;
            if (level == 0f || level == 1f)
            {
                ComputeOutputs(_inputs);
                return;
            }
            ComputeAverageOutputs(0.2f);
        }

        /// <summary>
        /// Reads a full level array indexed by enum value and writes only the levels this model
        /// uses. It recomputes once at the end if any level was written, even when no value
        /// changed.
        /// </summary>
        public void SetLevels(DynamicSettings dynamicSettings)
        {
            float[] levels = dynamicSettings.Levels;
            bool changed = false;

            for (int levelIndex = (int)DynamicSettingsLevel.Mass; levelIndex < DynamicSettingsLevelCount; levelIndex++)
            {
                if (TrySetInput((DynamicSettingsLevel)levelIndex, levels[levelIndex]))
                {
                    changed = true;
                }
            }

            if (changed)
            {
                ComputeOutputs();
            }
        }

        /// <summary>
        /// Write order must match Deserialize: min ranges, max ranges, network, error.
        /// </summary>
        public void Serialize(SerializationWriter writer)
        {
            writer.Write(_minOutputDataValue);
            writer.Write(_maxOutputDataValue);
            _network.Serialize(writer);
            writer.Write(_error);
        }

        /// <summary>
        /// Replaces the range arrays with whatever lengths the stream holds and does not recompute
        /// outputs; the reader constructor does that afterwards.
        /// </summary>
        public void Deserialize(SerializationReader reader)
        {
            _minOutputDataValue = reader.ReadSingleArray();
            _maxOutputDataValue = reader.ReadSingleArray();
            _network.Deserialize(reader);
            _error = reader.ReadSingle();
        }

        /// <summary>
        /// Unity skips the non-serialized network, so its state is captured as bytes before
        /// serialization and loaded back from them after deserialization.
        /// </summary>
        public void OnBeforeSerialize()
        {
            _networkContent = _network.GetContent();
        }

        /// <summary>
        /// Loads the bytes into the existing _network instance, so that instance must already exist
        /// at this point.
        /// </summary>
        public void OnAfterDeserialize()
        {
            _network.Deserialize(_networkContent);
        }
    }
}
