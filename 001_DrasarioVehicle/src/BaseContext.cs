/*
 * Holds the shared state machine for a movement context of a Dynamics instance, with the states
 * Disabled, Activation, Activated and Deactivation. A context is started with TryActivate or
 * Activate, and Simulate is then called every step. Simulate advances the timers, runs the
 * subclass hook for the current state, and then tries to deactivate. During Activation and
 * Deactivation an activation coefficient ramps between 0 and 1 over the configured times.
 * Subclasses narrow the activation and deactivation conditions and extend serialization by calling
 * the base first.
 */
namespace Drasario.Vehicle
{
    using UnityEngine;

    using Drasario.Common;
    using Drasario.Serialization;

    /// <summary>
    /// Defines the movement behaviour of a <code>Dynamics</code> instance.
    /// </summary>
    public abstract class BaseContext
    {
        #region PROTECTED MEMBERS

        protected Dynamics _dynamics = null;

        protected BitArray _flags = new BitArray();

        #endregion

        #region PRIVATE MEMBERS

        /// <summary>
        /// This is Count until Start or Stop sets Disabled, and no Simulate branch handles Count.
        /// </summary>
        private ContextState _state = ContextState.Count;

        private float _stateTimer = 0f;

        /// <summary>
        /// Counts up during Activation and down during Deactivation. After a full activation it is
        /// set to the deactivation time, so the ramp down starts from a coefficient of 1.
        /// </summary>
        private float _activationTimer = 0;

        private float _activationTime = 0f;
        private float _deactivationTime = 0f;

        /// <summary>
        /// Change of the coefficient over one step multiplied by _dynamics.Frequency. It is 0 once
        /// a ramp completes.
        /// </summary>
        private float _activationCoefficientDerivative = 0f;
        /// <summary>
        /// Ramp fraction from 0 to 1. Start and Stop reset it to 0 but leave the derivative
        /// untouched.
        /// </summary>
        private float _activationCoefficient = 0f;

        #endregion

        #region PROPERTIES

        [HideInInspector]
        public CarDynamics CarDynamics => (CarDynamics)_dynamics;

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public ContextState State { get { return _state; } }
        [ShowInDebug][FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsActivated { get { return _state == ContextState.Activated; } }
        [FieldColor(0.6f, 0.8f, 0.4f)]
        public float ActivationTime
        {
            get { return _activationTime; }
            set { _activationTime = Mathf.Max(0f, value); }
        }

        [ShowInDebug][FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsDisabled { get { return _state == ContextState.Disabled; } }
        [FieldColor(0.6f, 0.8f, 0.4f)]
        public float DeactivationTime
        {
            get { return _deactivationTime; }
            set { _deactivationTime = Mathf.Max(0f, value); }
        }

        [ShowInDebug][FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsActive { get { return !(_state == ContextState.Disabled); } }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float StateTimer { get { return _stateTimer; } }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float ActivationCoefficientDerivative => _activationCoefficientDerivative;

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float ActivationCoefficient => _activationCoefficient;

        #endregion

        #region CONSTRUCTORS

        internal BaseContext(Dynamics dynamics)
        {
            _dynamics = dynamics;
        }

        #endregion

        #region METHODS

        #region SERIALIZATION

        internal virtual void SerializeDescription(SerializationWriter writer)
        {
            writer.Write(_activationTime);
            writer.Write(_deactivationTime);
        }

        internal virtual void DeserializeDescription(SerializationReader reader)
        {
            _activationTime = reader.ReadSingle();
            _deactivationTime = reader.ReadSingle();
        }

        internal virtual void DeserializeOutdatedDescription(SerializationReader reader)
        {
            _activationTime = reader.ReadSingle();
            _deactivationTime = reader.ReadSingle();
        }

        internal virtual void PostDeserializeDescription() { }

        #endregion

        internal virtual void Destroy()
        {
            _dynamics = null;
            _flags = null;
        }

        public virtual void Start()
        {
            _state = ContextState.Disabled;
            _stateTimer = 0f;
            _activationTimer = 0f;
            _activationCoefficient = 0f;
        }
        public virtual void Stop()
        {
            _state = ContextState.Disabled;
            _stateTimer = 0f;
            _activationTimer = 0f;
            _activationCoefficient = 0f;
        }

        /// <summary>
        /// Jumps straight to Activated, skipping the ramp and leaving the activation timer and
        /// coefficient unchanged.
        /// </summary>
        internal void Activate() => TrySetState(ContextState.Activated);

        /// <summary>
        /// Base rule: only a disabled context can activate. Overrides add their own conditions
        /// after calling this.
        /// </summary>
        internal virtual bool IsActivatable() => IsDisabled;

        internal bool TryActivate()
        {
            if (!IsActivatable()) return false;
            TrySetState(ContextState.Activation);
            return true;
        }

        /// <summary>
        /// In the base, every active context is deactivatable. Simulate calls TryDeactivate every
        /// step, so without a narrower override a context starts ramping down on its first
        /// simulated step.
        /// </summary>
        internal virtual bool IsDeactivatable() => !IsDisabled;

        internal bool TryDeactivate()
        {
            if (!IsDeactivatable()) return false;
            TrySetState(ContextState.Deactivation);
            return true;
        }

        #region STATES

        /// <summary>
        /// Example with an activation time of 0.5 and steps of 0.125: the coefficient reads 0.25,
        /// 0.5 and 0.75, and the fourth step reaches 0.5, snaps it to 1 and enters Activated. A
        /// zero activation time skips the division and activates on the first step.
        /// </summary>
        private void UpdateState(float deltaTime)
        {
            _stateTimer += deltaTime;
            switch (_state)
            {
                case ContextState.Activation:
                    _activationTimer += deltaTime;
                    if (_activationTime > 0f)
                    {
                        float coefficient = _activationTimer / _activationTime;

                        _activationCoefficientDerivative = (coefficient - _activationCoefficient)
                            * _dynamics.Frequency;

                        _activationCoefficient = coefficient;
                    }
                    if (_activationTimer >= _activationTime)
                    {
                        _activationTimer = _deactivationTime;
                        _activationCoefficientDerivative = 0f;
                        _activationCoefficient = 1f;

                        TrySetState(ContextState.Activated);
                    }
                    break;
                case ContextState.Deactivation:
                    // If deactivation begins during Activation, the countdown starts from the
                    // partial timer. For example, 0.25 with a deactivation time of 1 gives a
                    // coefficient just under 0.25. A zero deactivation time skips the division and
                    // disables the context once the timer is 0 or less.
                    _activationTimer -= deltaTime;
                    if (_deactivationTime > 0f)
                    {
                        float coefficient = _activationTimer / _deactivationTime;

                        _activationCoefficientDerivative = (coefficient - _activationCoefficient)
                            * _dynamics.Frequency;

                        _activationCoefficient = coefficient;
                    }
                    if (_activationTimer <= 0f)
                    {
                        _activationTimer = 0f;
                        _activationCoefficientDerivative = 0f;
                        _activationCoefficient = 0f;

                        TrySetState(ContextState.Disabled);
                    }
                    break;
            }
        }

        /// <summary>
        /// Refuses a repeated state, so overrides, which act only on a true result, run their side
        /// effects once per change. Every change resets the state timer.
        /// </summary>
        protected virtual bool TrySetState(ContextState state)
        {
            if (_state == state) return false;
            _state = state;
            _stateTimer = 0;
            return true;
        }

        #region STATES

        internal abstract void ClearVelocity();

        /// <summary>
        /// The state is advanced first, so the hook that runs belongs to the state after any
        /// transition this step, and Disabled runs no hook. TryDeactivate runs last, so a
        /// deactivation found now begins its countdown on the next step.
        /// </summary>
        internal void Simulate(float deltaTime)
        {
            UpdateState(deltaTime);
            switch (_state)
            {
                case ContextState.Activation:
                    SimulateActivationState(deltaTime);
                    break;
                case ContextState.Activated:
                    SimulateActivatedState(deltaTime);
                    break;
                case ContextState.Deactivation:
                    SimulateDeactivationState(deltaTime);
                    break;
            }
            TryDeactivate();
        }

        protected abstract void SimulateActivationState(float deltaTime);
        protected abstract void SimulateActivatedState(float deltaTime);
        protected abstract void SimulateDeactivationState(float deltaTime);

        #endregion

        #endregion

        /// <summary>
        /// Stores only the flags, the state as a byte and the two timers; the activation
        /// coefficient and its derivative are not stored. DeserializeVariables reads them in the
        /// same order.
        /// </summary>
        internal virtual void SerializeVariables(SerializationWriter writer)
        {
            _flags.Serialize(writer);
            writer.Write((byte)_state);
            writer.Write(_stateTimer);
            writer.Write(_activationTimer);
        }

        internal virtual void DeserializeVariables(SerializationReader reader)
        {
            _flags.Deserialize(reader);
            _state = (ContextState)reader.ReadByte();
            _stateTimer = reader.ReadSingle();
            _activationTimer = reader.ReadSingle();
        }

        internal virtual void PostDeserializeVariables() { }

        internal virtual void SerializeDebug(SerializationWriter writer)
        {
            writer.WriteObject(_flags);
            writer.Write((byte)_state);
            writer.Write(_stateTimer);
            writer.Write(_activationTimer);
        }

        /// <summary>
        /// Reads and discards each field SerializeDebug wrote, so the stream stays aligned for the
        /// subclass fields that follow.
        /// </summary>
        internal virtual void DeserializeDebug(SerializationReader reader)
        {
            _ = (BitArray)reader.ReadObject();
            _ = (ContextState)reader.ReadByte();
            _ = reader.ReadSingle();
            _ = reader.ReadSingle();
        }

        #endregion
    }
}
