using Drasario.Common;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Vehicle
{
    /// <summary>
    /// A context to manage the vehicle start.
    /// </summary>
    public class StartContext : BaseContext
    {
        #region Instance Fields

        /// <summary>
        /// A value indicating whether the vehicle is stopped.
        /// </summary>
        private bool _isVehicleStopped = false;

        /// <summary>
        /// A value.
        /// </summary>
        private float _successCoefficient = float.MinValue;

        /// <summary>
        /// A value.
        /// </summary>
        private float _timeBeforeDeactivation = 3f;

        /// <summary>
        /// A value.
        /// </summary>
        private float _velocityDeactivation = 10f;

        /// <summary>
        /// A value.
        /// </summary>
        private float _minOptimalZoneEngineRedLineCoefficient = 0.8f;

        /// <summary>
        /// A value.
        /// </summary>
        private float _minOptimalZoneEngineVelocity = -1f;

        /// <summary>
        /// A value.
        /// </summary>
        private float _minPerfectZoneEngineRedLineCoefficient = 0.9f;

        /// <summary>
        /// A value.
        /// </summary>
        private float _minPerfectZoneEngineVelocity = -1f;

        /// <summary>
        /// A value.
        /// </summary>
        private float _maxPerfectZoneEngineRedLineCoefficient = 1.1f;

        /// <summary>
        /// A value.
        /// </summary>
        private float _maxPerfectZoneEngineVelocity = -1f;

        /// <summary>
        /// A value.
        /// </summary>
        private float _maxOptimalZoneEngineRedLineCoefficient = 1.2f;

        /// <summary>
        /// A value.
        /// </summary>
        private float _maxOptimalZoneEngineVelocity = -1f;

        /// <summary>
        /// A value.
        /// </summary>
        private float _minOptimalZoneSuccessCoefficient = -1f;

        /// <summary>
        /// A value.
        /// </summary>
        private float _maxOptimalZoneSuccessCoefficient = -1f;

        /// <summary>
        /// A value.
        /// </summary>
        private float _successEngineExtraTorqueScale = 0.5f;

        /// <summary>
        /// A value.
        /// </summary>
        private float _successExtraFrictionScale = 0.5f;

        /// <summary>
        /// A value.
        /// </summary>
        private float _failExtraFrictionScale = -0.5f;

        /// <summary>
        /// A value.
        /// </summary>
        private float _timer = 0f;

        /// <summary>
        /// A value.
        /// </summary>
        private StartContextEventArgs _eventArgs = new StartContextEventArgs();

        /// <summary>
        /// A value.
        /// </summary>
        private System.EventHandler<StartContextEventArgs> _eventHandler = null;

        #endregion
        #region Constructors

        /// <summary>
        /// Zone engine velocities start at -1 and are only derived from the red line when a
        /// coefficient setter runs, so the zones stay unusable until DeserializeDescription or an
        /// inspector assignment sets them.
        /// </summary>
        internal StartContext(Dynamics dynamics) : base(dynamics) { }

        #endregion
        #region Instance Properties

        /// <summary>
        /// A value indicating whether the vehicle is stopped.
        /// </summary>
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsVehicleStopped => _isVehicleStopped;

        /// <summary>
        /// A value.
        /// </summary>
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float SuccessCoefficient => _successCoefficient;

        /// <summary>
        /// A value.
        /// </summary>
        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float TimeBeforeDeactivation
        {
            get => _timeBeforeDeactivation;
            // A negative delay is stored as 0, which makes IsActivatable fail as soon as the timer
            // has run once.
            set => _timeBeforeDeactivation = Mathf.Max(0f, value);
        }

        /// <summary>
        /// A value.
        /// </summary>
        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float VelocityDeactivationInKmph
        {
            get => _velocityDeactivation * Constants.MpsToKmph;
            // Stored in metres per second, because it is compared with LongitudinalVelocity.
            // Setting 36 km/h stores 10 m/s.
            set => _velocityDeactivation = Mathf.Max(0f, value) * Constants.KmphToMps;
        }

        /// <summary>
        /// A value.
        /// </summary>
        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float MinOptimalZoneEngineRedLineCoefficient
        {
            get => _minOptimalZoneEngineRedLineCoefficient;
            set
            {
                float _value = Mathf.Clamp01(value);

                _minOptimalZoneEngineRedLineCoefficient = _value;
                // The red line is read once here, so a later change to _dynamics.Engine.RedLine
                // leaves this zone bound stale until the coefficient is set again. With a red line
                // of 600 and 0.8, the bound is 480.
                _minOptimalZoneEngineVelocity = _value * _dynamics.Engine.RedLine;
            }
        }

        /// <summary>
        /// A value.
        /// </summary>
        [HideInInspector]
        public float MinOptimalZoneEngineVelocity => _minOptimalZoneEngineVelocity;

        /// <summary>
        /// A value.
        /// </summary>
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float MinOptimalZoneEngineRpm => _minOptimalZoneEngineVelocity * Constants.RpsToRpm;

        /// <summary>
        /// A value.
        /// </summary>
        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float MinPerfectZoneEngineRedLineCoefficient
        {
            get => _minPerfectZoneEngineRedLineCoefficient;
            set
            {
                float _value = Mathf.Clamp01(value);

                _minPerfectZoneEngineRedLineCoefficient = _value;
                // The coefficient is clamped to 0..1, so the perfect zone's lower bound never
                // exceeds the red line. With a red line of 600 and 0.9, the bound is 540.
                _minPerfectZoneEngineVelocity = _value * _dynamics.Engine.RedLine;
            }
        }

        /// <summary>
        /// A value.
        /// </summary>
        [HideInInspector]
        public float MinPerfectZoneEngineVelocity => _minPerfectZoneEngineVelocity;

        /// <summary>
        /// A value.
        /// </summary>
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float MinPerfectZoneEngineRpm => _minPerfectZoneEngineVelocity * Constants.RpsToRpm;

        /// <summary>
        /// A value.
        /// </summary>
        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float MaxPerfectZoneEngineRedLineCoefficient
        {
            get => _maxPerfectZoneEngineRedLineCoefficient;
            set
            {
                // Upper bounds are floored at 1 so they never fall below the red line. With a red
                // line of 600 and 1.1, the bound is 660.
                float _value = Mathf.Max(1f, value);

                _maxPerfectZoneEngineRedLineCoefficient = _value;
                _maxPerfectZoneEngineVelocity = _value * _dynamics.Engine.RedLine;
            }
        }

        /// <summary>
        /// A value.
        /// </summary>
        [HideInInspector]
        public float MaxPerfectZoneEngineVelocity => _maxPerfectZoneEngineVelocity;

        /// <summary>
        /// A value.
        /// </summary>
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float MaxPerfectZoneEngineRpm => _maxPerfectZoneEngineVelocity * Constants.RpsToRpm;

        /// <summary>
        /// A value.
        /// </summary>
        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float MaxOptimalZoneEngineRedLineCoefficient
        {
            get => _maxOptimalZoneEngineRedLineCoefficient;
            set
            {
                // With a red line of 600 and 1.2, the bound is 720. Nothing here enforces that it
                // stays above the perfect zone's upper bound.
                float _value = Mathf.Max(1f, value);

                _maxOptimalZoneEngineRedLineCoefficient = _value;
                _maxOptimalZoneEngineVelocity = _value * _dynamics.Engine.RedLine;
            }
        }

        /// <summary>
        /// A value.
        /// </summary>
        [HideInInspector]
        public float MaxOptimalZoneEngineVelocity => _maxOptimalZoneEngineVelocity;

        /// <summary>
        /// A value.
        /// </summary>
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float MaxOptimalZoneEngineRpm => _maxOptimalZoneEngineVelocity * Constants.RpsToRpm;

        /// <summary>
        /// A value.
        /// </summary>
        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float MinOptimalZoneSuccessCoefficient
        {
            get => _minOptimalZoneSuccessCoefficient;
            set => _minOptimalZoneSuccessCoefficient = Mathf.Max(0f, value);
        }

        /// <summary>
        /// A value.
        /// </summary>
        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float MaxOptimalZoneSuccessCoefficient
        {
            get => _maxOptimalZoneSuccessCoefficient;
            set => _maxOptimalZoneSuccessCoefficient = Mathf.Max(0f, value);
        }

        /// <summary>
        /// A value.
        /// </summary>
        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float SuccessEngineExtraTorqueScale
        {
            get => _successEngineExtraTorqueScale;
            set => _successEngineExtraTorqueScale = Mathf.Max(0f, value);
        }

        /// <summary>
        /// A value.
        /// </summary>
        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float SuccessExtraFrictionScale
        {
            get => _successExtraFrictionScale;
            set => _successExtraFrictionScale = Mathf.Max(0f, value);
        }

        /// <summary>
        /// A value.
        /// </summary>
        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float FailExtraFrictionScale
        {
            get => _failExtraFrictionScale;
            // The fail friction scale is held in -1..0, the opposite sign of the success scales.
            // For example, 0.3 becomes 0 and -2 becomes -1.
            set => _failExtraFrictionScale = Mathf.Max((-1f), Mathf.Min(value, 0f));
        }

        public event System.EventHandler<StartContextEventArgs> EventHandler
        {
            add
            {
                // Removing first keeps a handler from being registered twice, so a repeated
                // subscribe still gives one call per event.
                _eventHandler -= value;
                _eventHandler += value;
            }

            remove
            {
                _eventHandler -= value;
            }
        }

        #endregion
        #region Instance Methods

        /// <summary>
        /// This is a custom serialization method.
        /// </summary>
        /// <param name="writer">The serialization writer.</param>
        internal override void SerializeDescription(SerializationWriter writer)
        {
            base.SerializeDescription(writer);

            writer.Write(_timeBeforeDeactivation);
            writer.Write(_velocityDeactivation);
            writer.Write(_minOptimalZoneEngineRedLineCoefficient);
            writer.Write(_minPerfectZoneEngineRedLineCoefficient);
            writer.Write(_maxPerfectZoneEngineRedLineCoefficient);
            writer.Write(_maxOptimalZoneEngineRedLineCoefficient);
            writer.Write(_minOptimalZoneSuccessCoefficient);
            writer.Write(_maxOptimalZoneSuccessCoefficient);
            writer.Write(_successEngineExtraTorqueScale);
            writer.Write(_successExtraFrictionScale);
            writer.Write(_failExtraFrictionScale);
        }

        /// <summary>
        /// This is a custom deserialization method.
        /// </summary>
        /// <param name="reader">The serialization reader.</param>
        internal override void DeserializeDescription(SerializationReader reader)
        {
            base.DeserializeDescription(reader);

            // These two fields are written directly without their setters' clamping, so
            // out-of-range stream values are kept as read.
            _timeBeforeDeactivation = reader.ReadSingle();
            _velocityDeactivation = reader.ReadSingle();
            // The zone coefficients go through their setters so the derived engine velocities are
            // recomputed from the current red line. The read order must match
            // SerializeDescription.
            MinOptimalZoneEngineRedLineCoefficient = reader.ReadSingle();
            MinPerfectZoneEngineRedLineCoefficient = reader.ReadSingle();
            MaxPerfectZoneEngineRedLineCoefficient = reader.ReadSingle();
            MaxOptimalZoneEngineRedLineCoefficient = reader.ReadSingle();
            _minOptimalZoneSuccessCoefficient = reader.ReadSingle();
            _maxOptimalZoneSuccessCoefficient = reader.ReadSingle();
            _successEngineExtraTorqueScale = reader.ReadSingle();
            _successExtraFrictionScale = reader.ReadSingle();
            _failExtraFrictionScale = reader.ReadSingle();
        }

        /// <summary>
        /// This is a custom deserialization method.
        /// </summary>
        /// <param name="reader">The serialization reader.</param>
        internal override void DeserializeOutdatedDescription(SerializationReader reader)
        {
            base.DeserializeOutdatedDescription(reader);

            // The same layout is read as in DeserializeDescription. Both must change together with
            // the writer.
            _timeBeforeDeactivation = reader.ReadSingle();
            _velocityDeactivation = reader.ReadSingle();
            MinOptimalZoneEngineRedLineCoefficient = reader.ReadSingle();
            MinPerfectZoneEngineRedLineCoefficient = reader.ReadSingle();
            MaxPerfectZoneEngineRedLineCoefficient = reader.ReadSingle();
            MaxOptimalZoneEngineRedLineCoefficient = reader.ReadSingle();
            _minOptimalZoneSuccessCoefficient = reader.ReadSingle();
            _maxOptimalZoneSuccessCoefficient = reader.ReadSingle();
            _successEngineExtraTorqueScale = reader.ReadSingle();
            _successExtraFrictionScale = reader.ReadSingle();
            _failExtraFrictionScale = reader.ReadSingle();
        }

        /// <summary>
        /// This is a custom deserialization method.
        /// </summary>
        internal override void PostDeserializeDescription()
        {
            base.PostDeserializeDescription();
        }

        /// <summary>
        /// This is a custom destructor method.
        /// </summary>
        internal override void Destroy()
        {
            base.Destroy();

            if (_eventArgs != null)
            {
                _eventArgs.Destroy();
                _eventArgs = null;
            }
        }

        /// <summary>
        /// This manager initialization method is called on the first update frame.
        /// </summary>
        public override void Start()
        {
            base.Start();

            // float.MinValue marks a launch that has not been rated. TryApplySuccessCoefficient
            // checks for it before the timer may advance.
            _isVehicleStopped = false;
            _successCoefficient = float.MinValue;
            _timer = 0f;
            ClearExtraScaleValues();
            _eventArgs.Clear();
        }

        /// <summary>
        /// This manager method checks whether it is possible to activate this context.
        /// </summary>
        /// <returns>Whether it is possible to activate this context.</returns>
        internal override bool IsActivatable()
        {
            if (!base.IsActivatable())
            {
                return false;
            }

            // While braking, the deactivation timer restarts, so the context stays activatable as
            // long as the brake is held.
            if (_dynamics.BrakingControl.IsActive)
            {
                _timer = 0f;
            }

            // Activation needs all three conditions together. IsDeactivatable below is their exact
            // negation, so no state satisfies both or neither.
            return (!_dynamics.HasDataExtracted &&
                   _timer < _timeBeforeDeactivation &&
                   Mathf.Abs(_dynamics.LongitudinalVelocity) < _velocityDeactivation);
        }

        /// <summary>
        /// This manager method checks whether it is possible to deactivate this context.
        /// </summary>
        /// <returns>Whether it is possible to deactivate this context.</returns>
        internal override bool IsDeactivatable()
        {
            if (!base.IsDeactivatable())
            {
                return false;
            }

            return (_dynamics.HasDataExtracted ||
                   _timer >= _timeBeforeDeactivation ||
                   Mathf.Abs(_dynamics.LongitudinalVelocity) >= _velocityDeactivation);
        }

        /// <summary>
        /// This manager method tries to set the context state.
        /// </summary>
        /// <param name="state">The target state.</param>
        /// <returns>Whether it is possible to set the target state.</returns>
        protected override bool TrySetState(ContextState state)
        {
            if (!base.TrySetState(state))
            {
                return false;
            }

            if (state == ContextState.Activation)
            {
                // Each activation starts unrated, with a fresh timer and no leftover extra torque.
                _successCoefficient = float.MinValue;
                _timer = 0f;
                ClearExtraScaleValues();
            }
            else if (state == ContextState.Disabled)
            {
                ClearExtraScaleValues();
            }

            return true;
        }

        /// <summary>
        /// This manager method clears all velocity values.
        /// </summary>
        internal override void ClearVelocity() { }

        /// <summary>
        /// Raises the event.
        /// </summary>
        /// <param name="eventArgs">An event argument.</param>
        private void RaiseEvent(StartContextEventArgs eventArgs)
        {
            _eventHandler?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// This manager method clears all extra scale values.
        /// </summary>
        protected virtual void ClearExtraScaleValues()
        {
            _dynamics.Engine.ExtraTorqueScale = 0f;
        }

        /// <summary>
        /// This manager method checks whether the success coefficient can be applied.
        /// </summary>
        /// <returns>Whether the success coefficient can be applied.</returns>
        protected virtual bool TryApplySuccessCoefficient()
        {
            if (_successCoefficient == float.MinValue)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Simulates the context.
        /// </summary>
        /// <param name="deltaTime">A time interval.</param>
        private void _Simulate(float deltaTime)
        {
            if (_dynamics.BrakingControl.IsActive)
            {
                // Below 0.5 m/s the car counts as stopped. The launch is rated later, on the first
                // frame after the brake is released.
                bool isVehicleStopped = Mathf.Abs(_dynamics.LongitudinalVelocity) < 0.5f;

                _isVehicleStopped = isVehicleStopped;
                // Braking discards any earlier rating, which also stops the timer from advancing.
                _successCoefficient = float.MinValue;
            }
            else if (_dynamics.GearBox.IsReverseState)
            {
                // Reversing cancels a pending launch, so a reverse start is never rated.
                _isVehicleStopped = false;
            }
            else if (_isVehicleStopped)
            {
                float engineVelocity = _dynamics.Engine.Velocity;

                // The zones are tested in ascending order, so each branch relies on the earlier
                // bounds having failed. Below the optimal zone the score is 0, and above it the
                // score is -1, so an over-rev is distinguished from a bog-down.
                if (engineVelocity < _minOptimalZoneEngineVelocity)
                {
                    _successCoefficient = 0f;
                }
                else if (engineVelocity <= _minPerfectZoneEngineVelocity)
                {
                    // The score rises linearly from 0 to 1 between the optimal and perfect lower
                    // bounds. With 480 and 540, an engine velocity of 510 gives 0.5.
                    _successCoefficient = Utils.ClampedIntervalLerp(engineVelocity, _minOptimalZoneEngineVelocity, _minPerfectZoneEngineVelocity, 0f, 1f);
                }
                else if (engineVelocity <= _maxPerfectZoneEngineVelocity)
                {
                    _successCoefficient = 1f;
                }
                else if (engineVelocity <= _maxOptimalZoneEngineVelocity)
                {
                    // The score falls from 1 to 0 across the upper band. With 660 and 720, an
                    // engine velocity of 690 gives 0.5.
                    _successCoefficient = Utils.ClampedIntervalLerp(engineVelocity, _maxPerfectZoneEngineVelocity, _maxOptimalZoneEngineVelocity, 1f, 0f);
                }
                else
                {
                    _successCoefficient = -1f;
                }

                // The same args instance is reused for every event, so listeners must copy values
                // they want to keep.
                _eventArgs.SuccessCoefficient = _successCoefficient;
                RaiseEvent(_eventArgs);

                _dynamics.GearBox.TryApplyRatioId(GearBoxRatio.First);

                // Clearing the flag makes the rating happen once per stop.
                _isVehicleStopped = false;
            }

            // Once rated, the timer runs until TimeBeforeDeactivation, and then IsDeactivatable
            // ends the context.
            if (TryApplySuccessCoefficient())
            {
                _timer += deltaTime;
            }
        }

        /// <summary>
        /// This manager method simulates the context when activating the context.
        /// </summary>
        /// <param name="deltaTime">A time interval.</param>
        protected override void SimulateActivationState(float deltaTime)
        {
            _Simulate(deltaTime);
        }

        /// <summary>
        /// This manager method simulates the context when activated.
        /// </summary>
        /// <param name="deltaTime">A time interval.</param>
        protected override void SimulateActivatedState(float deltaTime)
        {
            _Simulate(deltaTime);
        }

        /// <summary>
        /// This manager method simulates the context when deactivating the context.
        /// </summary>
        /// <param name="deltaTime">A time interval.</param>
        protected override void SimulateDeactivationState(float deltaTime)
        {
            _Simulate(deltaTime);
        }

        /// <summary>
        /// This is a custom serialization method.
        /// </summary>
        /// <param name="writer">The serialization writer.</param>
        internal override void SerializeVariables(SerializationWriter writer)
        {
            base.SerializeVariables(writer);

            writer.Write(_isVehicleStopped);

            writer.Write(_successCoefficient);
        }

        /// <summary>
        /// This is a custom deserialization method.
        /// </summary>
        /// <param name="reader">The serialization reader.</param>
        internal override void DeserializeVariables(SerializationReader reader)
        {
            base.DeserializeVariables(reader);

            _isVehicleStopped = reader.ReadBoolean();

            _successCoefficient = reader.ReadSingle();
        }

        /// <summary>
        /// This is a custom deserialization method.
        /// </summary>
        internal override void PostDeserializeVariables()
        {
            base.PostDeserializeVariables();
        }

        #endregion
    }
}
