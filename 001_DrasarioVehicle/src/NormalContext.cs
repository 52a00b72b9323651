/*
 * Gives stability help while every wheel is on the ground and time is not locked. Each step it
 * applies an angular damping impulse about the vertical axis and hands the configured extra
 * gravity coefficient to the dynamics. For the hero vehicle, the damping strength comes from two
 * tuning curves (speed and steering input), the drift context's activation coefficient and the
 * dynamics' own assistance coefficient. Other vehicles get a fixed strength. The curves are
 * persisted as description data, and the computed coefficient as variables and debug values.
 */
using Drasario.Common;
using Drasario.Serialization;
using Drasario.Vehicle;
using UnityEngine;

namespace Drasario.Vehicle
{
    public class NormalContext : BaseContext
    {
        /// <summary>
        /// Holds the curve product from the last hero step. It is never negative when set through
        /// the property.
        /// </summary>
        private float _stabilityAssistanceCoefficient;
        /// <summary>
        /// Not serialized by this context. It is only copied to the dynamics on each simulated
        /// step.
        /// </summary>
        private float _extraGravityCoefficient;

        private AnimationCurve _stabilityAssistanceCoefficientAgainstVelocityInKmphCurve = new AnimationCurve();
        private AnimationCurve _stabilityAssistanceCoefficientAgainstAbsSteeringControlPositionCurve = new AnimationCurve();

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public AnimationCurve StabilityAssistanceCoefficientAgainstVelocityInKmphCurve => _stabilityAssistanceCoefficientAgainstVelocityInKmphCurve;

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public AnimationCurve StabilityAssistanceCoefficientAgainstAbsSteeringControlPositionCurve => _stabilityAssistanceCoefficientAgainstAbsSteeringControlPositionCurve;

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float StabilityAssistanceCoefficient
        {
            get => _stabilityAssistanceCoefficient;
            private set => _stabilityAssistanceCoefficient = Mathf.Max(0f, value);
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float ExtraGravityCoefficient
        {
            get => _extraGravityCoefficient;
            set => _extraGravityCoefficient = Mathf.Max(0f, value);
        }

        internal NormalContext(Dynamics dynamics) : base(dynamics)
        {
        }

        /// <summary>
        /// The description writer and both description readers handle the two curves in the same
        /// order, velocity curve first.
        /// </summary>
        internal override void SerializeDescription(SerializationWriter writer)
        {
            base.SerializeDescription(writer);

            writer.WriteObject(_stabilityAssistanceCoefficientAgainstVelocityInKmphCurve);
            writer.WriteObject(_stabilityAssistanceCoefficientAgainstAbsSteeringControlPositionCurve);
        }

        internal override void DeserializeDescription(SerializationReader reader)
        {
            base.DeserializeDescription(reader);

            _stabilityAssistanceCoefficientAgainstVelocityInKmphCurve = (AnimationCurve)reader.ReadObject();
            _stabilityAssistanceCoefficientAgainstAbsSteeringControlPositionCurve = (AnimationCurve)reader.ReadObject();
        }

        internal override void DeserializeOutdatedDescription(SerializationReader reader)
        {
            base.DeserializeOutdatedDescription(reader);

            _stabilityAssistanceCoefficientAgainstVelocityInKmphCurve = (AnimationCurve)reader.ReadObject();
            _stabilityAssistanceCoefficientAgainstAbsSteeringControlPositionCurve = (AnimationCurve)reader.ReadObject();
        }

        internal override void Destroy()
        {
            base.Destroy();

            _stabilityAssistanceCoefficientAgainstVelocityInKmphCurve = null;
            _stabilityAssistanceCoefficientAgainstAbsSteeringControlPositionCurve = null;
        }

        internal override bool IsActivatable()
        {
            if (!base.IsActivatable())
                return false;

            // Deactivation below is the exact negation of this test, applied after the base
            // checks.
            return !_dynamics.IsTimeLocked && _dynamics.AllWheelsOnGround();
        }

        internal override bool IsDeactivatable()
        {
            if (!base.IsDeactivatable())
                return false;

            return _dynamics.IsTimeLocked || !_dynamics.AllWheelsOnGround();
        }

        internal override void ClearVelocity()
        {
            // Sets the coefficient to the curves' values at zero speed and zero steering, which
            // need not be 0.
            SetStabilityAssistanceCoefficientFromCurve(0f, 0f);
        }

        private void _Simulate(float deltaTime)
        {
            TrySimulateStabilityAssistance(deltaTime);

            // Because this is written every step, a change to ExtraGravityCoefficient reaches the
            // dynamics on the next simulated step.
            _dynamics.ExtraGravityCoefficient = _extraGravityCoefficient;
        }

        protected override void SimulateActivationState(float deltaTime)
        {
            _Simulate(deltaTime);
        }

        protected override void SimulateActivatedState(float deltaTime)
        {
            _Simulate(deltaTime);
        }

        protected override void SimulateDeactivationState(float deltaTime)
        {
            _Simulate(deltaTime);
        }

        private void SetStabilityAssistanceCoefficientFromCurve(float velocityInKmph, float absSteeringControlPosition)
        {
            StabilityAssistanceCoefficient = _stabilityAssistanceCoefficientAgainstVelocityInKmphCurve.Evaluate(velocityInKmph) * _stabilityAssistanceCoefficientAgainstAbsSteeringControlPositionCurve.Evaluate(absSteeringControlPosition);
        }

        private bool TrySimulateStabilityAssistance(float deltaTime)
        {
            // Non-hero vehicles keep a factor of 1 and always receive the full strength of 1000.
            float drivingInputFactor = 1f;

            if (_dynamics.IsHero)
            {
                // A hero without stability assistance gets no damping at all, and the method
                // reports false.
                if (!_dynamics.HasStabilityAssistance)
                    return false;

                float velocityInKmph = _dynamics.LongitudinalVelocity * Constants.MpsToKmph;
                float absSteeringControlPosition = Mathf.Abs(_dynamics.SteeringControl.Position);

                SetStabilityAssistanceCoefficientFromCurve(velocityInKmph, absSteeringControlPosition);

                // The strength scales with how far the drift context is activated, so the hero
                // gets no damping while that activation is 0. Example: drift activation 0.5, curve
                // product 0.8 and dynamics coefficient 1 give 0.4, so the strength below is 400.
                drivingInputFactor = _dynamics.DriftContext.ActivationCoefficient * _stabilityAssistanceCoefficient * _dynamics.StabilityAssistanceCoefficient;
            }

            float value = 1000f * drivingInputFactor;
            // The damping impulse is applied about Vector3.up, the world vertical axis.
            _dynamics.ApplyAngularDampingImpulse(value, Vector3.up, deltaTime, 1.5f);
            return true;
        }

        internal override void SerializeVariables(SerializationWriter writer)
        {
            base.SerializeVariables(writer);

            // Only the computed coefficient is written, and DeserializeDebug skips it so the
            // reader stays aligned.
            writer.Write(_stabilityAssistanceCoefficient);
        }

        internal override void DeserializeVariables(SerializationReader reader)
        {
            base.DeserializeVariables(reader);

            _stabilityAssistanceCoefficient = reader.ReadSingle();
        }

        internal override void PostDeserializeVariables()
        {
            base.PostDeserializeVariables();
        }

        internal override void SerializeDebug(SerializationWriter writer)
        {
            base.SerializeDebug(writer);

            writer.Write(_stabilityAssistanceCoefficient);
        }

        internal override void DeserializeDebug(SerializationReader reader)
        {
            base.DeserializeDebug(reader);

            reader.ReadSingle();
        }
    }
}
