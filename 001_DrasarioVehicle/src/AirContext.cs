/*
 * Controls a car that has left the ground. While the context is active, each step sets the
 * dynamics' extra gravity coefficient from a speed curve, adds wall and opponent extras, and
 * applies angular damping that depends on how upright the car is. The wheel ground checks and
 * extracted data decide activation and deactivation, through the state machine inherited from
 * BaseContext. Entering Deactivation turns a jump into a landing and zeroes extra gravity, and
 * Disabled clears the landing flag.
 */
namespace Drasario.Vehicle
{
    using UnityEngine;
    using Drasario.Common;
    using Drasario.Serialization;

    /// <summary>
    /// Provides a context where car receives external extra gravity impulse at certain velocities.
    /// </summary>
    public class AirContext : BaseContext
    {
        #region PRIVATE MEMBERS

        /// <summary>
        /// Holds the last curve value, clamped to zero or more. The wall and opponent extras are
        /// added only when the total is written to the dynamics.
        /// </summary>
        private float _extraGravityCoefficient = 0f;

        private float _opponentExtraGravityCoefficient = 0f;

        private AnimationCurve _extraGravityCoefficientCurve = new AnimationCurve();

        private float _extraGravityCoefficientWhenCollidingWall = 3f;

        private float _angularDamping = 10000f;

        #endregion

        #region PROPERTIES

        /// <summary>
        /// Gets  the velocity curve used to compute extra downward gravity per frame
        /// based on car's speed in corresponding frame.
        /// </summary>
        [FieldColor(1f * 0.8f, 1f * 0.5f, 1f * 0.5f)]
        public AnimationCurve ExtraGravityCoefficientCurve { get { return _extraGravityCoefficientCurve; } }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float ExtraGravityCoefficient
        {
            get { return _extraGravityCoefficient; }
            private set { _extraGravityCoefficient = Mathf.Max(0f, value); }
        }

        [ShowInDebug][FieldColor(0.4f, 0.6f, 0.8f)]
        public float ExtraGravityCoefficientWhenCollidingWall
        {
            get { return _extraGravityCoefficientWhenCollidingWall; }
            set { _extraGravityCoefficientWhenCollidingWall = Mathf.Max(0f, value); }
        }

        [ShowInDebug][FieldColor(0.4f, 0.6f, 0.8f)]
        public float OpponentExtraGravityCoefficient
        {
            get { return _opponentExtraGravityCoefficient; }
            set { _opponentExtraGravityCoefficient = Mathf.Max(0f, value); }
        }

        [FieldColor(1f * 0.8f, 1f * 0.5f, 1f * 0.5f)]
        public float AngularDamping
        {
            get { return _angularDamping; }
            set { _angularDamping= Mathf.Max(0f, value); }
        }

        #endregion

        #region CONSTRUCTORS

        internal AirContext(Dynamics dynamics) : base(dynamics) { }

        #endregion

        #region METHODS

        #region SERIALIZATION

        /// <summary>
        /// Writes the curve and then the damping, after the base activation and deactivation times.
        /// Both readers below expect this exact order. The wall and opponent extras are not part of
        /// the description.
        /// </summary>
        internal override void SerializeDescription(SerializationWriter writer)
        {
            base.SerializeDescription(writer);
            writer.WriteObject(_extraGravityCoefficientCurve);
            writer.Write(_angularDamping);
        }

        internal override void DeserializeDescription(SerializationReader reader)
        {
            base.DeserializeDescription(reader);
            _extraGravityCoefficientCurve = (AnimationCurve)reader.ReadObject();
            _angularDamping = reader.ReadSingle();
        }

        internal override void DeserializeOutdatedDescription(SerializationReader reader)
        {
            base.DeserializeOutdatedDescription(reader);
            _extraGravityCoefficientCurve = (AnimationCurve)reader.ReadObject();
            _angularDamping = reader.ReadSingle();
        }

        #endregion

        internal override void Destroy()
        {
            base.Destroy();
            _extraGravityCoefficientCurve = null;
        }

        /// <summary>
        /// Clears the shared extra gravity in the dynamics so that a restarted car starts with
        /// none.
        /// </summary>
        public override void Start()
        {
            base.Start();
            _dynamics.ExtraGravityCoefficient = 0f;
        }

        /// <summary>
        /// The context can start only from Disabled, with no extracted data and with at least one
        /// wheel off the ground. IsDeactivatable holds in exactly the opposite case for the last
        /// two conditions.
        /// </summary>
        internal override bool IsActivatable()
        {
            return
            (
                base.IsActivatable()
                && !_dynamics.HasDataExtracted
                && !_dynamics.AllWheelsOnGround()
            );
        }

        internal override bool IsDeactivatable()
        {
            return
            (
                base.IsDeactivatable()
                && (
                       _dynamics.HasDataExtracted
                    || _dynamics.AllWheelsOnGround()
                )
            );
        }

        /// <summary>
        /// The side effects run only on a real change, because the base returns false for a
        /// repeated state. A jump seen in the air becomes a landing on deactivation, and the
        /// landing flag stays set through the ramp down until Disabled.
        /// </summary>
        protected override bool TrySetState(ContextState state)
        {
            if (!base.TrySetState(state)) return false;
            switch (state)
            {
                case ContextState.Deactivation:
                    _dynamics.IsLanding = _dynamics.IsJumping;
                    _dynamics.IsJumping = false;
                    _dynamics.ExtraGravityCoefficient = 0f;
                    break;
                case ContextState.Disabled:
                    _dynamics.IsLanding = false;
                    break;
            }
            return true;
        }

        /// <summary>
        /// Stores the curve value at 0 km/h. The dynamics' coefficient keeps its value until the
        /// next simulated step.
        /// </summary>
        internal override void ClearVelocity()
        {
            SetExtraGravityCoefficientFromCurve(0f);
        }

        #region CONTEXT STATES

        private void _Simulate(float deltaTime)
        {
            // IsJumping is only ever set here, when all wheels are far from the ground. It is
            // cleared on entering Deactivation.
            if (_dynamics.AllWheelsFarFromGround())
            {
                _dynamics.IsJumping = true;
            }

            // The curve is indexed in km/h, so the longitudinal speed is converted before the
            // lookup.
            float velocityInKmph = _dynamics.LongitudinalVelocity * Constants.MpsToKmph;
            SetExtraGravityCoefficientFromCurve(velocityInKmph);

            // Example: a curve value of 0.5 while touching a wall, with the default wall extra of
            // 3, gives 3.5, and an opponent car adds its own extra on top. Only this sum reaches
            // the dynamics, while _extraGravityCoefficient keeps the bare curve value.
            float extraGravityCoefficient = _extraGravityCoefficient;
            if (_dynamics.Collider.IsCollidingWall)
                extraGravityCoefficient += _extraGravityCoefficientWhenCollidingWall;
            if (_dynamics.IsOpponent) extraGravityCoefficient += _opponentExtraGravityCoefficient;
            _dynamics.ExtraGravityCoefficient = extraGravityCoefficient;

            // The vertical component of the car's up axis is passed with the bounds 0.8 to 1 and 0
            // to _angularDamping, so the damping strength depends on how upright the car is.
            float angularDampingCoefficient = Utils.ClampedIntervalLerp(_dynamics.LocalToWorld.GetUp().y, 0.8f, 1f, 0f, _angularDamping);
            _dynamics.ApplyAngularDampingImpulse(angularDampingCoefficient, deltaTime, 1f);
        }

        protected override void SimulateActivationState(float deltaTime) => _Simulate(deltaTime);
        protected override void SimulateActivatedState(float deltaTime) => _Simulate(deltaTime);
        /// <summary>
        /// Nothing runs during the ramp down, so extra gravity stays at the zero set on entering
        /// Deactivation and no angular damping is applied.
        /// </summary>
        protected override void SimulateDeactivationState(float deltaTime) { }

        #region UTILITIES

        private float GetExtraGravityCoefficientFromCurve(float velocityInKmph)
            => _extraGravityCoefficientCurve.Evaluate(velocityInKmph);

        private void SetExtraGravityCoefficientFromCurve(float velocityInKmph)
            => ExtraGravityCoefficient = GetExtraGravityCoefficientFromCurve(velocityInKmph);

        #endregion

        #region DEBUG HELPER METHODS

        /// <summary>
        /// Appends the curve value after the base runtime fields. DeserializeVariables reads the
        /// fields back in the same order.
        /// </summary>
        internal override void SerializeVariables(SerializationWriter writer)
        {
            base.SerializeVariables(writer);
            writer.Write(_extraGravityCoefficient);
        }

        internal override void DeserializeVariables(SerializationReader reader)
        {
            base.DeserializeVariables(reader);
            _extraGravityCoefficient = reader.ReadSingle();
        }

        internal override void PostDeserializeVariables()
        {
            base.PostDeserializeVariables();
        }

        #endregion

        internal override void SerializeDebug(SerializationWriter writer)
        {
            base.SerializeDebug(writer);
            writer.Write(_extraGravityCoefficient);
        }

        internal override void DeserializeDebug(SerializationReader reader)
        {
            base.DeserializeDebug(reader);
            // Reads and drops the value SerializeDebug wrote, which keeps the reader aligned for
            // any later fields.
            _ = reader.ReadSingle();
        }

        #endregion

        #endregion
    }
}
