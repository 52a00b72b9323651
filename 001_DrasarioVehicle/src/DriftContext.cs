/*
 * Assists a drifting car in two ways while the context runs. Each step it sets the rear axle's
 * resistant torque coefficient from a curve of the rear slip angle, and while the driver
 * counter-steers it also pushes a lateral constraint onto the front axle. The context can activate
 * once the magnitude of the dynamics' drift coefficient reaches MinDriftCoefficient and no data
 * has been extracted, and it can deactivate on the exact complement of that test. The activation,
 * activated and deactivation states all run the same step. The three tuning curves and the minimum
 * are persisted as description data, while the two computed coefficients are persisted as
 * variables and debug values.
 */
using Drasario.Common;
using Drasario.Serialization;
using Drasario.Vehicle;
using UnityEngine;

namespace Drasario.Vehicle
{
    public class DriftContext : BaseContext
    {
        /// <summary>
        /// These hold the last values produced from the curves. The setters clamp resistant torque
        /// to 0..1 and assistance to at least 0, but deserialization writes the fields directly
        /// with no clamp.
        /// </summary>
        private float _resistantTorqueCoefficient;
        private float _counterSteeringAssistanceCoefficient;

        private AnimationCurve _resistantTorqueCoefficientAgainstAbsSlipAngleInDegCurve = new AnimationCurve();
        private AnimationCurve _counterSteeringAssistanceCoefficientAgainstVelocityInKmphCurve = new AnimationCurve();
        private AnimationCurve _counterSteeringAssistanceCoefficientAgainstAbsSteeringControlPositionCurve = new AnimationCurve();

        /// <summary>
        /// This is the drift coefficient magnitude at which the context may switch on. It defaults
        /// to 0.05 and is clamped to 0..1 when set through the property.
        /// </summary>
        private float _minDriftCoefficient = 0.05f;

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public AnimationCurve ResistantTorqueCoefficientAgainstAbsSlipAngleInDegCurve => _resistantTorqueCoefficientAgainstAbsSlipAngleInDegCurve;

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float ResistantTorqueCoefficient
        {
            get => _resistantTorqueCoefficient;
            private set => _resistantTorqueCoefficient = Mathf.Clamp01(value);
        }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public AnimationCurve CounterSteeringAssistanceCoefficientAgainstVelocityInKmphCurve => _counterSteeringAssistanceCoefficientAgainstVelocityInKmphCurve;

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public AnimationCurve CounterSteeringAssistanceCoefficientAgainstAbsSteeringControlPositionCurve => _counterSteeringAssistanceCoefficientAgainstAbsSteeringControlPositionCurve;

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float CounterSteeringAssistanceCoefficient
        {
            get => _counterSteeringAssistanceCoefficient;
            private set => _counterSteeringAssistanceCoefficient = Mathf.Max(0f, value);
        }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float MinDriftCoefficient
        {
            get => _minDriftCoefficient;
            set => _minDriftCoefficient = Mathf.Clamp01(value);
        }

        internal DriftContext(Dynamics dynamics) : base(dynamics)
        {
        }

        /// <summary>
        /// The write order must match DeserializeDescription and DeserializeOutdatedDescription.
        /// Both read the same three curves in this order, followed by the float.
        /// </summary>
        internal override void SerializeDescription(SerializationWriter writer)
        {
            base.SerializeDescription(writer);

            writer.WriteObject(_resistantTorqueCoefficientAgainstAbsSlipAngleInDegCurve);
            writer.WriteObject(_counterSteeringAssistanceCoefficientAgainstVelocityInKmphCurve);
            writer.WriteObject(_counterSteeringAssistanceCoefficientAgainstAbsSteeringControlPositionCurve);

            writer.Write(_minDriftCoefficient);
        }

        internal override void DeserializeDescription(SerializationReader reader)
        {
            base.DeserializeDescription(reader);

            _resistantTorqueCoefficientAgainstAbsSlipAngleInDegCurve = (AnimationCurve)reader.ReadObject();
            _counterSteeringAssistanceCoefficientAgainstVelocityInKmphCurve = (AnimationCurve)reader.ReadObject();
            _counterSteeringAssistanceCoefficientAgainstAbsSteeringControlPositionCurve = (AnimationCurve)reader.ReadObject();

            _minDriftCoefficient = reader.ReadSingle();
        }

        internal override void DeserializeOutdatedDescription(SerializationReader reader)
        {
            base.DeserializeOutdatedDescription(reader);

            _resistantTorqueCoefficientAgainstAbsSlipAngleInDegCurve = (AnimationCurve)reader.ReadObject();
            _counterSteeringAssistanceCoefficientAgainstVelocityInKmphCurve = (AnimationCurve)reader.ReadObject();
            _counterSteeringAssistanceCoefficientAgainstAbsSteeringControlPositionCurve = (AnimationCurve)reader.ReadObject();

            _minDriftCoefficient = reader.ReadSingle();
        }

        internal override void Destroy()
        {
            base.Destroy();

            _resistantTorqueCoefficientAgainstAbsSlipAngleInDegCurve = null;
            _counterSteeringAssistanceCoefficientAgainstVelocityInKmphCurve = null;
            _counterSteeringAssistanceCoefficientAgainstAbsSteeringControlPositionCurve = null;
        }

        internal override bool IsActivatable()
        {
            if (!base.IsActivatable())
                return false;

            // Example: with the default 0.05, a drift coefficient of -0.07 qualifies by its
            // magnitude, while 0.03 does not.
            return !_dynamics.HasDataExtracted && Mathf.Abs(_dynamics.DriftCoefficient) >= _minDriftCoefficient;
        }

        internal override bool IsDeactivatable()
        {
            if (!base.IsDeactivatable())
                return false;

            return _dynamics.HasDataExtracted || Mathf.Abs(_dynamics.DriftCoefficient) < _minDriftCoefficient;
        }

        /// <summary>
        /// Resets the assistance coefficient to the curves' values at zero speed and zero steering
        /// input, which need not be 0.
        /// </summary>
        internal override void ClearVelocity()
        {
            SetCounterSteeringAssistanceCoefficientFromCurve(0f, 0f);
        }

        /// <summary>
        /// Resistant torque is refreshed every step. Counter-steering assistance runs only while
        /// the steering control reports counter-steering.
        /// </summary>
        private void _Simulate(float deltaTime)
        {
            UpdateResistantTorqueCoefficient(deltaTime);

            if (_dynamics.SteeringControl.IsCounterSteering)
                TrySimulateCounterSteeringAssistance(deltaTime);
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

        private void SetCounterSteeringAssistanceCoefficientFromCurve(float velocityInKmph, float absSteeringControlPosition)
        {
            // This is the product of both curve lookups, and the property setter raises a negative
            // product to 0. Example: 40 from the speed curve times 0.5 from the steering curve
            // gives 20.
            CounterSteeringAssistanceCoefficient = _counterSteeringAssistanceCoefficientAgainstVelocityInKmphCurve.Evaluate(velocityInKmph) * _counterSteeringAssistanceCoefficientAgainstAbsSteeringControlPositionCurve.Evaluate(absSteeringControlPosition);
        }

        private bool TrySimulateCounterSteeringAssistance(float deltaTime)
        {
            FourWheelElement car = ((CarDynamics)_dynamics).FourWheelElement;

            Axle front = car.FrontAxle;
            Axle rear = car.RearAxle;

            // Assistance is skipped when the front axle's lateral velocity magnitude exceeds the
            // rear's. It acts only when the rear is sliding at least as fast sideways.
            if (Mathf.Abs(rear.LateralVelocity) < Mathf.Abs(front.LateralVelocity))
                return false;

            float velocityInKmph = _dynamics.LongitudinalVelocity * Constants.MpsToKmph;
            float absSteeringControlPosition = Mathf.Abs(_dynamics.SteeringControl.Position);

            SetCounterSteeringAssistanceCoefficientFromCurve(velocityInKmph, absSteeringControlPosition);

            // The per-step gain is capped at 3. Example: coefficient 20 and deltaTime 0.02 give
            // 0.4; with rear lateral velocity 2 and front 0.5, the value is 0.4 * 1.5 = 0.6, which
            // goes to the front axle's lateral constraint with bounds -1 and 1.
            float value = Mathf.Min(3f, _counterSteeringAssistanceCoefficient * deltaTime) * (rear.LateralVelocity - front.LateralVelocity);
            return front.TryApplyLateralConstraint(value, true, -1f, 1f);
        }

        private void SetResistantTorqueCoefficientFromCurve(float absSlipAngleInDeg)
        {
            ResistantTorqueCoefficient = _resistantTorqueCoefficientAgainstAbsSlipAngleInDegCurve.Evaluate(absSlipAngleInDeg);
        }

        private void UpdateResistantTorqueCoefficient(float deltaTime)
        {
            Axle rear = ((CarDynamics)_dynamics).FourWheelElement.RearAxle;

            SetResistantTorqueCoefficientFromCurve(Mathf.Abs(rear.SlipAngleInDeg));

            // The clamped coefficient is pushed to the rear axle on every simulated step.
            rear.ResistantTorqueCoefficient = _resistantTorqueCoefficient;
        }

        internal override void SerializeVariables(SerializationWriter writer)
        {
            base.SerializeVariables(writer);

            // Variables and debug data both write the assistance coefficient before the resistant
            // torque coefficient, and the readers must keep that order.
            writer.Write(_counterSteeringAssistanceCoefficient);
            writer.Write(_resistantTorqueCoefficient);
        }

        internal override void DeserializeVariables(SerializationReader reader)
        {
            base.DeserializeVariables(reader);

            _counterSteeringAssistanceCoefficient = reader.ReadSingle();
            _resistantTorqueCoefficient = reader.ReadSingle();
        }

        internal override void PostDeserializeVariables()
        {
            base.PostDeserializeVariables();
        }

        internal override void SerializeDebug(SerializationWriter writer)
        {
            base.SerializeDebug(writer);

            writer.Write(_counterSteeringAssistanceCoefficient);
            writer.Write(_resistantTorqueCoefficient);
        }

        internal override void DeserializeDebug(SerializationReader reader)
        {
            base.DeserializeDebug(reader);

            // The debug values are read and discarded only so that the reader ends up past this
            // context's data.
            reader.ReadSingle();
            reader.ReadSingle();
        }
    }
}
