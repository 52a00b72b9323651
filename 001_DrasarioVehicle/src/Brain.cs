/*
 * Drives a vehicle automatically by turning racing-line look-ahead, nearby vehicles and wall
 * distances into engine, brake and steering positions for one Dynamics instance. Each step,
 * PreSimulate computes an anticipated maximum velocity from the curves and negative slopes ahead
 * and from vehicles in front, and feeds it to a low-pass filter. TryUpdateControls turns the
 * filtered value into pedal positions and builds a steering position from points sampled on the
 * racing line. PostSimulate derives local accelerations and, while the controllers run, records
 * positions to estimate the driven curvature radius that the steering PID controller reads through
 * a callback. Anticipation and controls do nothing until CreateRacingLineAnalyzer has supplied an
 * analyzer, and Start must run first so the filter order and recorder step match the fixed time
 * step.
 */
using System;
using Drasario.Common;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Vehicle
{
    /// <summary>
    /// Owns no simulation of its own: it reads state from the Dynamics it was built with, writes
    /// the obstacle, turn and jump flags back to it, and exposes pedal and steering positions for
    /// other code to apply.
    /// </summary>
    public class Brain
    {
        /// <summary>
        /// Set once in the constructor and nulled by Destroy after the event handler is detached,
        /// so every method except Destroy expects it to be non-null.
        /// </summary>
        private Dynamics _dynamics;
        /// <summary>
        /// Filled by TryGetStraightLineMotionData inside TryApplyVelocityCommand. The
        /// opponent-avoidance check reads its UnloadedEngineDeceleration too, so that check sees
        /// the values from the most recent velocity command, and a zero there makes it give up.
        /// </summary>
        private LinearMotionData _motiondata = new LinearMotionData();

        #region Racing-Line Analysis

        private RacingLineAnalyzer _racingLineAnalyzer;
        /// <summary>
        /// Signed so the side of the turn survives; float.MaxValue stands for a straight stretch,
        /// and readers take Abs before using it as a radius.
        /// </summary>
        private float _anticipatedMinSignedCurvatureRadius = float.MaxValue;
        private float _anticipatedMinSignedCurvatureRadiusDistance;
        /// <summary>
        /// Starts at float.MinValue, the value TryGetPosition is handed before it narrows the
        /// result.
        /// </summary>
        private float _anticipatedMaxNegativeSlopeRadius = float.MinValue;
        private float _anticipatedMaxNegativeSlopeRadiusDistance;
        /// <summary>
        /// Written by both TryGetPosition calls in TryComputeAnticipatedData and TryUpdateControls,
        /// so it holds whichever target the later of the two produced.
        /// </summary>
        private Vector3 _anticipatedRacingLinePosition = Vector3.zero;
        /// <summary>
        /// Order 3 is only the initial value; Start replaces it with half a second's worth of fixed
        /// steps.
        /// </summary>
        private ValueLowPassFilter _anticipatedMaxVelocityFilter = new ValueLowPassFilter(3, 0f);
        /// <summary>
        /// Changed only by StartControllers and StopControllers; the public property routes through
        /// the Try variants so repeated sets do nothing.
        /// </summary>
        private bool _areControllersStarted;
        private float _enginePedalPosition;
        private float _handBrakePosition;
        private float _brakingControlPedalPosition;
        /// <summary>
        /// Created lazily by InitializeControllers, so it stays null until the controllers are
        /// started once; the CurvatureRadiusCommand setter and StopControllers use it without a
        /// null check.
        /// </summary>
        private PidController _steeringControlController;
        /// <summary>
        /// Kept as an inverse so a straight line is 0 instead of an infinite radius;
        /// UpdateControllers also treats 0 as "no steering command" and centres the steering.
        /// </summary>
        private float _invCurvatureRadiusCommand;
        private float _steeringControlPosition;
        private float _maxEngineDeceleration;
        private float _maxEngineAcceleration;
        private float _maxBrakingDeceleration;
        /// <summary>
        /// 0 when no command applies, 0 to 0.5 while the engine pedal is used (0.5 at zero pedal)
        /// and 0.5 to 1 while braking.
        /// </summary>
        private float _racingLineColorCoefficient;
        /// <summary>
        /// Finite-difference acceleration in the vehicle frame, refreshed by PostSimulate from the
        /// velocities saved in PreSimulate.
        /// </summary>
        private Vector3 _localAcceleration = Vector3.zero;
        private Vector3 _localAngularAcceleration = Vector3.zero;
        private Vector3 _previousVelocity = Vector3.zero;
        private Vector3 _previousAngularVelocity = Vector3.zero;
        /// <summary>
        /// Position history for the curvature estimate; its TimeStep follows Start and the
        /// FrequencyUpdated event.
        /// </summary>
        private Vector3Recorder _positionRecorder = new Vector3Recorder(1f, 1f);
        /// <summary>
        /// float.MaxValue until the recorder holds enough samples, then the average from
        /// TryUpdateCurvatureRadius.
        /// </summary>
        private float _curvatureRadius = float.MaxValue;

        #endregion

        #region Control Commands

        /// <summary>
        /// float.MaxValue means no velocity command; UpdateControllers and TryApplyVelocityCommand
        /// both skip it.
        /// </summary>
        private float _velocityCommand = float.MaxValue;

        #endregion

        #region Driver Settings

        /// <summary>
        /// Seconds of look-ahead; the setter keeps it at least 0.01.
        /// </summary>
        private float _anticipationTime = 1f;
        private float _minAnticipationDistance = 5f;
        private bool _useDefaultVelocityCautionCoefficient;
        /// <summary>
        /// Chosen over _velocityCautionCoefficient when _useDefaultVelocityCautionCoefficient is
        /// set; both are kept in 0..1 by their setters.
        /// </summary>
        private float _defaultVelocityCautionCoefficient = 0.75f;
        private float _velocityCautionCoefficient = 0.85f;
        private float _minCurvatureRadiusToApplyVelocityCaution = 20f;
        /// <summary>
        /// Multiplied by _jumpCautionCoefficient to scale the negative-slope radius in
        /// TryComputeAnticipatedData; a product of 0 leaves the radius times 5, a product of 1
        /// times 0.2.
        /// </summary>
        private float _maxJumpCautionCoefficient;
        private float _jumpCautionCoefficient = 1f;
        /// <summary>
        /// Efficiency and reaction period are a pair: each setter recomputes the other, 1 matching
        /// 0.01 s and 0 matching 0.3 s.
        /// </summary>
        private float _startContextEfficiency = 1.0f;
        /// <summary>
        /// Accumulates step time while motion is locked and resets each time a reaction is drawn.
        /// </summary>
        private float _startContextReactionTimer;
        private float _startContextReactionPeriod = 0.01f;
        /// <summary>
        /// Upper bound on the lateral deviation coefficient once the vehicle is 100 along the main
        /// distance; opponents shrink it further in tight curves.
        /// </summary>
        private float _maxLateralDeviationCoefficient = 0.6f;
        private float _extraAccelerationCoefficient;
        /// <summary>
        /// Random deviation is drawn every _randomLateralDeviationUpdatePeriod seconds, moved by up
        /// to ±range and kept within ±this maximum.
        /// </summary>
        private float _maxRandomLateralDeviationCoefficient = 0.03f;
        private float _randomLateralDeviationCoefficientRangeSize = 0.01f;
        private float _randomLateralDeviationUpdatePeriod = 1f;
        /// <summary>
        /// Lerp weight between the vehicle's own anticipated velocity (0) and the velocity limited
        /// by vehicles ahead (1).
        /// </summary>
        private float _frontOpponentAvoidanceCoefficient = 1f;
        /// <summary>
        /// Lateral and front distances that start the hero-avoidance steering, with weights used in
        /// the steering average.
        /// </summary>
        private float _lateralCautionDistanceAgainstHero = 0.5f;
        private float _frontCautionDistanceAgainstHero = 10f;
        private float _lateralCautionAgainstHeroWeight = 0.2f;
        private float _heroOvertackingWeight = 1f;
        /// <summary>
        /// Same role as the hero fields above, for other opponents.
        /// </summary>
        private float _lateralCautionDistanceAgainstOpponent = 0.5f;
        private float _frontCautionDistanceAgainstOpponent = 10f;
        private float _lateralCautionAgainstOpponentWeight = 0.1f;
        private float _opponentOvertackingWeight = 0.1f;
        /// <summary>
        /// -1 until TryUpdateControls first reads them from the analyzer; the hero braking check
        /// and the wall steering correction compare them against 1 and against each other.
        /// </summary>
        private float _leftWallDistance = -1f;
        private float _rightWallDistance = -1f;
        private UniformGenerator _random = new UniformGenerator();
        /// <summary>
        /// Smooths the random lateral deviation; HandleDynamicsCoreEvent forces it to 0 when a jump
        /// or turn is reported.
        /// </summary>
        private ValueDamper _randomLateralDeviationCoefficientDamper = new ValueDamper(1f, 1f, 0.1f);
        /// <summary>
        /// Set by every full pass of TryComputeAnticipatedData; while true, TryUpdateControls uses
        /// a 1 s anticipation time for the velocity command.
        /// </summary>
        private bool _isBrakingToAvoidOpponents;
        private float _randomLateralDeviationUpdateTimer;
        /// <summary>
        /// 0 means no side chosen; once set to ±1 it is kept while the vehicle ahead stays inside
        /// the front window, and reset to 0 when it leaves.
        /// </summary>
        private float _opponentOvertackingSign;
        private float _heroOvertackingSign;
        /// <summary>
        /// Nonzero adds this level to the Dynamics settings, zero reapplies its own settings; see
        /// TryUpdateDynamicSettings.
        /// </summary>
        private float _additionalDynamicSettingsLevel;

        #endregion

        #region Frame rate Independent Status

        public Dynamics Dynamics
        {
            get { return _dynamics; }
        }

        [ShowSubObjects]
        public RacingLineAnalyzer RacingLineAnalyzer
        {
            get { return _racingLineAnalyzer; }
        }

        /// <summary>
        /// Null while no analyzer has been created.
        /// </summary>
        [ShowInDebug]
        public RacingLine RacingLine =>
            (_racingLineAnalyzer != null) ? _racingLineAnalyzer.RacingLine : null;

        [ShowInDebug]
        public float AnticipatedMinSignedCurvatureRadius => _anticipatedMinSignedCurvatureRadius;

        [ShowInDebug]
        public float AnticipatedMinSignedCurvatureRadiusDistance => _anticipatedMinSignedCurvatureRadiusDistance;

        [ShowInDebug]
        public float AnticipatedMaxNegativeSlopeRadius => _anticipatedMaxNegativeSlopeRadius;

        [ShowInDebug]
        public float AnticipatedMaxNegativeSlopeRadiusDistance => _anticipatedMaxNegativeSlopeRadiusDistance;

        [ShowInDebug]
        public Vector3 AnticipatedRacingLinePosition => _anticipatedRacingLinePosition;

        /// <summary>
        /// The smoothed value that TryUpdateControls passes on as the velocity command.
        /// </summary>
        [ShowInDebug]
        public float AnticipatedMaxVelocity => _anticipatedMaxVelocityFilter.FilteredValue;

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public Vector3 LocalAcceleration => _localAcceleration;

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float LocalAccelerationMagnitude => _localAcceleration.magnitude;

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public Vector3 LocalAngularAcceleration => _localAngularAcceleration;

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float LocalAngularAccelerationMagnitude => _localAngularAcceleration.magnitude;

        /// <summary>
        /// Radius actually driven, estimated from recorded positions; the steering PID reads its
        /// inverse through GetInvCurvatureRadius.
        /// </summary>
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float CurvatureRadius => _curvatureRadius;

        public bool AreControllersStarted
        {
            get { return _areControllersStarted; }

            // Routes through the Try methods, so setting the current state again neither restarts
            // nor re-stops the PID controller.
            internal set
            {
                if (value)
                    TryStartControllers();
                else
                    TryStopControllers();
            }
        }

        public bool AreControllersStopped
        {
            get { return !_areControllersStarted; }

            // Inverts the value and delegates, keeping a single code path for start and stop.
            internal set { AreControllersStarted = !value; }
        }

        #endregion

        #region Frame rate Independent Control Settings

        #region Control Commands Settings

        public float VelocityCommand
        {
            get { return _velocityCommand; }

            // float.MaxValue disables velocity control in UpdateControllers.
            internal set { _velocityCommand = value; }
        }

        #endregion

        #region Control Positions

        public float EnginePedalPosition => _enginePedalPosition;

        public float HandBrakePosition => _handBrakePosition;

        public float BrakingControlPedalPosition => _brakingControlPedalPosition;

        [ShowSubObjects]
        public PidController SteeringControlController => _steeringControlController;

        public float CurvatureRadiusCommand
        {
            // Converts the stored inverse back to a radius; an inverse of 0.05 gives 20. A zero
            // inverse gives float.MaxValue because Unity's Mathf.Sign returns 1 for 0.
            get
            {
                return (Mathf.Abs(_invCurvatureRadiusCommand) >= Mathf.Epsilon)
                    ? 1f / _invCurvatureRadiusCommand
                    : Mathf.Sign(_invCurvatureRadiusCommand) * float.MaxValue;
            }

            internal set
            {
                // Accumulated PID errors belong to the previous command and are dropped first;
                // this needs the controller to have been created by a start.
                _steeringControlController.ClearRunningErrors();

                // A radius too small to invert becomes an inverse of ±float.MaxValue; an exact 0
                // takes the positive sign.
                if (Mathf.Abs(value) < Mathf.Epsilon)
                {
                    _invCurvatureRadiusCommand = Mathf.Sign(value) * float.MaxValue;
                    return;
                }

                // float.MaxValue and float.MinValue are read as "straight", giving an inverse of 0
                // that also stops PID steering; otherwise, for example, -25 gives -0.04.
                if ((value == float.MinValue) || (value == float.MaxValue))
                    _invCurvatureRadiusCommand = 0f;
                else
                    _invCurvatureRadiusCommand = 1f / value;
            }
        }

        public float SteeringControlPosition => _steeringControlPosition;

        #endregion

        #region Control Status

        public float MaxEngineDeceleration => _maxEngineDeceleration;

        public float MaxEngineAcceleration => _maxEngineAcceleration;

        public float MaxBrakingDeceleration => _maxBrakingDeceleration;

        public float RacingLineColorCoefficient => _racingLineColorCoefficient;

        #endregion

        #region Driver Settings Properties

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float AnticipationTime
        {
            get { return _anticipationTime; }

            // Floor of 0.01 s.
            set { _anticipationTime = Mathf.Max(0.01f, value); }
        }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float MinAnticipationDistance
        {
            get { return _minAnticipationDistance; }

            // Negative distances become 0.
            set { _minAnticipationDistance = Mathf.Max(0f, value); }
        }

        internal bool UseDefaultVelocityCautionCoefficient
        {
            get { return _useDefaultVelocityCautionCoefficient; }

            set { _useDefaultVelocityCautionCoefficient = value; }
        }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float DefaultVelocityCautionCoefficient
        {
            get { return _defaultVelocityCautionCoefficient; }

            // Kept within 0..1.
            set { _defaultVelocityCautionCoefficient = Mathf.Clamp01(value); }
        }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float VelocityCautionCoefficient
        {
            get { return _velocityCautionCoefficient; }

            set { _velocityCautionCoefficient = Mathf.Clamp01(value); }
        }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float MinCurvatureRadiusToApplyVelocityCaution
        {
            get { return _minCurvatureRadiusToApplyVelocityCaution; }

            set { _minCurvatureRadiusToApplyVelocityCaution = Mathf.Max(0f, value); }
        }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float MaxJumpCautionCoefficient
        {
            get { return _maxJumpCautionCoefficient; }

            set { _maxJumpCautionCoefficient = Mathf.Clamp01(value); }
        }

        [HideInInspector]
        public float JumpCautionCoefficient
        {
            get { return _jumpCautionCoefficient; }

            set { _jumpCautionCoefficient = Mathf.Clamp01(value); }
        }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float StartContextEfficiency
        {
            get { return _startContextEfficiency; }

            // The efficiency is stored as given while the period is derived from it: 0 maps to 0.3
            // s, 1 to 0.01 s, and 0.5 to 0.155 s.
            set
            {
                _startContextEfficiency = value;
                _startContextReactionPeriod = Utils.IntervalLerp(value, 0f, 1f, 0.3f, 0.01f);
            }
        }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float StartContextReactionPeriod
        {
            get { return _startContextReactionPeriod; }

            // The period is floored at 0 and the efficiency derived back: 0.155 s gives 0.5, 0.3 s
            // gives 0 and 0.01 s gives 1.
            set
            {
                _startContextReactionPeriod = Mathf.Max(0f, value);
                _startContextEfficiency = Utils.IntervalLerp(_startContextReactionPeriod, 0.3f, 0.01f, 0f, 1f);
            }
        }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float MaxLateralDeviationCoefficient
        {
            get { return _maxLateralDeviationCoefficient; }

            set { _maxLateralDeviationCoefficient = Mathf.Clamp01(value); }
        }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float MaxRandomLateralDeviationCoefficient
        {
            get { return _maxRandomLateralDeviationCoefficient; }

            set { _maxRandomLateralDeviationCoefficient = Mathf.Clamp01(value); }
        }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float RandomLateralDeviationCoefficientRangeSize
        {
            get { return _randomLateralDeviationCoefficientRangeSize; }

            set { _randomLateralDeviationCoefficientRangeSize = Mathf.Max(0f, value); }
        }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float RandomLateralDeviationUpdatePeriod
        {
            get { return _randomLateralDeviationUpdatePeriod; }

            set { _randomLateralDeviationUpdatePeriod = Mathf.Max(0f, value); }
        }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float FrontOpponentAvoidanceCoefficient
        {
            get { return _frontOpponentAvoidanceCoefficient; }

            set { _frontOpponentAvoidanceCoefficient = Mathf.Clamp01(value); }
        }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float LateralCautionDistanceAgainstHero
        {
            get { return _lateralCautionDistanceAgainstHero; }

            set { _lateralCautionDistanceAgainstHero = Mathf.Max(0f, value); }
        }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float FrontCautionDistanceAgainstHero
        {
            get { return _frontCautionDistanceAgainstHero; }

            set { _frontCautionDistanceAgainstHero = Mathf.Max(0f, value); }
        }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float LateralCautionDistanceAgainstOpponent
        {
            get { return _lateralCautionDistanceAgainstOpponent; }

            set { _lateralCautionDistanceAgainstOpponent = Mathf.Max(0f, value); }
        }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float FrontCautionDistanceAgainstOpponent
        {
            get { return _frontCautionDistanceAgainstOpponent; }

            set { _frontCautionDistanceAgainstOpponent = Mathf.Max(0f, value); }
        }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float ExtraAccelerationCoefficient
        {
            get { return _extraAccelerationCoefficient; }

            // Floor of -1; larger values are kept as they are.
            set { _extraAccelerationCoefficient = Mathf.Max(-1f, value); }
        }

        /// <summary>
        /// Current damped value, not the latest random target.
        /// </summary>
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float RandomLateralDeviationCoefficient => _randomLateralDeviationCoefficientDamper.Value;

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float RandomLateralDeviationCoefficientMaxVelocity
        {
            get { return _randomLateralDeviationCoefficientDamper.MaxVelocity; }

            // Stored on the damper itself, so it is lost when Destroy releases the damper.
            set { _randomLateralDeviationCoefficientDamper.MaxVelocity = value; }
        }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float OpponentOvertackingSign => _opponentOvertackingSign;

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float HeroOvertackingSign => _heroOvertackingSign;

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float AdditionalDynamicSettingsLevel
        {
            get { return _additionalDynamicSettingsLevel; }

            // Only a real change reaches Dynamics, and TryUpdateDynamicSettings does nothing until
            // Dynamics is initialized.
            set
            {
                if (_additionalDynamicSettingsLevel != value)
                {
                    _additionalDynamicSettingsLevel = value;
                    TryUpdateDynamicSettings();
                }
            }
        }

        #endregion

        #endregion

        /// <summary>
        /// Subscribes to Dynamics events so recorder timing and random deviation follow them;
        /// Destroy removes the same handler.
        /// </summary>
        internal Brain(Dynamics dynamics)
        {
            dynamics.EventHandler += HandleDynamicsCoreEvent;
            _dynamics = dynamics;
        }

        #region Internal Serialization

        /// <summary>
        /// Writes 14 floats in a fixed order that both readers below follow; StartContextEfficiency
        /// is not written because reading the period recomputes it.
        /// </summary>
        internal void SerializeDescription(SerializationWriter writer)
        {
            writer.Write(_anticipationTime);
            writer.Write(_minAnticipationDistance);
            writer.Write(_defaultVelocityCautionCoefficient);
            writer.Write(_velocityCautionCoefficient);
            writer.Write(_maxJumpCautionCoefficient);
            writer.Write(_startContextReactionPeriod);
            writer.Write(_maxLateralDeviationCoefficient);
            writer.Write(_maxRandomLateralDeviationCoefficient);
            writer.Write(_randomLateralDeviationCoefficientRangeSize);
            writer.Write(_frontOpponentAvoidanceCoefficient);
            writer.Write(_lateralCautionDistanceAgainstHero);
            writer.Write(_frontCautionDistanceAgainstHero);
            writer.Write(_lateralCautionDistanceAgainstOpponent);
            writer.Write(_frontCautionDistanceAgainstOpponent);
        }

        /// <summary>
        /// Reads straight into fields, so the setters' clamps are not applied to stored values;
        /// only the reaction period goes through its property.
        /// </summary>
        internal void DeserializeDescription(SerializationReader reader)
        {
            _anticipationTime = reader.ReadSingle();
            _minAnticipationDistance = reader.ReadSingle();
            _defaultVelocityCautionCoefficient = reader.ReadSingle();
            _velocityCautionCoefficient = reader.ReadSingle();
            _maxJumpCautionCoefficient = reader.ReadSingle();
            // Assigned through the property so the matching efficiency is recomputed.
            StartContextReactionPeriod = reader.ReadSingle();
            _maxLateralDeviationCoefficient = reader.ReadSingle();
            _maxRandomLateralDeviationCoefficient = reader.ReadSingle();
            _randomLateralDeviationCoefficientRangeSize = reader.ReadSingle();
            _frontOpponentAvoidanceCoefficient = reader.ReadSingle();
            _lateralCautionDistanceAgainstHero = reader.ReadSingle();
            _frontCautionDistanceAgainstHero = reader.ReadSingle();
            _lateralCautionDistanceAgainstOpponent = reader.ReadSingle();
            _frontCautionDistanceAgainstOpponent = reader.ReadSingle();
        }

        // HACK v3: Backward compatibility with v1 & v2.
        internal void DeserializeOutdatedDescription(SerializationReader reader)
        {
            // Reads the same 14 floats in the same order as DeserializeDescription.
            _anticipationTime = reader.ReadSingle();
            _minAnticipationDistance = reader.ReadSingle();
            _defaultVelocityCautionCoefficient = reader.ReadSingle();
            _velocityCautionCoefficient = reader.ReadSingle();
            _maxJumpCautionCoefficient = reader.ReadSingle();
            // Also goes through the property so efficiency stays paired with the period.
            StartContextReactionPeriod = reader.ReadSingle();
            _maxLateralDeviationCoefficient = reader.ReadSingle();
            _maxRandomLateralDeviationCoefficient = reader.ReadSingle();
            _randomLateralDeviationCoefficientRangeSize = reader.ReadSingle();
            _frontOpponentAvoidanceCoefficient = reader.ReadSingle();
            _lateralCautionDistanceAgainstHero = reader.ReadSingle();
            _frontCautionDistanceAgainstHero = reader.ReadSingle();
            _lateralCautionDistanceAgainstOpponent = reader.ReadSingle();
            _frontCautionDistanceAgainstOpponent = reader.ReadSingle();
        }

        internal void PostDeserializeDescription()
        {
            // Written to the field directly, so StartContextEfficiency keeps whatever value it
            // held before.
            _startContextReactionPeriod = 0.1f;
        }

        #endregion

        #region Lock General Actions

        public RacingLineAnalyzer CreateRacingLineAnalyzer(RacingLine racingLine, 
            RacingLine reversedRacingLine, Checkpoint[] checkpoints = null, int raceLapCount = 1)
        {
            // Built with this vehicle's Dynamics and stored as the analyzer that anticipation and
            // controls read from then on.
            var analyzer = new RacingLineAnalyzer(racingLine, reversedRacingLine, _dynamics, checkpoints, raceLapCount);
            _racingLineAnalyzer = analyzer;
            return analyzer;
        }

        #endregion

        #region Resource Management

        /// <summary>
        /// Detaches from Dynamics events before dropping the reference, then destroys owned
        /// helpers; each block checks for null, so a second call does nothing.
        /// </summary>
        internal void Destroy()
        {
            if (_dynamics != null)
            {
                _dynamics.EventHandler -= HandleDynamicsCoreEvent;
                _dynamics = null;
            }

            if (_motiondata != null)
            {
                _motiondata.Destroy();
                _motiondata = null;
            }

            if (_racingLineAnalyzer != null)
            {
                _racingLineAnalyzer.Destroy();
                _racingLineAnalyzer = null;
            }

            if (_anticipatedMaxVelocityFilter != null)
            {
                _anticipatedMaxVelocityFilter.Destroy();
                _anticipatedMaxVelocityFilter = null;
            }
            if (_positionRecorder != null)
            {
                _positionRecorder.Destroy();
                _positionRecorder = null;
            }

            // Only the reference is dropped here; the controller has no destroy step in this
            // class.
            _steeringControlController = null;

            if (_random != null)
            {
                _random.Destroy();
                _random = null;
            }

            if (_randomLateralDeviationCoefficientDamper != null)
            {
                _randomLateralDeviationCoefficientDamper.Destroy();
                _randomLateralDeviationCoefficientDamper = null;
            }
        }

        #endregion

        #region Event Handling

        private void HandleDynamicsCoreEvent(object sender, EventType eventType)
        {
            switch (eventType)
            {
                // Keeps the recorder's sampling step in line with the simulation step.
                case EventType.FrequencyUpdated:
                    _positionRecorder.TimeStep = _dynamics.TimeStep;
                    break;

                // A reported jump or turn snaps the random deviation back to 0 at once instead of
                // letting the damper ease it down.
                case EventType.JumpAhead:
                case EventType.TurnAhead:
                    _randomLateralDeviationCoefficientDamper.ForceValue(0f);
                    break;
            }
        }

        #endregion

        #region Driving Methods

        #region Internal Methods

        /// <summary>
        /// Uses Unity's fixed step: at 0.02 s the filter order is 25 (half a second of samples); at
        /// 0.03 s it truncates 16.67 to 16. The velocity command is not reset here.
        /// </summary>
        internal void Start()
        {
            float frameTimeStep = Time.fixedDeltaTime;
            int filterOrder = (int)(0.5f / frameTimeStep);

            _anticipatedMaxVelocityFilter.Order = filterOrder;
            _positionRecorder.TimeStep = frameTimeStep;
            _enginePedalPosition = 0f;
            _handBrakePosition = 0f;
            _brakingControlPedalPosition = 0f;
            _steeringControlPosition = 0f;
            _racingLineColorCoefficient = 0f;
            _startContextReactionTimer = 0f;
        }

        /// <summary>
        /// Anticipation runs only while Dynamics has no extracted data; the velocities are saved in
        /// every case so PostSimulate can difference across the step.
        /// </summary>
        internal void PreSimulate(float deltaTime)
        {
            if (!_dynamics.HasDataExtracted)
            {
                UpdateObstacleStates();

                float anticipatedMaxVelocity;
                // A failed computation feeds nothing, so the filter keeps its earlier samples.
                if (TryComputeAnticipatedData(out anticipatedMaxVelocity))
                    _anticipatedMaxVelocityFilter.AddValue(anticipatedMaxVelocity);

                TryApplyHeroData();
            }

            // Must come after anticipation and before the simulation step, or PostSimulate would
            // difference the wrong pair of velocities.
            _previousVelocity = _dynamics.Velocity;
            _previousAngularVelocity = _dynamics.AngularVelocity;
        }

        internal void PostSimulate(float deltaTime)
        {
            float frequency = _dynamics.Frequency;
            // Velocity change times frequency; from 20 to 20.5 m/s at 50 Hz gives 25 m/s², then
            // converted to the vehicle frame.
            Vector3 globalAcceleration = (_dynamics.Velocity - _previousVelocity) * frequency;
            _localAcceleration = _dynamics.GetLocalVector(globalAcceleration);

            Vector3 globalAngularAcceleration = (_dynamics.AngularVelocity - _previousAngularVelocity) * frequency;
            _localAngularAcceleration = _dynamics.GetLocalVector(globalAngularAcceleration);

            // While controllers are stopped no positions are recorded and _curvatureRadius keeps
            // its last value.
            if (AreControllersStarted)
            {
                _positionRecorder.AddValue(_dynamics.Position);
                TryUpdateCurvatureRadius();
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Checks the opponent ahead and the hero and ORs their results; when both assign, the
        /// hero's value replaces the opponent's instead of taking the smaller one.
        /// </summary>
        private bool TryUpdateAnticipatedMaxVelocityToAvoidOpponents(ref float anticipatedMaxVelocity)
        {
            bool haveToBrake = false;

            OpponentRaceData frontOpponentRaceData = _dynamics.FrontOpponentRaceData;
            if (frontOpponentRaceData != null && frontOpponentRaceData.IsOpponent)
            {
                haveToBrake |= TryUpdateAnticipatedMaxVelocityToAvoidOpponent(frontOpponentRaceData, 
                    _frontCautionDistanceAgainstOpponent, ref anticipatedMaxVelocity);
            }

            OpponentRaceData heroRaceData = _dynamics.HeroRaceData;
            if (heroRaceData != null)
            {
                // Hero level or ahead, with some lateral overlap and longitudinal overlap under
                // 0.1: treated like a vehicle in front.
                if (heroRaceData.LocalOffset.z >= 0f && 
                    Mathf.Abs(heroRaceData.LocalOverlappingCoefficient.x) > 0f && 
                    Mathf.Abs(heroRaceData.LocalOverlappingCoefficient.z) < 0.1f)
                {
                    haveToBrake |= TryUpdateAnticipatedMaxVelocityToAvoidOpponent(heroRaceData,
                        _frontCautionDistanceAgainstHero, ref anticipatedMaxVelocity);
                }
                else if (Mathf.Abs(heroRaceData.LocalOffset.x) < 0.5f && 
                    heroRaceData.LocalOverlappingCoefficient.x == 0f && 
                    Mathf.Abs(heroRaceData.LocalOverlappingCoefficient.z) > 0f
                    )
                {
                    // && binds tighter than ||: stop either when the left wall is under 1 and the
                    // hero sits within [0, lateral caution] or when the right wall is under 1 and
                    // the hero sits within [-lateral caution, 0].
                    if (_leftWallDistance < 1f && heroRaceData.LocalOffset.x.IsContained(0f, 
                        _lateralCautionDistanceAgainstHero) || _rightWallDistance < 1f && 
                        heroRaceData.LocalOffset.x.IsContained(-_lateralCautionDistanceAgainstHero, 0f))
                    {
                        anticipatedMaxVelocity = 0f;
                        haveToBrake = true;
                    }
                }
            }

            return haveToBrake;
        }

        /// <summary>
        /// Lowers the anticipated velocity toward the front vehicle's speed when the gap minus the
        /// caution distance would close before engine braking alone can react. A true result means
        /// braking is needed.
        /// </summary>
        private bool TryUpdateAnticipatedMaxVelocityToAvoidOpponent(OpponentRaceData frontOpponentRaceData, 
            float frontCautionDistanceToAvoidOpponent, ref float anticipatedMaxVelocity)
        {
            float heroDeceleration = _motiondata.UnloadedEngineDeceleration;
            if (heroDeceleration == 0f) // Happens if LinearMotionData.Start is not called after changing the gear ratio (or a driveline constant).
                return false;
            
            // Gap left after the caution distance: an opponent 12 ahead with a caution of 10
            // leaves 2; one 7 ahead gives -3 and a remaining distance of 0.
            float realLockFrontDistanceToAvoidOpponent = frontOpponentRaceData.RacingLineLapDistanceOffset - 
                frontCautionDistanceToAvoidOpponent;
            float remainingLockDistance = Mathf.Max(0f, realLockFrontDistanceToAvoidOpponent);

            Dynamics opponentDynamics = frontOpponentRaceData.Dynamics;
            float opponentMaxVelocity = opponentDynamics.LongitudinalVelocity;

            // Inside the caution distance the target is 98 to 100 percent of the opponent's speed:
            // -3 maps to 0.988, -5 or less to 0.98, 0 to 1.
            if (remainingLockDistance == 0f)
            {
                // Started to decrease the velocity 5 meters after.
                anticipatedMaxVelocity = Utils.ClampedIntervalLerp(realLockFrontDistanceToAvoidOpponent, -5f, 0f, 
                    0.98f, 1f) * opponentMaxVelocity;
                return true;
            }

            // Don't be over-cautious...
            if (opponentMaxVelocity <= 10f)
                return false;
            
            // Take in account counter-velocity, i.e. front collider is slower or it has not released its command.

            float deltaCommandVelocity = Mathf.Min(0f, opponentMaxVelocity - Mathf.Sign(
                opponentDynamics.Velocity.DotProduct(_dynamics.Velocity)) * _dynamics.LongitudinalVelocity);
            // Negative only when the vehicle closes on the opponent, for example 30 against 25 in
            // the same direction gives -5. When it does not close, the velocity is still capped
            // but false is returned.
            if (deltaCommandVelocity == 0f)
            {
                anticipatedMaxVelocity = Utils.ClampedIntervalLerp(realLockFrontDistanceToAvoidOpponent, -5f, 0f, 
                    0.98f, 1f) * opponentMaxVelocity;
                return false;
            }
            
            // Both values are in seconds when the deceleration is a velocity change per second: 20
            // remaining at -5 gives 4 s, and a deceleration of -2 would give 2.5 s, fewer than 4,
            // so no braking yet.
            float engineReaction = Mathf.Max(0f, deltaCommandVelocity / heroDeceleration);

            float stoppingRatio = -remainingLockDistance / deltaCommandVelocity;
            if (engineReaction < stoppingRatio)
                return false;

            // Started to decrease the velocity 5 meters after.
            anticipatedMaxVelocity = Utils.ClampedIntervalLerp(realLockFrontDistanceToAvoidOpponent, -5f, 0f, 0.98f, 1f) * opponentMaxVelocity;
            return true;
        }

        /// <summary>
        /// Obstacles are flagged only at very low speed, by probing 0.2 along the front and back
        /// axes; at higher speed both flags are cleared.
        /// </summary>
        private void UpdateObstacleStates()
        {
            bool isHeroMovingSlowly = _dynamics.IsMovingVerySlowly;

            BaseCollider collider = _dynamics.Collider;
            Vector3 front = _dynamics.GetAxis(Axis.Longitudinal);
            _dynamics.HasObstacleAhead = isHeroMovingSlowly && collider.HasObstacle(front, 0.2f);
            _dynamics.HasObstacleBehind = isHeroMovingSlowly && collider.HasObstacle(-front, 0.2f);
        }

        private bool TryComputeAnticipatedData(out float anticipatedMaxVelocity)
        {
            // Without an analyzer nothing is computed and -1 is reported with false, so callers
            // skip the filter.
            if (_racingLineAnalyzer == null)
            {
                anticipatedMaxVelocity = -1f;
                return false;
            }

            float anticipationLength = _racingLineAnalyzer.GetAnticipationLength(_minAnticipationDistance, _anticipationTime);
            
            // When the look-ahead would pass the race's last main distance before the race is
            // finished, the limit falls back to a straight-line curve velocity.
            if (!_racingLineAnalyzer.IsRaceFinished && (_racingLineAnalyzer.MainDistance + anticipationLength >= 
                _racingLineAnalyzer.RaceMaxMainDistance))
            {
                // Doesn't see ahead.
                return _dynamics.TryGetCurveMaxVelocity(float.MaxValue, out anticipatedMaxVelocity);
            }

            // Sentinels handed to TryGetPosition, which narrows them to the tightest curve and the
            // extreme slope along the look-ahead.
            float anticipatedMinSignedCurvatureRadius = float.MaxValue;
            float anticipatedMinSignedCurvatureRadiusDistance = 0f;
            float anticipatedMaxNegativeSlopeRadius = float.MinValue;
            float anticipatedMaxNegativeSlopeRadiusDistance = 0f;

            RacingLineItem item;
            float preservationCoefficient;

            // Zero lateral deviation here, so the anticipated point lies on the racing line
            // itself.
            _racingLineAnalyzer.TryGetPosition(0f, ref anticipationLength, float.MaxValue, 0f, 
                ref anticipatedMinSignedCurvatureRadius, ref anticipatedMinSignedCurvatureRadiusDistance, 
                ref anticipatedMaxNegativeSlopeRadius, ref anticipatedMaxNegativeSlopeRadiusDistance, 
                out _anticipatedRacingLinePosition, out item, out preservationCoefficient);

            float cautionCoefficient = _useDefaultVelocityCautionCoefficient ? _defaultVelocityCautionCoefficient :
                _velocityCautionCoefficient;
            float longitudinalVelocity = _dynamics.LongitudinalVelocity;

            _anticipatedMinSignedCurvatureRadius = anticipatedMinSignedCurvatureRadius;
            _anticipatedMinSignedCurvatureRadiusDistance = anticipatedMinSignedCurvatureRadiusDistance;
            _anticipatedMaxNegativeSlopeRadius = anticipatedMaxNegativeSlopeRadius;
            _anticipatedMaxNegativeSlopeRadiusDistance = anticipatedMaxNegativeSlopeRadiusDistance;

            Vector3 lineToTarget = _anticipatedRacingLinePosition - _dynamics.Position;
            // Radius of the arc from the vehicle to the anticipated point, taken about the ground
            // normal.
            float groundVelocityRadius = Mathf.Abs(RacingLineItem.GetCurvatureRadius(_dynamics.ComputeGroundNormal(),
                lineToTarget, _dynamics.GetAxis(Axis.Longitudinal)));

            // Scaled by caution plus distance times (1 - caution): with caution 0.85 and a point
            // 20 away the radius is multiplied by 0.85 + 20 × 0.15 = 3.85.
            groundVelocityRadius *= cautionCoefficient + lineToTarget.magnitude * (1f - cautionCoefficient);

            // Almost stopped with a target inside a tight arc: hero vehicles get their maximum
            // velocity, others their minimum, and the turn and jump flags keep their previous
            // values.
            if (_dynamics.IsSlowerThan(2f) && groundVelocityRadius < 1f)
            {
                anticipatedMaxVelocity = (_dynamics.IsHero) ? _dynamics.MaxVelocity : _dynamics.MinVelocity;
                return true;
            }

            float curveRadiusForCaution = Mathf.Abs(anticipatedMinSignedCurvatureRadius);
            
            // Stability issues while braking / downshifting... Vehicle is also probably jumping closer to the target when they are close...
            // Blended by weights, as from + (to - from) * t loses the ground radius against a straight's float.MaxValue.
            if (groundVelocityRadius < curveRadiusForCaution)
            {
                // Weight 0 at 10 m/s or less and 1 at 20 or more; at 15 m/s a curve of 80 and a
                // ground radius of 40 blend to 60.
                float groundVelocityRadiusWeight = Utils.ClampedIntervalLerp(Mathf.Abs(longitudinalVelocity), 10f, 20f, 0f, 1f);
                curveRadiusForCaution = (1f - groundVelocityRadiusWeight) * curveRadiusForCaution + groundVelocityRadiusWeight * groundVelocityRadius;
            }
            
            // A product of 0.5 multiplies the slope radius by 2.6; a larger product gives a
            // smaller factor.
            float cautiousMaxNegativeSlope = _jumpCautionCoefficient * _maxJumpCautionCoefficient;
            anticipatedMaxNegativeSlopeRadius *= Utils.ClampedIntervalLerp(cautiousMaxNegativeSlope, 0f, 
                1f, 5f, 0.2f);

            float anticipatedMaxCurveVelocity, anticipatedMaxSlopeVelocity;
            // Either limit failing aborts with -1 and false, leaving the turn and jump flags
            // untouched.
            if (!_dynamics.TryGetCurveMaxVelocity(curveRadiusForCaution, out anticipatedMaxCurveVelocity) || 
                !_dynamics.TryGetSlopeMaxVelocity(anticipatedMaxNegativeSlopeRadius, out anticipatedMaxSlopeVelocity))
            {
                anticipatedMaxVelocity = -1f;
                return false;
            }
            // These flags feed TryUpdateControls (no lateral deviation before a jump, no random
            // deviation before a turn).
            _dynamics.HasTurnAhead = anticipatedMaxCurveVelocity < longitudinalVelocity;
            _dynamics.HasJumpAhead = anticipatedMaxSlopeVelocity < longitudinalVelocity;

            anticipatedMaxVelocity = Mathf.Min(anticipatedMaxCurveVelocity, anticipatedMaxSlopeVelocity);
            
            // Adds up to 40 m/s at caution 0 and nothing at caution 1, shrinking to nothing as the
            // limit reaches 40: caution 0.85 and a limit of 20 add 6 × 0.5 = 3, giving 23.
            anticipatedMaxVelocity += Utils.ClampedIntervalLerp(cautionCoefficient, 0f, 1f, 40f, 0f) * 
                Utils.ClampedIntervalLerp(anticipatedMaxVelocity, 0f, 40f, 1f, 0f);
            
            float locallockMaxVelocity = anticipatedMaxVelocity;
         
            // Avoidance runs only after the start checkpoint is crossed and while vehicle
            // collisions are enabled; it works on a copy so the result can be blended.
            _isBrakingToAvoidOpponents = _racingLineAnalyzer.HasCrossedStartCheckpoint && BaseCollider.IsCollisionBetweenVehiclesEnabled &&
                TryUpdateAnticipatedMaxVelocityToAvoidOpponents(ref locallockMaxVelocity);

            // Coefficient 1 takes the avoidance value outright; own 30, avoidance 24 and
            // coefficient 0.5 give 27.
            if (_isBrakingToAvoidOpponents)
                anticipatedMaxVelocity = Mathf.Lerp(anticipatedMaxVelocity, locallockMaxVelocity,
                    _frontOpponentAvoidanceCoefficient);

            return true;
        }

        private bool TryApplyHeroData()
        {
            OpponentRaceData heroRaceData = _dynamics.HeroRaceData;
            // Reports only whether hero race data and an analyzer are both present.
            if (heroRaceData == null || _racingLineAnalyzer == null)
                return false;

            return true;
        }

        #endregion

        #region Lock Methods: Internal Methods

        private void InitializeControllers(float proportionalGain = 0.5f, float integralGain = 2f, float derivativeGain = 0.02f)
        {
            // Limits are set only on first creation; later calls update the three gains and keep
            // the earlier limits.
            if (_steeringControlController == null)
            {
                // The variable named minCurvatureRadius holds the maximum steering angle at zero
                // curve, in radians, which is then converted to a radius.
                float minCurvatureRadius = _dynamics.SteeringControl.GetMaxAngleInDegFromCurve(0f) * 
                    Constants.DegToRad;
                // The input range is twice the inverse of the tightest radius; a 5 m radius gives
                // ±0.4, while the output is limited to -1..1.
                float maxInvCurvatureRadius = 2f / _dynamics.GetCurvatureRadiusFromSteeringAngle(minCurvatureRadius);
                // The controller reads through GetInvCurvatureRadius and
                // GetInvCurvatureRadiusCommand and writes through SetSteeringControlPosition, so
                // it works on the fields of this instance.
                _steeringControlController = new PidController(proportionalGain, integralGain,
                    derivativeGain, -maxInvCurvatureRadius, maxInvCurvatureRadius, -1f, 1f, GetInvCurvatureRadius, 
                    GetInvCurvatureRadiusCommand, SetSteeringControlPosition);
            }
            else
            {
                _steeringControlController.ProportionalGain = proportionalGain;
                _steeringControlController.IntegralGain = integralGain;
                _steeringControlController.DerivativeGain = derivativeGain;
            }
        }

        /// <summary>
        /// Sets the flag, creates or re-gains the controller, then clears every command and
        /// position so no earlier value is applied before the PID starts.
        /// </summary>
        internal void StartControllers(float proportionalGain = 0.5f, float integralGain = 2f, float derivativeGain = 0.02f)
        {
            _areControllersStarted = true;

            InitializeControllers(proportionalGain, integralGain, derivativeGain);

            // Velocity control stays off until a VelocityCommand is set.
            _velocityCommand = float.MaxValue;
            _enginePedalPosition = 0f;
            _handBrakePosition = 0f;
            _brakingControlPedalPosition = 0f;
            _invCurvatureRadiusCommand = 0f;
            _steeringControlPosition = 0f;

            _steeringControlController.Start();
        }

        /// <summary>
        /// Returns false without touching gains or commands when already started.
        /// </summary>
        internal bool TryStartControllers(float proportionalGain = 0.5f, float integralGain = 2f, float derivativeGain = 0.02f)
        {
            if (AreControllersStarted)
                return false;

            StartControllers(proportionalGain, integralGain, derivativeGain);
            return true;
        }

        /// <summary>
        /// The step length doubles as the anticipation time, so pedal ramps span one step of
        /// deceleration or acceleration.
        /// </summary>
        internal void UpdateControllers(float deltaTime)
        {
            if (_velocityCommand != float.MaxValue)
                TryApplyVelocityCommand(_velocityCommand, deltaTime);

            // A zero inverse command skips the PID and centres the steering.
            if (_invCurvatureRadiusCommand != 0f)
                _steeringControlController.Compute(deltaTime);
            else
                _steeringControlPosition = 0f;
        }

        /// <summary>
        /// Returns false while stopped so callers can tell no update ran.
        /// </summary>
        internal bool TryUpdateControllers(float timeStep)
        {
            if (AreControllersStopped)
                return false;

            UpdateControllers(timeStep);

            return true;
        }

        /// <summary>
        /// Requires the controller to exist, which a prior start guarantees.
        /// </summary>
        internal void StopControllers()
        {
            _areControllersStarted = false;
            _steeringControlController.Stop();
        }

        internal bool TryStopControllers()
        {
            if (AreControllersStopped)
                return false;

            StopControllers();
            return true;
        }

        #endregion

        #region Lock Methods: Helper Methods

        /// <summary>
        /// The pedal is fully on only when the rpm gap is at least one step of acceleration:
        /// command 4000, rpm 3900 and 6000 rpm/s over 0.02 s give 120, so a gap of 100 leaves it at
        /// 0.
        /// </summary>
        private void SetEngineVelocity(float engineRpmCommand, float deltaTime)
        {
            Engine engine = _dynamics.Engine;
            float engineRpmDelta = engineRpmCommand - engine.Rpm;
            float engineRpmAcceleration = engine.AccelerationInRpmPerSecond * deltaTime;
            _enginePedalPosition = (engineRpmDelta >= engineRpmAcceleration) ? 1f : 0f;
        }

        /// <summary>
        /// Chooses engine or brake from how far the command is from the current speed, scaled by
        /// the anticipation time, and records the limits it used.
        /// </summary>
        private bool TryApplyVelocityCommand(float velocityCommand, float anticipationTime)
        {
            // Both pedals are released first so every early return leaves them at 0.
            _enginePedalPosition = 0f;
            _brakingControlPedalPosition = 0f;

            // No command, or a blocked front, means no pedals and a neutral colour.
            if ((velocityCommand == float.MaxValue) || _dynamics.HasObstacleAhead)
            {
                _racingLineColorCoefficient = 0f;
                return false;
            }

            float longitudinalVelocity = _dynamics.LongitudinalVelocity;
            // On failure the colour and stored limits keep their previous values.
            if (!_dynamics.TryGetStraightLineMotionData(ref _motiondata, longitudinalVelocity))
                return false;

            float engineDeceleration = _motiondata.UnloadedEngineDeceleration;
            float engineAcceleration = _motiondata.LoadedEngineMeasure.LongitudinalAcceleration;
            float maxBrakingDesceleration = _motiondata.MaxBrakingMeasure.LongitudinalAcceleration;

            float longitudinalVelocityDelta = velocityCommand - longitudinalVelocity;
            float engineVelocityDeceleration = engineDeceleration * anticipationTime;

            // Engine branch when the speed gap is no worse than the engine braking span; with -3,
            // 5 and a time of 1, a gap of -1 maps to a pedal of 0.25.
            if (longitudinalVelocityDelta >= engineVelocityDeceleration)
            {
                float engineVelocityAcceleration = engineAcceleration * anticipationTime;
                _enginePedalPosition = Utils.ClampedIntervalLerp(longitudinalVelocityDelta, 
                    engineVelocityDeceleration, engineVelocityAcceleration, 0f, 1f);
                
                _racingLineColorCoefficient = Utils.ClampedIntervalLerp(_enginePedalPosition, 1f, 0f, 0f, 0.5f);
            }
            else
            {
                // Brake branch: with maximum braking -10 and a time of 1, a gap of -5 gives a
                // pedal of 0.5 and a colour of 0.75.
                float maxBrakingVelocityDesceleration = maxBrakingDesceleration * anticipationTime;
                _brakingControlPedalPosition = Utils.ClampedIntervalLerp(longitudinalVelocityDelta, 0f, 
                    maxBrakingVelocityDesceleration, 0f, 1f);
                
                _racingLineColorCoefficient = Utils.Lerp(0.5f, 1f, _brakingControlPedalPosition);
            }

            // Stored only when pedals were actually computed, so these properties show the last
            // applied limits.
            _maxEngineDeceleration = engineDeceleration;
            _maxEngineAcceleration = engineAcceleration;
            _maxBrakingDeceleration = maxBrakingDesceleration;
            _velocityCommand = velocityCommand;
            return true;
        }

        /// <summary>
        /// Averages curvature radii from triples of recorded positions: the newest one, the one i
        /// steps back and the one 2i steps back.
        /// </summary>
        private bool TryUpdateCurvatureRadius()
        {
            if (!_positionRecorder.IsValid)
            {
                _curvatureRadius = float.MaxValue;
                return false;
            }

            float sumOfCurvatureRadii = 0f;

            Vector3 up = _dynamics.ComputeGroundNormal();
            // With 10 samples there are 4 triples, i from 1 to 4, reaching back 8 samples.
            int valueCount = (_positionRecorder.ValueCount / 2) - 1;

            for (int i = 1; i <= valueCount; i++)
            {
                Vector3 previousValue = _positionRecorder.GetPreviousValue(i);
                float currentCurvatureRadius = RacingLineItem.GetCurvatureRadius(up,
                    _positionRecorder.Value - previousValue, previousValue - _positionRecorder.GetPreviousValue(2 * i));
                sumOfCurvatureRadii += currentCurvatureRadius;
            }

            _curvatureRadius = sumOfCurvatureRadii / valueCount;
            return true;
        }

        private float GetInvCurvatureRadius()
        {
            // Mirrors the command getter: a radius too small to invert gives ±float.MaxValue.
            return (Mathf.Abs(_curvatureRadius) < Mathf.Epsilon) ? Mathf.Sign(_curvatureRadius) * float.MaxValue :
                1f / _curvatureRadius;
        }

        private float GetInvCurvatureRadiusCommand()
        {
            return _invCurvatureRadiusCommand;
        }

        /// <summary>
        /// Output callback of the steering PID controller.
        /// </summary>
        internal void SetSteeringControlPosition(float steeringControlPosition)
        {
            _steeringControlPosition = steeringControlPosition;
        }

        /// <summary>
        /// Each time the period elapses the timer resets and a reaction happens when the random
        /// draw exceeds 0.2; otherwise it returns false.
        /// </summary>
        private bool GetRandomStartContextReaction(float deltaTime)
        {
            _startContextReactionTimer += deltaTime;
            if (_startContextReactionTimer < _startContextReactionPeriod)
                return false;

            _startContextReactionTimer = 0f;
            return (_random.Next(0f, 1f) > 0.2);
        }

        /// <summary>
        /// At each period the damper's target moves by a random amount within ±range and is clamped
        /// to ±maximum; the damper advances every call.
        /// </summary>
        private float GetRandomLateralDeviationCoefficient(float deltaTime)
        {
            _randomLateralDeviationUpdateTimer += deltaTime;

            if (_randomLateralDeviationUpdateTimer >= _randomLateralDeviationUpdatePeriod)
            {
                float randomLateralDeviationCoefficientCommand = _randomLateralDeviationCoefficientDamper.ValueCommand;
                randomLateralDeviationCoefficientCommand += _random.Next(-_randomLateralDeviationCoefficientRangeSize,
                    _randomLateralDeviationCoefficientRangeSize);
                // A target of 0.025 plus 0.01 is clamped to 0.03 with the default maximum.
                randomLateralDeviationCoefficientCommand = Mathf.Clamp(randomLateralDeviationCoefficientCommand,
                    -_maxRandomLateralDeviationCoefficient, _maxRandomLateralDeviationCoefficient);
                _randomLateralDeviationCoefficientDamper.ValueCommand = randomLateralDeviationCoefficientCommand;
                
                _randomLateralDeviationUpdateTimer = 0f;
            }

            _randomLateralDeviationCoefficientDamper.UpdateValue(deltaTime);

            return _randomLateralDeviationCoefficientDamper.Value;
        }

        private Vector3 UpdateSteeringControlDirectionToAvoidWalls(Vector3 steeringControlDirection)
        {
            // Uses the wall distances that TryUpdateControls read just before.
            Vector3 right = _racingLineAnalyzer.GetInterpolatedRight();

            float projectedTrendAlongRight = steeringControlDirection.DotProduct(right);
            // Acts only when steering points toward the nearer wall; equal distances leave the
            // direction unchanged.
            if ((_leftWallDistance < _rightWallDistance && projectedTrendAlongRight < 0f) || 
                (_leftWallDistance > _rightWallDistance && projectedTrendAlongRight > 0f))
            {
                float smallestWallDistance = Mathf.Min(_leftWallDistance, _rightWallDistance);
                // The correction fades out as the sideways component grows from 0.2 to 0.4 and as
                // the nearest wall moves from 0.2 to 1 away.
                float trendCancelCoefficient = Utils.ClampedIntervalLerp(Mathf.Abs(projectedTrendAlongRight),
                    0.2f, 0.4f, 1f, 0f);
                float wallCancelCoefficient = Utils.ClampedIntervalLerp(smallestWallDistance, 0.2f, 1f,
                    trendCancelCoefficient, 0f);
                // A sideways component of -0.25 gives 0.75, a wall at 0.6 gives 0.375, so 37.5
                // percent of the sideways part is removed; the result is not normalised again.
                steeringControlDirection -= wallCancelCoefficient * right * steeringControlDirection.DotProduct(right);
            }

            return steeringControlDirection;
        }

        #endregion

        #region Lock Methods

        /// <summary>
        /// Weighted average of the vehicle's own steering (weight 1) and each active avoidance
        /// request; own 0.2 with one request of -1 at weight 0.1 gives (0.2 - 0.1) / 1.1 ≈ 0.09.
        /// </summary>
        private void UpdateSteeringControlPositionToAvoidOpponents(float deltaTime, 
            ref float averageSteeringControlPosition)
        {
            float localSteeringControlPosition = averageSteeringControlPosition;

            float averageWeights = 1f;

            float leftDistance, rightDistance;
            _racingLineAnalyzer.GetWallDistances(out leftDistance, out rightDistance);

            OpponentRaceData lateralOpponentRaceData = _dynamics.LateralOpponentRaceData;
            if (lateralOpponentRaceData != null && lateralOpponentRaceData.IsOpponent)
            {
                float distanceToOpponent = Mathf.Abs(lateralOpponentRaceData.LocalOffset.x);
                float lateralCaution = 1.5f * _lateralCautionDistanceAgainstOpponent;

                // The window is 1.5 times the lateral caution distance; outside it the opponent
                // adds neither request nor weight.
                if (distanceToOpponent <= lateralCaution)
                {
                    // Steer away from the opponent's side: a positive offset asks for -1.
                    float lateralCautionRequested = -Mathf.Sign(lateralOpponentRaceData.LocalOffset.x);
                    
                    // Worry only when either the hero or the opponent is goind in the opposite direction; i.e. if it needs to avoid the hero.
                    if (lateralOpponentRaceData.LocalOverlappingCoefficient.z < 0f)
                        lateralCautionRequested = Utils.ClampedIntervalLerp(lateralOpponentRaceData.LocalOverlappingCoefficient.z,
                            0f, -0.5f, localSteeringControlPosition, lateralCautionRequested);
                    
                    // At the window edge the request equals the vehicle's own steering and at the
                    // caution distance it is the full request; with a caution of 0.5 and a
                    // distance of 0.6, 0.2 becomes -0.52.
                    lateralCautionRequested = Utils.ClampedIntervalLerp(distanceToOpponent, lateralCaution,
                        _lateralCautionDistanceAgainstOpponent, localSteeringControlPosition, lateralCautionRequested);

                    averageSteeringControlPosition += _lateralCautionAgainstOpponentWeight * lateralCautionRequested;
                    averageWeights += _lateralCautionAgainstOpponentWeight;
                }
            }

            OpponentRaceData frontOpponentRaceData = _dynamics.FrontOpponentRaceData;
            // The front window extends 2 beyond the caution distance.
            float frontLockDistanceToAvoidOpponent = _frontCautionDistanceAgainstOpponent + 2f;

            if (frontOpponentRaceData != null && frontOpponentRaceData.LocalOffset.z.IsContained(0f, 
                frontLockDistanceToAvoidOpponent)) // Added a offset since you don't want to complete overtake nor target a specific angle.
            {
                // The side is chosen once, opposite the lateral overlap, and kept until the
                // vehicle leaves the window.
                if (_opponentOvertackingSign == 0f)
                    _opponentOvertackingSign = -Mathf.Sign(frontOpponentRaceData.LocalOverlappingCoefficient.x);

                // Own steering at the window edge, the full overtaking side at the caution
                // distance.
                float frontCautionRequested = Utils.ClampedIntervalLerp(frontOpponentRaceData.LocalOffset.z,
                    frontLockDistanceToAvoidOpponent, _frontCautionDistanceAgainstOpponent,
                    localSteeringControlPosition, _opponentOvertackingSign);

                averageSteeringControlPosition += _opponentOvertackingWeight * frontCautionRequested;
                averageWeights += _opponentOvertackingWeight;
            }
            else
            {
                _opponentOvertackingSign = 0;
            }

            OpponentRaceData heroLateralOpponentRaceData = _dynamics.HeroLateralOpponentRaceData;
            if (heroLateralOpponentRaceData != null)
            {
                float distanceToHero = Mathf.Abs(heroLateralOpponentRaceData.LocalOffset.x);
                // Same window rule as for opponents, with the hero caution distance.
                float lateralCaution = 1.5f * _lateralCautionDistanceAgainstHero;

                if (distanceToHero <= lateralCaution)
                {
                    // Away from the hero's side, blended by longitudinal overlap below as for
                    // opponents.
                    float lateralCautionRequired = -Mathf.Sign(heroLateralOpponentRaceData.LocalOffset.x);

                    // Worry only when either the hero or the opponent is goind in the opposite direction; i.e. if it needs to avoid the hero.
                    if (heroLateralOpponentRaceData.LocalOverlappingCoefficient.z < 0f)
                        lateralCautionRequired = Utils.ClampedIntervalLerp(heroLateralOpponentRaceData.LocalOverlappingCoefficient.z,
                            0f, -0.5f, localSteeringControlPosition, lateralCautionRequired);

                    lateralCautionRequired = Utils.ClampedIntervalLerp(distanceToHero, lateralCaution, _lateralCautionDistanceAgainstHero,
                        localSteeringControlPosition, lateralCautionRequired);

                    // This affects the average weights ratio between other vehicles, not the weight against the hero.
                    averageSteeringControlPosition += _lateralCautionAgainstHeroWeight * lateralCautionRequired;
                    averageWeights += _lateralCautionAgainstHeroWeight;
                }
            }

            OpponentRaceData heroFrontOpponentRaceData = _dynamics.HeroFrontOpponentRaceData;
            // Same extended front window, measured against the hero.
            float frontLockDistanceToAvoidHero = _frontCautionDistanceAgainstHero + 2f;

            if (heroFrontOpponentRaceData != null && heroFrontOpponentRaceData.LocalOffset.z.IsContained(0f,
                frontLockDistanceToAvoidHero)) // Added a offset since you don't want to complete overtake nor target a specific angle.
            {
                // The hero side is kept separately from the opponent side so each can be cleared
                // on its own.
                if (_heroOvertackingSign == 0f)
                    _heroOvertackingSign = -Mathf.Sign(heroFrontOpponentRaceData.LocalOverlappingCoefficient.x);

                float frontCautionRequired = Utils.ClampedIntervalLerp(heroFrontOpponentRaceData.LocalOffset.z,
                    frontLockDistanceToAvoidHero, _frontCautionDistanceAgainstHero, localSteeringControlPosition, 
                    _heroOvertackingSign);

                averageSteeringControlPosition += _heroOvertackingWeight * frontCautionRequired;
                averageWeights += _heroOvertackingWeight;
            }
            else
            {
                _heroOvertackingSign = 0f;
            }

            // Divides by one plus the weights actually added, so with no active request the value
            // is unchanged.
            averageSteeringControlPosition /= averageWeights;
        }

        /// <summary>
        /// Applies the filtered velocity limit, then picks a lateral deviation, samples target
        /// points on the racing line and sets the steering position.
        /// </summary>
        internal bool TryUpdateControls(float lateralDeviationPreservationCoefficient, 
            bool hasRandomLateralDeviation, float deltaTime)
        {
            if (_racingLineAnalyzer == null)
                return false;

            // While motion is locked only start-context rpm is handled; velocity and steering are
            // left untouched.
            if (_dynamics.IsMotionLocked)
            {
                if (GetRandomStartContextReaction(deltaTime))
                {
                    // Aims at the middle of the perfect zone: 5000 and 6000 rpm give 5500.
                    float engineRpmCommand = 0.5f * (_dynamics.StartContext.MinPerfectZoneEngineRpm + 
                        _dynamics.StartContext.MaxPerfectZoneEngineRpm);
                    SetEngineVelocity(engineRpmCommand, deltaTime);
                }
                return true;
            }

            // A 1 s anticipation while braking for vehicles ahead, the configured time otherwise.
            float anticipationTime = (_isBrakingToAvoidOpponents) ? 1f : _anticipationTime;
            TryApplyVelocityCommand(AnticipatedMaxVelocity, anticipationTime);

            // In the air the velocity command is still applied but the steering is centred.
            if (_dynamics.IsOnAir)
            {
                _steeringControlPosition = 0f;
                return true;
            }

            // Refreshes the fields that the wall correction and the next hero braking check read.
            _racingLineAnalyzer.GetWallDistances(out _leftWallDistance, out _rightWallDistance);

            float actualLateralDeviationCoefficient = lateralDeviationPreservationCoefficient * 
                _racingLineAnalyzer.LateralDeviationCoefficient;

            float furtherLateralDeviationCoefficient = 0f;
            // No lateral deviation is added before a jump.
            if (!_dynamics.HasJumpAhead)
            {
                float maxActualLateralDeviationCoefficient = _maxLateralDeviationCoefficient;

                if (_dynamics.IsOpponent)
                {
                    // For opponents, distance to the tightest curve maps 0..200 to 50..200; a
                    // curve 100 away gives 125.
                    float anticipatedPinpointDistance = Utils.ClampedIntervalLerp(Mathf.Abs(
                        _anticipatedMinSignedCurvatureRadiusDistance), 0f, 200f, 50f, 200f);
                    // Then the curve radius maps 0..that distance to 0..maximum; a radius of 50
                    // with 125 and a maximum of 0.6 gives 0.24.
                    maxActualLateralDeviationCoefficient = Utils.ClampedIntervalLerp(Mathf.Abs(
                        _anticipatedMinSignedCurvatureRadius), 0f, anticipatedPinpointDistance, 0f, 
                        maxActualLateralDeviationCoefficient);
                }

                // HACK v3: Crado, juste pour éviter que le vehicule hero s'écroule dans les virages à plat serrés en début de partie.
                const float maxMainDistanceToApplyMaxDev = 100f;
                // The extra term is 0 at main distance 0 and becomes the clamp correction by 100:
                // a deviation of 0.5 with a maximum of 0.24 gets -0.26.
                furtherLateralDeviationCoefficient = Utils.ClampedIntervalLerp(_racingLineAnalyzer.MainDistance, 0f, 
                    maxMainDistanceToApplyMaxDev, actualLateralDeviationCoefficient, 
                    Mathf.Clamp(actualLateralDeviationCoefficient, -maxActualLateralDeviationCoefficient, maxActualLateralDeviationCoefficient)) -
                    actualLateralDeviationCoefficient;
            
                // Random deviation applies only on straights, past 100 of main distance, when
                // requested and allowed.
                if(!_dynamics.HasTurnAhead && _racingLineAnalyzer.MainDistance >= maxMainDistanceToApplyMaxDev &&
                    hasRandomLateralDeviation && _maxRandomLateralDeviationCoefficient > 0f)
                {
                   furtherLateralDeviationCoefficient += GetRandomLateralDeviationCoefficient(deltaTime);
                }
            }

            actualLateralDeviationCoefficient += furtherLateralDeviationCoefficient;

            // Requests the target. Deviates it if needed in order to try to avoid leaving the track, etc.
            float anticipationLength = 10f;
            RacingLineItem actualItem;
            float actualPreservationCoefficient;
            float anticipatedMinSignedCurvatureRadius = float.MaxValue;
            float anticipatedMinSignedCurvatureRadiusDistance = 0f;
            float anticipatedMaxNegativeSlopeRadius = float.MinValue;
            float anticipatedMaxNegativeSlopeRadiusDistance = 0f;

            // The first lookup 10 along the line finds the tightest curve near the vehicle and
            // overwrites the stored anticipated point with a deviated one.
            _racingLineAnalyzer.TryGetPosition(0f, ref anticipationLength, float.MaxValue, actualLateralDeviationCoefficient,
                ref anticipatedMinSignedCurvatureRadius, ref anticipatedMinSignedCurvatureRadiusDistance, 
                ref anticipatedMaxNegativeSlopeRadius, ref anticipatedMaxNegativeSlopeRadiusDistance,
                out _anticipatedRacingLinePosition, out actualItem, out actualPreservationCoefficient);

            // Look further along the abscissa curve in order to steer efficiently.
            anticipationLength = Utils.ClampedIntervalLerp(Mathf.Abs(anticipatedMinSignedCurvatureRadius), 30f, 100f, 0f, 10f);

            Vector3 targetPosition;
            RacingLineItem anticipatedItem;
            float anticipatedPreservationCoefficient;

            // A second lookup goes further on gentle curves: radius 30 or less gives 0, 100 or
            // more gives 10, 65 gives 5.
            _racingLineAnalyzer.TryGetPosition(0f, ref anticipationLength, float.MaxValue, actualLateralDeviationCoefficient, 
                out targetPosition, out anticipatedItem, out anticipatedPreservationCoefficient);

            // Three more points, each 2 further along from the previous one, are averaged with the
            // first to steady the aim.
            Vector3 targetPosition2 = anticipatedItem.GetPositionRec(targetPosition, 2f, float.MaxValue, 
                actualLateralDeviationCoefficient, out anticipatedItem, out anticipatedPreservationCoefficient);
            Vector3 targetPosition3 = anticipatedItem.GetPositionRec(targetPosition2, 2f, float.MaxValue, 
                actualLateralDeviationCoefficient, out anticipatedItem, out anticipatedPreservationCoefficient);
            Vector3 targetPosition4 = anticipatedItem.GetPositionRec(targetPosition3, 2f, float.MaxValue , 
                actualLateralDeviationCoefficient, out anticipatedItem, out anticipatedPreservationCoefficient);

            // Computes the steering control direction and position.
            Vector3 steeringControlDirection = (0.25f * targetPosition + 0.25f * targetPosition2 + 0.25f * targetPosition3 + 0.25f * targetPosition4 -
                _dynamics.GetSteeringControlOrigin()).normalized;

            float averageSteeringControlPosition = 0f;
            // Hero vehicles steer straight at the averaged target, skipping wall and vehicle
            // avoidance.
            if (_dynamics.IsHero)
            {
                averageSteeringControlPosition = _dynamics.GetSteeringControlPositionFromDirection(steeringControlDirection);
            }
            else
            {
                steeringControlDirection = UpdateSteeringControlDirectionToAvoidWalls(steeringControlDirection);

                averageSteeringControlPosition = _dynamics.GetSteeringControlPositionFromDirection(steeringControlDirection);

                if (BaseCollider.IsCollisionBetweenVehiclesEnabled)
                    UpdateSteeringControlPositionToAvoidOpponents(deltaTime, ref averageSteeringControlPosition);
            }

            // Written directly, independent of the PID controller's output callback.
            _steeringControlPosition = averageSteeringControlPosition;
            return true;
        }

        /// <summary>
        /// Runs the same anticipation as PreSimulate and then controls with no lateral deviation
        /// and no randomness; previous velocities are not saved here.
        /// </summary>
        internal void ForceUpdateControlPositions(float deltaTime)
        {
            if (!_dynamics.HasDataExtracted)
            {
                UpdateObstacleStates();

                float anticipatedMaxVelocity;
                if (TryComputeAnticipatedData(out anticipatedMaxVelocity))
                    _anticipatedMaxVelocityFilter.AddValue(anticipatedMaxVelocity);

                TryApplyHeroData();
            }

            TryUpdateControls(0f, false, deltaTime);
        }

        /// <summary>
        /// Does nothing before Dynamics is initialized; otherwise a nonzero level is added and zero
        /// reapplies the current settings.
        /// </summary>
        internal bool TryUpdateDynamicSettings()
        {
            if (!_dynamics.IsInitialized)
                return false;

            if (_additionalDynamicSettingsLevel != 0f)
                _dynamics.AddDynamicSettingsLevel(_additionalDynamicSettingsLevel);
            else
                _dynamics.SetDynamicSettings(_dynamics.DynamicSettings);

            return true;
        }

        #endregion

        #endregion
    }
}
