/*
 * Measures a vehicle's straight-line acceleration, top speed and braking over many
 * dynamic-settings combinations, then fits a max-velocity model from the results. TryExtractData
 * runs the measures one after another: the current settings, then a sequential sweep, then random
 * combinations. Before each measure it writes _dynamicSettings and blocks until Update, raised by
 * the dynamics event, copies it into Dynamics. It then starts the nested TelemetryDataExtractor
 * and polls until that run ends. Start snapshots the level coefficient and settings that Stop
 * later restores, and Stop refuses to run while the model is being computed.
 */
using Drasario.Common;
using Drasario.Neuro;
using Drasario.Serialization;
using Drasario.Vehicle;
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace Drasario.Vehicle
{
    /// <summary>
    /// Owns a nested TelemetryDataExtractor that performs every single run; this class only chooses
    /// settings, collects the results and builds the model.
    /// </summary>
    public class LevelingDataExtractor : BaseDataExtractor
    {
        private Brain _brain;
        private TelemetryDataExtractor _telemetryDataExtractor;
        /// <summary>
        /// Snapshot taken in Start and written back to Dynamics in Stop.
        /// </summary>
        private float _levelCoefficient;
        /// <summary>
        /// Settings Dynamics had at Start; Stop puts them back once extraction ends.
        /// </summary>
        private DynamicSettings _initialDynamicSettings;
        /// <summary>
        /// Handoff flag: the extraction side sets it and waits, and Update applies _dynamicSettings
        /// and clears it.
        /// </summary>
        private bool _applyDynamicSettings;

        private ThreadSafeRandom _random = new ThreadSafeRandom();
        /// <summary>
        /// Scratch settings reused for every measure; each step changes its levels before asking
        /// Update to apply it.
        /// </summary>
        private DynamicSettings _dynamicSettings = new DynamicSettings(0.0f);

        private int _steeringAngleStepCount = 20;
        private float _maxVelocityVariationInCurveMeasure = 0.1f;
        private float _maxCurvatureRadiusVariationInCurveMeasure = 0.1f;

        private float _maxElapsedTime = 30.0f;
        private float _minValidMeasureTime = 5.0f;

        private bool _extractCurrentLevelingData;
        /// <summary>
        /// Stays LevelingData.Default until a current measure succeeds; a failed measure also sets
        /// it back to Default through the out parameter.
        /// </summary>
        private LevelingData _currentLevelingData = Drasario.Vehicle.LevelingData.Default;

        private bool _extractSequentialLevelingData = true;
        /// <summary>
        /// Set to -1 in Start, then raised on a 0 to 100 scale as the sequential sweep progresses.
        /// </summary>
        private float _sequentialLevelingDataPercentage;

        private bool _extractRandomLevelingData = true;
        private int _maxRandomCombinationCount = 300;
        /// <summary>
        /// Reset only in Start, so the random loop counts up from zero on each run.
        /// </summary>
        private int _randomCombinationCount;
        private float _randomLevelingDataPercentage;

        private List<LevelingData> _levelingData = new List<LevelingData>();
        /// <summary>
        /// Record measured with every level at 0; with _maxLevelingData it bounds the model's
        /// output range.
        /// </summary>
        private LevelingData _minLevelingData;
        private LevelingData _maxLevelingData;

        private float _modelComputationMaxError = 0.001f;
        private int _modelComputationMinIterationCount = 100000;
        private int _modelComputationMaxIterationCount = 1000000;
        /// <summary>
        /// -1 before computing, 0 while Compute runs, and 1 when it is done; Stop reads this to
        /// avoid stopping mid-computation.
        /// </summary>
        private float _modelComputationPercentage;
        private LevelingMaxVelocityModel _levelingMaxVelocityModel = new LevelingMaxVelocityModel();

        public LevelingDataExtractor(Dynamics dynamics) : base(dynamics)
        {
            _brain = dynamics.Brain;

            // Each measure in this class is delegated to this extractor, which is started and
            // polled in TryExtractLinearMeasure.
            _telemetryDataExtractor = new TelemetryDataExtractor(dynamics, true);

            // Update is driven by this subscription; Destroy removes it.
            dynamics.EventHandler += HandleDynamicsCoreEvent;
        }

        public override bool IsMotionAppliedToPhysX
        {
            get => base.IsMotionAppliedToPhysX;

            set
            {
                // Forwarded so the nested extractor runs in the same mode as this one.
                base.IsMotionAppliedToPhysX = value;
                _telemetryDataExtractor.IsMotionAppliedToPhysX = value;
            }
        }

        public override bool IsRealTimeComputing
        {
            get => base.IsRealTimeComputing;

            set
            {
                // Kept in step with the nested extractor for the same reason as
                // IsMotionAppliedToPhysX.
                base.IsRealTimeComputing = value;
                _telemetryDataExtractor.IsRealTimeComputing = value;
            }
        }

        [ShowSubObjects]
        public TelemetryDataExtractor TelemetryDataExtractor => _telemetryDataExtractor;

        public int SteeringAngleStepCount
        {
            get => _steeringAngleStepCount;
            // Clamped to at least 1.
            set => _steeringAngleStepCount = Math.Max(1, value);
        }

        public float MaxVelocityVariationInCurveMeasure
        {
            get => _maxVelocityVariationInCurveMeasure;
            set => _maxVelocityVariationInCurveMeasure = Math.Max(0.0f, value);
        }

        public float MaxCurvatureRadiusVariationInCurveMeasure
        {
            get => _maxCurvatureRadiusVariationInCurveMeasure;
            set => _maxCurvatureRadiusVariationInCurveMeasure = Math.Max(0.0f, value);
        }

        public float MaxElapsedTime
        {
            get => _maxElapsedTime;
            set => _maxElapsedTime = Math.Max(0.0f, value);
        }

        public float MinValidMeasureTime
        {
            get => _minValidMeasureTime;
            set => _minValidMeasureTime = Math.Max(0.0f, value);
        }

        public bool ExtractCurrentLevelingData
        {
            get => _extractCurrentLevelingData;
            set => _extractCurrentLevelingData = value;
        }

        [ShowSubObjects]
        public LevelingData CurrentLevelingData => _currentLevelingData;

        public bool ExtractSequentialLevelingData
        {
            get => _extractSequentialLevelingData;
            set => _extractSequentialLevelingData = value;
        }

        public float SequentialLevelingDataPercentage => _sequentialLevelingDataPercentage;

        public bool ExtractRandomLevelingData
        {
            get => _extractRandomLevelingData;
            set => _extractRandomLevelingData = value;
        }

        public int MaxRandomCombinationCount
        {
            get => _maxRandomCombinationCount;
            // At 0 the random phase adds nothing: 100 / 0 gives float infinity, but the loop never
            // runs, so that value is never used.
            set => _maxRandomCombinationCount = Mathf.Max(0, value);
        }

        public float RandomLevelingDataPercentage => _randomLevelingDataPercentage;

        /// <summary>
        /// ToArray returns a snapshot, so callers cannot change the internal list.
        /// </summary>
        public LevelingData[] LevelingData => _levelingData.ToArray();

        public float ModelComputationMaxError
        {
            get => _modelComputationMaxError;
            set => _modelComputationMaxError = Mathf.Max(0.0f, value);
        }

        public int ModelComputationMinIterationCount
        {
            get => _modelComputationMinIterationCount;
            set => _modelComputationMinIterationCount = Math.Max(0, value);
        }

        public int ModelComputationMaxIterationCount
        {
            get => _modelComputationMaxIterationCount;
            set => _modelComputationMaxIterationCount = Math.Max(0, value);
        }

        public float ModelComputationPercentage => _modelComputationPercentage;

        [ShowSubObjects]
        public LevelingMaxVelocityModel LevelingMaxVelocityModel => _levelingMaxVelocityModel;

        /// <summary>
        /// Destroys the owned helpers before base.Destroy, while Dynamics is still reachable for
        /// unsubscribing.
        /// </summary>
        public override void Destroy()
        {
            _brain = null;


            if (_random != null)
            {
                _random.Destroy();
                _random = null;
            }

            if (_telemetryDataExtractor != null)
            {
                _telemetryDataExtractor.Destroy();
                _telemetryDataExtractor = null;
            }

            if (Dynamics != null)
            {
                Dynamics.EventHandler -= HandleDynamicsCoreEvent;
            }

            _initialDynamicSettings = null;
            _dynamicSettings = null;

            // LevelingData.Default, kept while no current data is measured, is shared: it is not destroyed.
            if (_currentLevelingData != null && _currentLevelingData != Drasario.Vehicle.LevelingData.Default)
            {
                _currentLevelingData.Destroy();
            }
            _currentLevelingData = null;

            if (_levelingData != null)
            {
                // Every measured record, including the min and max entries added to this list, is
                // destroyed here; this is why the min and max fields below are only set to null.
                foreach (LevelingData levelingData in _levelingData)
                {
                    levelingData.Destroy();
                }

                _levelingData.Clear();
                _levelingData = null;
            }

            _minLevelingData = null;
            _maxLevelingData = null;

            if (_levelingMaxVelocityModel != null)
            {
                _levelingMaxVelocityModel.Destroy();
                _levelingMaxVelocityModel = null;
            }

            base.Destroy();
        }

        /// <summary>
        /// Only Update events are handled; other event types are ignored.
        /// </summary>
        private void HandleDynamicsCoreEvent(object sender, EventType eventType)
        {
            if (eventType == EventType.Update)
            {
                Update();
            }
        }

        /// <summary>
        /// Builds the union of the input levels of the acceleration, max-velocity and braking
        /// models, in that order, with no duplicates. For example, Mass appears in both the
        /// acceleration and braking lists but is added once. Its length sets how many sequential
        /// measures are run.
        /// </summary>
        private DynamicSettingsLevel[] GetLevelingModelLevels()
        {
            List<DynamicSettingsLevel> levels = new List<DynamicSettingsLevel>();

            levels.AddRange(LevelingAccelerationModel.Levels);

            foreach (DynamicSettingsLevel level in Drasario.Vehicle.LevelingMaxVelocityModel.Levels)
            {
                if (levels.Contains(level) == false)
                {
                    levels.Add(level);
                }
            }

            foreach (DynamicSettingsLevel level in LevelingBrakingModel.Levels)
            {
                if (levels.Contains(level) == false)
                {
                    levels.Add(level);
                }
            }

            return levels.ToArray();
        }

        /// <summary>
        /// Returns only after Update has assigned _dynamicSettings to Dynamics. The next measure
        /// therefore runs on the new settings. The check is repeated every 100 ms.
        /// </summary>
        private void ApplyDynamicSettings()
        {
            _applyDynamicSettings = true;

            while (_applyDynamicSettings)
            {
                Thread.Sleep(100);
            }
        }

        private void ApplyRandomDynamicSettings(DynamicSettingsLevel[] levels)
        {
            foreach (DynamicSettingsLevel level in levels)
            {
                // Next(4) is divided by 3, so results 0 to 3 map to 0, 1/3, 2/3 and 1, the same
                // steps the sequential sweep uses.
                _dynamicSettings[level] = _random.Next(4) / 3.0f;
            }

            ApplyDynamicSettings();
        }

        /// <summary>
        /// Starts one telemetry run and waits, checking every 100 ms, until it is no longer
        /// started. The run counts as a success only if the extractor reports itself completed, so
        /// a stopped or aborted run returns false with both outputs null.
        /// </summary>
        private bool TryExtractLinearMeasure(out TelemetryAccelerationData accelerationData, out TelemetryBrakingData brakingData)
        {
            _telemetryDataExtractor.Start(false);

            while (_telemetryDataExtractor.IsStarted)
            {
                Thread.Sleep(100);
            }

            if (_telemetryDataExtractor.IsCompleted == false)
            {
                accelerationData = null;
                brakingData = null;
                return false;
            }

            accelerationData = _telemetryDataExtractor.AccelerationData;
            brakingData = _telemetryDataExtractor.BrakingData;

            return true;
        }

        /// <summary>
        /// Each simulation step drives the controls from the brain's controller outputs, with the
        /// hand brake always released. If the car is airborne, its motion is reset so the measure
        /// stays on the ground. The base step runs last.
        /// </summary>
        protected override bool TrySimulate()
        {
            if (_brain.TryUpdateControllers(Dynamics.TimeStep))
            {
                Dynamics.Engine.PedalPosition = _brain.EnginePedalPosition;

                Dynamics.BrakingControl.HandBrakePosition = 0.0f;
                Dynamics.BrakingControl.PedalPosition = _brain.BrakingControlPedalPosition;

                Dynamics.SetSteeringControlPosition(_brain.SteeringControlPosition);
            }

            if (Dynamics.IsOnAir)
            {
                ResetDynamicsMotion();
            }

            return base.TrySimulate();
        }

        /// <summary>
        /// Returns LevelingData.Default on failure; on success it returns a new record pairing the
        /// settings in force with the measured times, top speed and braking distances.
        /// </summary>
        private bool TryExtractLevelingData(float curveDataVelocityCommand, out LevelingData levelingData)
        {
            bool isExtracted = TryExtractLinearMeasure(out TelemetryAccelerationData accelerationData,
                                                       out TelemetryBrakingData brakingData);
            if (isExtracted == false)
            {
                levelingData = Drasario.Vehicle.LevelingData.Default;
                return false;
            }

            levelingData = new LevelingData();

            // Cloned so the stored record does not follow later changes to the settings, which are
            // reused for every measure.
            levelingData.DynamicSettings = Dynamics.DynamicSettings.Clone();

            levelingData.TimeTo100Kmph = accelerationData.TimeTo100Kmph;
            levelingData.TimeTo60Mph = accelerationData.TimeTo60Mph;
            levelingData.MaxVelocityInKmph = accelerationData.MaxVelocityInKmph;

            levelingData.BrakingDistanceFrom100Kmph = brakingData.DistanceFrom100Kmph;
            levelingData.BrakingDistanceFrom60Mph = brakingData.DistanceFrom60Mph;

            return true;
        }

        /// <summary>
        /// Same measure as above, but it appends the result to _levelingData, which later feeds the
        /// model.
        /// </summary>
        private bool TryExtractLevelingData(float curveDataVelocityCommand)
        {
            bool isExtracted = TryExtractLevelingData(curveDataVelocityCommand, out LevelingData levelingData);
            if (isExtracted == false)
            {
                return false;
            }

            _levelingData.Add(levelingData);

            return true;
        }

        /// <summary>
        /// Returns true when disabled so that the &amp;&amp; chain in TryExtractData goes on to the
        /// next phase.
        /// </summary>
        private bool TryExtractCurrentLevelingData(float curveDataVelocityCommand)
        {
            if (_extractCurrentLevelingData == false)
            {
                return true;
            }

            return TryExtractLevelingData(curveDataVelocityCommand, out _currentLevelingData);
        }

        /// <summary>
        /// Measures all levels at 0, 1/3, 2/3 and 1, then each level alone at 1/3, at 2/3 and at 1,
        /// which is 4 + 3 × levels.Length measures. For example, 10 levels give 34 measures, each
        /// raising the percentage by 100/34 ≈ 2.94. The first failure aborts the sweep.
        /// </summary>
        private bool TryExtractSequentialLevelingData(float curveDataVelocityCommand, DynamicSettingsLevel[] levels)
        {
            if (_extractSequentialLevelingData == false)
            {
                return true;
            }

            int sequentialLevelingDataCount = 0;
            float sequentialDataPercentageVariation = 100.0f / (4 + 3 * levels.Length);

            // The all-zero measure is kept as _minLevelingData and also added to the list.
            _dynamicSettings.Level = 0.0f;
            ApplyDynamicSettings();

            bool isExtracted = TryExtractLevelingData(curveDataVelocityCommand, out LevelingData minLevelingData);
            if (isExtracted == false)
            {
                return false;
            }

            _minLevelingData = minLevelingData;

            _levelingData.Add(minLevelingData);

            _sequentialLevelingDataPercentage = ++sequentialLevelingDataCount * sequentialDataPercentageVariation;


            _dynamicSettings.Level = 0.33333334f;
            ApplyDynamicSettings();

            isExtracted = TryExtractLevelingData(curveDataVelocityCommand);
            if (isExtracted == false)
            {
                return false;
            }

            _sequentialLevelingDataPercentage = ++sequentialLevelingDataCount * sequentialDataPercentageVariation;


            _dynamicSettings.Level = 0.6666667f;
            ApplyDynamicSettings();

            isExtracted = TryExtractLevelingData(curveDataVelocityCommand);
            if (isExtracted == false)
            {
                return false;
            }

            _sequentialLevelingDataPercentage = ++sequentialLevelingDataCount * sequentialDataPercentageVariation;


            // The all-one measure is kept as _maxLevelingData; the model needs both bounds.
            _dynamicSettings.Level = 1.0f;
            ApplyDynamicSettings();

            isExtracted = TryExtractLevelingData(curveDataVelocityCommand, out LevelingData maxLevelingData);
            if (isExtracted == false)
            {
                return false;
            }

            _maxLevelingData = maxLevelingData;

            _levelingData.Add(maxLevelingData);

            _sequentialLevelingDataPercentage = ++sequentialLevelingDataCount * sequentialDataPercentageVariation;


            // The next three loops each go through every level once, at 1/3, then 2/3, then 1.
            foreach (DynamicSettingsLevel level in levels)
            {
                _dynamicSettings.SetSingleLevel(level, 0.33333334f);
                ApplyDynamicSettings();

                isExtracted = TryExtractLevelingData(curveDataVelocityCommand);
                if (isExtracted == false)
                {
                    return false;
                }

                _sequentialLevelingDataPercentage = ++sequentialLevelingDataCount * sequentialDataPercentageVariation;
            }


            foreach (DynamicSettingsLevel level in levels)
            {
                _dynamicSettings.SetSingleLevel(level, 0.6666667f);
                ApplyDynamicSettings();

                isExtracted = TryExtractLevelingData(curveDataVelocityCommand);
                if (isExtracted == false)
                {
                    return false;
                }

                _sequentialLevelingDataPercentage = ++sequentialLevelingDataCount * sequentialDataPercentageVariation;
            }


            foreach (DynamicSettingsLevel level in levels)
            {
                _dynamicSettings.SetSingleLevel(level, 1.0f);
                ApplyDynamicSettings();

                isExtracted = TryExtractLevelingData(curveDataVelocityCommand);
                if (isExtracted == false)
                {
                    return false;
                }

                _sequentialLevelingDataPercentage = ++sequentialLevelingDataCount * sequentialDataPercentageVariation;
            }

            return true;
        }

        /// <summary>
        /// Runs until _randomCombinationCount reaches the maximum, drawing a fresh random
        /// combination each time. For example, a maximum of 300 raises the percentage by about 0.33
        /// per measure. The first failed measure aborts the phase.
        /// </summary>
        private bool TryExtractRandomLevelingData(float curveDataVelocityCommand, DynamicSettingsLevel[] levels)
        {
            if (_extractRandomLevelingData == false)
            {
                return true;
            }

            float percentageVariation = 100.0f / _maxRandomCombinationCount;

            while (_randomCombinationCount < _maxRandomCombinationCount)
            {
                ApplyRandomDynamicSettings(levels);

                bool isExtracted = TryExtractLevelingData(curveDataVelocityCommand);
                if (isExtracted == false)
                {
                    return false;
                }

                _randomLevelingDataPercentage = ++_randomCombinationCount * percentageVariation;
            }

            return true;
        }

        /// <summary>
        /// Replaces the model with one whose output range is the min and max top speeds. It then
        /// feeds every stored record, with its settings levels as inputs and its top speed as
        /// output, and calls Compute. Compute blocks until the error bound or iteration limits end
        /// it.
        /// </summary>
        private void ComputeLevelingDataModels()
        {
            _levelingMaxVelocityModel = new LevelingMaxVelocityModel(new float[] { _minLevelingData.MaxVelocityInKmph }, new float[] { _maxLevelingData.MaxVelocityInKmph });

            foreach (LevelingData levelingData in _levelingData)
            {
                float[] inputs = levelingData.DynamicSettings.Levels;

                _levelingMaxVelocityModel.TryAddData(inputs, new float[] { levelingData.MaxVelocityInKmph });
            }

            // This progress uses a 0 to 1 scale, unlike the 0 to 100 sweep percentages. While it
            // is 0, Stop returns early.
            _modelComputationPercentage = 0.0f;

            _levelingMaxVelocityModel.Compute(_modelComputationMaxError, _modelComputationMinIterationCount, _modelComputationMaxIterationCount);

            _modelComputationPercentage = 1.0f;
        }

        /// <summary>
        /// The base check runs first. The phases then run in a fixed order, and &amp;&amp; stops at
        /// the first failure.
        /// </summary>
        protected override bool TryExtractData()
        {
            if (base.TryExtractData() == false)
            {
                return false;
            }

            DynamicSettingsLevel[] levels = GetLevelingModelLevels();

            // The command is 100 km/h converted to m/s; it is passed through to each measure.
            float curveDataVelocityCommand = 100.0f * Constants.KmphToMps;

            bool isExtracted = TryExtractCurrentLevelingData(curveDataVelocityCommand) &&
                               TryExtractSequentialLevelingData(curveDataVelocityCommand, levels) &&
                               TryExtractRandomLevelingData(curveDataVelocityCommand, levels);
            if (isExtracted == false)
            {
                return false;
            }

            // Min and max are set only by the sequential sweep, so the model is skipped when that
            // sweep is disabled.
            if (_levelingData.Count > 0 && _minLevelingData != null && _maxLevelingData != null)
            {
                ComputeLevelingDataModels();
            }

            return true;
        }

        /// <summary>
        /// Snapshots and progress resets come before base.Start. This way, anything the base
        /// triggers already sees fresh state, with -1 meaning not started.
        /// </summary>
        public override void Start(bool isDynamicsResetted)
        {
            _levelCoefficient = Dynamics.LevelCoefficient;
            _initialDynamicSettings = Dynamics.DynamicSettings;

            _sequentialLevelingDataPercentage = -1.0f;
            _randomCombinationCount = 0;
            _randomLevelingDataPercentage = -1.0f;

            _modelComputationPercentage = -1.0f;

            _levelingData.Clear();
            _minLevelingData = null;
            _maxLevelingData = null;

            base.Start(isDynamicsResetted);
        }

        /// <summary>
        /// Runs on the dynamics event. It steps the nested extractor, applies any pending settings
        /// requested by ApplyDynamicSettings, and stops once the base reports completion.
        /// </summary>
        public override void Update()
        {
            base.Update();

            if (IsStarted)
            {
                _telemetryDataExtractor.Update();

                if (_applyDynamicSettings)
                {
                    // Clearing the flag after the assignment releases the wait in
                    // ApplyDynamicSettings.
                    Dynamics.DynamicSettings = _dynamicSettings;
                    _applyDynamicSettings = false;
                }

                if (IsCompleted)
                {
                    Stop();
                }
            }
        }

        /// <summary>
        /// Stopping is refused while the percentage lies strictly between -1 and 1. That means
        /// Compute is running: at 0 the check passes and Stop returns.
        /// </summary>
        public override void Stop()
        {
            if (_modelComputationPercentage > -1.0 && _modelComputationPercentage < 1.0)
            {
                return;
            }

            // The controllers and the nested run are stopped before base.Stop. After that, the
            // snapshots from Start are restored on Dynamics.
            _brain.TryStopControllers();

            if (_telemetryDataExtractor.IsStarted)
            {
                _telemetryDataExtractor.Stop();
            }

            base.Stop();

            Dynamics.LevelCoefficient = _levelCoefficient;
            Dynamics.DynamicSettings = _initialDynamicSettings;
        }
    }

    /// <summary>
    /// Model whose outputs are two acceleration times, read by index below; the last entry of the
    /// int array, 2, matches that output count.
    /// </summary>
    [Serializable]
    public class LevelingAccelerationModel : LevelingModel
    {
        /// <summary>
        /// The static Levels array is initialised before any instance constructor runs, so it is
        /// already set when passed to the base constructor.
        /// </summary>
        public LevelingAccelerationModel() : base(Levels, new int[] { 20, 10, 2 })
        {
        }

        public LevelingAccelerationModel(float[] minOutputDataValue, float[] maxOutputDataValue) : base(Levels, minOutputDataValue, maxOutputDataValue, new int[] { 20, 10, 2 })
        {
        }

        public LevelingAccelerationModel(SerializationReader reader) : base(Levels, reader, new int[] { 20, 10, 2 })
        {
        }

        /// <summary>
        /// Each output exists as a normalized level and as a raw value, at the same index.
        /// </summary>
        public float TimeTo100KmphLevel => _normalizedOutputs[0];

        public float TimeTo100Kmph => _outputs[0];

        public float TimeTo60MphLevel => _normalizedOutputs[1];

        public float TimeTo60Mph => _outputs[1];

        /// <summary>
        /// These inputs form the first part of the union built by GetLevelingModelLevels.
        /// </summary>
        internal static readonly DynamicSettingsLevel[] Levels = new DynamicSettingsLevel[] { DynamicSettingsLevel.Mass,                       DynamicSettingsLevel.EngineRpm,
                                                                                             DynamicSettingsLevel.EngineLowRpmTorqueCurve, DynamicSettingsLevel.EngineHighRpmTorqueCurve,
                                                                                             DynamicSettingsLevel.GearBoxEfficiency,       DynamicSettingsLevel.GearBoxShifting,
                                                                                             DynamicSettingsLevel.LongitudinalFriction,    DynamicSettingsLevel.AeroDamping, DynamicSettingsLevel.AeroLoad };
    }

    /// <summary>
    /// Single-output model; its levels are not part of the union that LevelingDataExtractor
    /// measures.
    /// </summary>
    [Serializable]
    public class LevelingAgilityModel : LevelingModel
    {
        public LevelingAgilityModel() : base(Levels, new int[] { 20, 10, 1 })
        {
        }

        public LevelingAgilityModel(float[] minOutputDataValue, float[] maxOutputDataValue) : base(Levels, minOutputDataValue, maxOutputDataValue, new int[] { 20, 10, 1 })
        {
        }

        public LevelingAgilityModel(SerializationReader reader) : base(Levels, reader, new int[] { 20, 10, 1 })
        {
        }

        public float AgilityLevel => _normalizedOutputs[0];

        public float Agility => _outputs[0];

        internal static readonly DynamicSettingsLevel[] Levels = new DynamicSettingsLevel[] { DynamicSettingsLevel.Mass,       DynamicSettingsLevel.InertiaTensorSize,
                                                                                             DynamicSettingsLevel.LateralFriction,     DynamicSettingsLevel.AeroLateralDamping,
                                                                                             DynamicSettingsLevel.AeroLoad,          DynamicSettingsLevel.AeroGroundLoad };
    }

    /// <summary>
    /// Two-output braking-distance model, built the same way as the acceleration model.
    /// </summary>
    [Serializable]
    public class LevelingBrakingModel : LevelingModel
    {
        public LevelingBrakingModel() : base(Levels, new int[] { 20, 10, 2 })
        {
        }

        public LevelingBrakingModel(float[] minOutputDataValue, float[] maxOutputDataValue) : base(Levels, minOutputDataValue, maxOutputDataValue, new int[] { 20, 10, 2 })
        {
        }

        public LevelingBrakingModel(SerializationReader reader) : base(Levels, reader, new int[] { 20, 10, 2 })
        {
        }

        public float BrakingDistanceFrom100KmphLevel => _normalizedOutputs[0];

        public float BrakingDistanceFrom100Kmph => _outputs[0];

        public float BrakingDistanceFrom60MphLevel => _normalizedOutputs[1];

        public float BrakingDistanceFrom60Mph => _outputs[1];

        /// <summary>
        /// Shares Mass, gearbox, friction and aero levels with the acceleration model; only the
        /// levels not already listed are added to the union, Braking among them.
        /// </summary>
        internal static readonly DynamicSettingsLevel[] Levels = new DynamicSettingsLevel[] { DynamicSettingsLevel.Mass,
                                                                                             DynamicSettingsLevel.GearBoxEfficiency,    DynamicSettingsLevel.GearBoxShifting,
                                                                                             DynamicSettingsLevel.LongitudinalFriction, DynamicSettingsLevel.Braking,
                                                                                             DynamicSettingsLevel.AeroDamping,        DynamicSettingsLevel.AeroLoad };
    }
}
