/*
 * Damps a car during a collision involving the hero, meaning the hero touching an opponent or any
 * car touching the hero. In every non-disabled state, opponent cars get scaled angular damping
 * about world up, vertical damping and an extra lateral friction scale on both axles. Other cars
 * get only the angular damping. The friction scales are set back to 0 once the context reaches
 * Disabled.
 */
namespace Drasario.Vehicle
{
    using UnityEngine;

    using Drasario.Common;
    using Drasario.Serialization;

    /// <summary>
    /// Describes the dynamics of the context when the hero hits others or when
    /// others hit the hero.
    /// </summary>
    public class CollisionInvolvingHeroContext : BaseContext
    {
        #region PRIVATE MEMBERS

        /// <summary>
        /// With the default float.MaxValue, any opponent coefficient above 1 makes the product
        /// positive infinity.
        /// </summary>
        private float _angularDamping = float.MaxValue;

        private float _opponentAngularDampingCoefficient = 1f;

        private float _opponentVerticalDamping = 0f;

        private float _opponentExtraFrictionScale = 0f;

        #endregion

        #region PROPERTIES

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float AngularDamping
        {
            get { return _angularDamping; }
            set { _angularDamping = Mathf.Max(0f, value); }
        }

        [ShowInDebug][FieldColor(0.4f, 0.6f, 0.8f)]
        public float OpponentAngularDampingCoefficient
        {
            get { return _opponentAngularDampingCoefficient; }
            set { _opponentAngularDampingCoefficient = Mathf.Max(0f, value); }
        }

        [ShowInDebug][FieldColor(0.4f, 0.6f, 0.8f)]
        public float OpponentVerticalDamping
        {
            get { return _opponentVerticalDamping; }
            set { _opponentVerticalDamping = Mathf.Max(0f, value); }
        }

        [ShowInDebug][FieldColor(0.4f, 0.6f, 0.8f)]
        public float OpponentExtraFrictionScale
        {
            get { return _opponentExtraFrictionScale; }
            // Unlike the other settings, this one may go below 0, down to -1.
            set { _opponentExtraFrictionScale = Mathf.Max(-1f, value); }
        }

        #endregion

        #region CONSTRUCTORS

        internal CollisionInvolvingHeroContext(Dynamics dynamics) : base(dynamics) { }

        #endregion

        #region METHODS

        #region SERIALIZATION

        /// <summary>
        /// Only the angular damping is added to the description; the opponent settings are not
        /// written here.
        /// </summary>
        internal override void SerializeDescription(SerializationWriter writer)
        {
            base.SerializeDescription(writer);
            writer.Write(_angularDamping);
        }

        internal override void DeserializeDescription(SerializationReader reader)
        {
            base.DeserializeDescription(reader);
            _angularDamping = reader.ReadSingle();
        }

        internal override void DeserializeOutdatedDescription(SerializationReader reader)
        {
            base.DeserializeOutdatedDescription(reader);
            _angularDamping = reader.ReadSingle();
        }

        #endregion

        /// <summary>
        /// The local IsOpponent means the hero is touching an opponent. Extracted data blocks
        /// activation and forces deactivation. Otherwise IsDeactivatable holds exactly when neither
        /// kind of collision remains.
        /// </summary>
        internal override bool IsActivatable()
        {
            if (!base.IsActivatable()) return false;
            if (_dynamics.HasDataExtracted) return false;
            bool IsOpponent = _dynamics.IsHero && _dynamics.Collider.IsCollidingOpponent;
            return IsOpponent || _dynamics.Collider.IsCollidingHero;
        }

        internal override bool IsDeactivatable()
        {
            if (!base.IsDeactivatable()) return false;
            if (_dynamics.HasDataExtracted) return true;
            bool IsOpponent = _dynamics.IsHero && _dynamics.Collider.IsCollidingOpponent;
            return !IsOpponent && !_dynamics.Collider.IsCollidingHero;
        }

        /// <summary>
        /// The friction scales are cleared only on reaching Disabled. They stay in force through
        /// the ramp down, during which _Simulate keeps setting them.
        /// </summary>
        protected override bool TrySetState(ContextState state)
        {
            if (!base.TrySetState(state)) return false;
            if (state == ContextState.Disabled)
            {
                ClearExtraScaleValues();
            }
            return true;
        }

        /// <summary>
        /// This context holds no velocity-based state, so there is nothing to clear.
        /// </summary>
        internal override void ClearVelocity() { }

        #region HELPER METHODS

        private void ClearExtraScaleValues()
        {
            FourWheelElement fourWheelElement = CarDynamics.FourWheelElement;
            fourWheelElement.FrontAxle.ExtraLateralFrictionScale = 0f;
            fourWheelElement.RearAxle.ExtraLateralFrictionScale = 0f;
        }

        #endregion

        #region CONTEXT STATES

        private void _Simulate(float deltaTime)
        {
            if (_dynamics.IsOpponent)
            {
                float angularDampingCoef = _angularDamping * _opponentAngularDampingCoefficient;
                _dynamics.ApplyAngularDampingImpulse(angularDampingCoef, Vector3.up, deltaTime, 1f);

                // Vertical damping follows the car's own vertical axis on the ground and world up
                // in the air.
                Vector3 upwardAxis = _dynamics.IsOnGround ? _dynamics.GetAxis(Drasario.Common.Axis.Vertical) : Vector3.up;

                _dynamics.ApplyAnisotropicDampingImpulse
                (
                    _opponentVerticalDamping, deltaTime,
                    upwardAxis, 1f, Vector3.zero, 0f, 1f
                );

                FourWheelElement fourWheelElement = CarDynamics.FourWheelElement;
                fourWheelElement.FrontAxle.ExtraLateralFrictionScale = _opponentExtraFrictionScale;
                fourWheelElement.RearAxle.ExtraLateralFrictionScale = _opponentExtraFrictionScale;

                // Returning here skips the unscaled damping below, so opponents get only the
                // scaled one.
                return;
            }

            _dynamics.ApplyAngularDampingImpulse(_angularDamping, Vector3.up, deltaTime, 1f);
        }

        protected override void SimulateActivationState(float deltaTime) => _Simulate(deltaTime);
        protected override void SimulateActivatedState(float deltaTime) => _Simulate(deltaTime);
        protected override void SimulateDeactivationState(float deltaTime) => _Simulate(deltaTime);

        #endregion

        #endregion
    }
}
