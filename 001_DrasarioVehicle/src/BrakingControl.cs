using Drasario.Common;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Vehicle
{
    public class BrakingControl
    {
        private Dynamics _dynamics;

        // controls
        private float _absControlVelocityActivation;
        private float _absControlSlipRatio;
        private float _handBrakeSlipRatio;
        private float _handBrakePosition = 0f;
        private float _tractionControlVelocityActivation;
        private float _tractionControlSlipRatio;

        // position
        private float _pedalPreviousPosition = 0f;
        private float _pedalPosition = 0f;
        private float _position = 0f;

        // flags
        private BitArray _flags = new BitArray();

        // curves
        internal AnimationCurve _absControlSlipRatioCurve = new AnimationCurve();
        internal AnimationCurve _handBrakeSlipRatioCurve = new AnimationCurve();
        internal AnimationCurve _tractionControlSlipRatioCurve = new AnimationCurve();

        internal BrakingControl(Dynamics dynamics)
        {
            _dynamics = dynamics;
        }

        // all states = 32 bit
        // starting with first bit (00000000_00000000_00000000_00000001) as 2^0 = 1

        // 1 reserved bit (00000000_00000000_00000000_00000001 - 1 flag), 31 remaining bits
        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsStopped
        {
            // Bits are addressed by mask value (1, 2, 4, 8, 16), not by index, so each new flag
            // takes the next power of two.
            get => _flags.GetBit((int)BrakingControlFlag.Stopped);
            set => _flags.SetBit((int)BrakingControlFlag.Stopped, value);
        }

        // 1 flag (00000000_00000000_00000000_00000010 - 1 flag), 30 remaining bits
        [FieldColor(0.8f, 0.5f, 0.5f)]
        public bool IsAbsControlEnabled
        {
            get => _flags.GetBit((int)BrakingControlFlag.AbsControlEnabled);
            set => _flags.SetBit((int)BrakingControlFlag.AbsControlEnabled, value);
        }

        // 1 flag (00000000_00000000_00000000_00000100 - 2 flags), 29 remaining bits
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsAbsControlApplied
        {
            get => _flags.GetBit((int)BrakingControlFlag.AbsControlApplied);
            set => _flags.SetBit((int)BrakingControlFlag.AbsControlApplied, value);
        }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float AbsControlVelocityActivationInKmph
        {
            get => _absControlVelocityActivation * Constants.MpsToKmph;
            set => _absControlVelocityActivation = Mathf.Max(0f, value) * Constants.KmphToMps;
        }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public AnimationCurve AbsControlSlipRatioCurve => _absControlSlipRatioCurve;

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float AbsControlSlipRatio
        {
            get => _absControlSlipRatio;
            // ABS and hand brake slip ratios are held at or below 0, while the traction control
            // ratio is held at or above 0. Curve values of the wrong sign become 0.
            private set => _absControlSlipRatio = Mathf.Min(value, 0f);
        }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public AnimationCurve HandBrakeSlipRatioCurve => _handBrakeSlipRatioCurve;

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float HandBrakeSlipRatio
        {
            get => _handBrakeSlipRatio;
            private set => _handBrakeSlipRatio = Mathf.Min(value, 0f);
        }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float HandBrakePosition
        {
            get => _handBrakePosition;
            set => _handBrakePosition = Mathf.Clamp01(value);
        }

        /// <summary>
        /// Any nonzero hand brake position counts as active, including very small values.
        /// </summary>
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsHandBrakeActive => _handBrakePosition != 0f;

        // 1 flag (00000000_00000000_00000000_00001000 - 3 flags), 28 remaining bits
        [FieldColor(0.8f, 0.5f, 0.5f)]
        public bool IsTractionControlEnabled
        {
            get => _flags.GetBit((int)BrakingControlFlag.TractionControlEnabled);
            set => _flags.SetBit((int)BrakingControlFlag.TractionControlEnabled, value);
        }

        // 1 flag (00000000_00000000_00000000_00010000 - 4 flags), 27 remaining bits
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsTractionControlApplied
        {
            get => _flags.GetBit((int)BrakingControlFlag.TractionControlApplied);
            set => _flags.SetBit((int)BrakingControlFlag.TractionControlApplied, value);
        }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float TractionControlVelocityActivationInKmph
        {
            get => _tractionControlVelocityActivation * Constants.MpsToKmph;
            set => _tractionControlVelocityActivation = Mathf.Max(0f, value) * Constants.KmphToMps;
        }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public AnimationCurve TractionControlSlipRatioCurve => _tractionControlSlipRatioCurve;

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float TractionControlSlipRatio
        {
            get => _tractionControlSlipRatio;
            private set => _tractionControlSlipRatio = Mathf.Max(0f, value);
        }

        // pedal pressed/released control methods

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float PedalPreviousPosition => _pedalPreviousPosition;

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float PedalPosition
        {
            get => _pedalPosition;
            set
            {
                // The previous position is updated on every assignment, even one that sets the
                // same value. The pressed and released edges therefore last only until the next
                // set.
                _pedalPreviousPosition = _pedalPosition;
                _pedalPosition = Mathf.Clamp01(value);
            }
        }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsPedalPressed => _pedalPosition != 0f;

        [HideInInspector]
        public bool IsPedalReleased => !IsPedalPressed;

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool HasPedalBeenPressed => IsPedalPressed && _pedalPreviousPosition == 0f;

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool HasPedalBeenReleased => IsPedalReleased && _pedalPreviousPosition != 0f;

        // position control methods

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float Position
        {
            get => _position;
            set => _position = Mathf.Clamp01(value);
        }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsActive => _position != 0f;


        // serialization - serialization reader and writer order should be equal

        /// <summary>
        /// Serializes that is supposed to be sent only once per connection.
        /// </summary>
        /// <param name="writer">The serialization writer.</param>
        internal void SerializeDescription(SerializationWriter writer)
        {
            writer.Write(IsAbsControlEnabled);
            writer.Write(IsTractionControlEnabled);

            writer.Write(_absControlVelocityActivation);
            // Curves are written as objects after the scalars. The readers cast them back in the
            // same order.
            writer.WriteObject(_absControlSlipRatioCurve);
            writer.WriteObject(_handBrakeSlipRatioCurve);
            writer.Write(_tractionControlVelocityActivation);
            writer.WriteObject(_tractionControlSlipRatioCurve);
        }

        /// <summary>
        /// Deserializes that is supposed to be sent only once per connection.
        /// </summary>
        /// <param name="reader">The serialization reader.</param>
        internal void DeserializeDescription(SerializationReader reader)
        {
            IsAbsControlEnabled = reader.ReadBoolean();
            IsTractionControlEnabled = reader.ReadBoolean();

            _absControlVelocityActivation = reader.ReadSingle();
            _absControlSlipRatioCurve = (AnimationCurve)reader.ReadObject();
            _handBrakeSlipRatioCurve = (AnimationCurve)reader.ReadObject();
            _tractionControlVelocityActivation = reader.ReadSingle();
            _tractionControlSlipRatioCurve = (AnimationCurve)reader.ReadObject();
        }

        internal void DeserializeOutdatedDescription(SerializationReader reader)
        {
            IsAbsControlEnabled = reader.ReadBoolean();
            IsTractionControlEnabled = reader.ReadBoolean();

            _absControlVelocityActivation = reader.ReadSingle();
            _absControlSlipRatioCurve = (AnimationCurve)reader.ReadObject();
            _handBrakeSlipRatioCurve = (AnimationCurve)reader.ReadObject();
            _tractionControlVelocityActivation = reader.ReadSingle();
            _tractionControlSlipRatioCurve = (AnimationCurve)reader.ReadObject();
        }

        internal void PostDeserializeDescription() { }

        // destructor method

        internal void Destroy()
        {
            _dynamics = null;
            // Flags are nulled, so any flag property used after Destroy will fail.
            _flags = null;

            _absControlSlipRatioCurve = null;
            _handBrakeSlipRatioCurve = null;
            _tractionControlSlipRatioCurve = null;
        }

        // clean methods

        internal void Start()
        {
            _pedalPreviousPosition = 0f;
            _pedalPosition = 0f;
            _position = 0f;
        }

        internal void ClearVelocity()
        {
            // Evaluating the curves at 0 km/h resets the slip ratios. The hand brake ratio is also
            // scaled by its current position.
            SetAbsControlSlipRatioFromCurve(0f);
            SetHandBrakeSlipRatioFromCurve(0f);
            SetTractionControlSlipRatioFromCurve(0f);
        }

        // simulation/callback methods

        internal void Update(float deltaTime)
        {
            // The curves are keyed by signed km/h, so reversing evaluates them at negative speeds.
            float velocityInKmph = _dynamics.LongitudinalVelocity * Constants.MpsToKmph;

            SetAbsControlSlipRatioFromCurve(velocityInKmph);
            SetHandBrakeSlipRatioFromCurve(velocityInKmph);
            SetTractionControlSlipRatioFromCurve(velocityInKmph);
        }

        // serialization - serialization reader and writer order should be equal

        /// <summary>
        /// Serializes the states that is supposed to be sent on every update.
        /// </summary>
        /// <param name="writer">The serialization writer.</param>
        internal void SerializeVariables(SerializationWriter writer)
        {
            // The flags are sent with every update, so the enabled and applied bits all travel
            // together.
            _flags.Serialize(writer);

            writer.Write(_absControlSlipRatio);
            writer.Write(_handBrakeSlipRatio);
            writer.Write(_tractionControlSlipRatio);
            writer.Write(_pedalPreviousPosition);
            writer.Write(_pedalPosition);
            writer.Write(_position);
        }

        /// <summary>
        /// Deserializes the states that is supposed to be sent on every update.
        /// </summary>
        /// <param name="reader">The serialization reader.</param>
        internal void DeserializeVariables(SerializationReader reader)
        {
            _flags.Deserialize(reader);

            _absControlSlipRatio = reader.ReadSingle();
            _handBrakeSlipRatio = reader.ReadSingle();
            _tractionControlSlipRatio = reader.ReadSingle();
            _pedalPreviousPosition = reader.ReadSingle();
            _pedalPosition = reader.ReadSingle();
            _position = reader.ReadSingle();
        }

        // debug serialization - serialization reader and writer order should be equal

        internal void SerializeDebug(SerializationWriter writer)
        {
            // This debug layout uses WriteObject for the flags, unlike SerializeVariables, so the
            // two streams cannot be read with each other's reader.
            writer.WriteObject(_flags);

            writer.Write(_absControlSlipRatio);
            writer.Write(_handBrakeSlipRatio);
            writer.Write(_tractionControlSlipRatio);
            writer.Write(_pedalPreviousPosition);
            writer.Write(_pedalPosition);
            writer.Write(_position);
        }

        internal void DeserializeDebug(SerializationReader reader)
        {
            // The values are read only to advance the reader past this block, and none of them are
            // stored.
            BitArray flags = (BitArray)reader.ReadObject();
            float absControlSlipRatio = reader.ReadSingle();
            float handBrakeSlipRatio = reader.ReadSingle();
            float tractionControlSlipRatio = reader.ReadSingle();
            float pedalPreviousPosition = reader.ReadSingle();
            float pedalPosition = reader.ReadSingle();
            float position = reader.ReadSingle();
        }

        /// <summary>
        /// Calculates the ABS control slip ratio from the curve.
        /// </summary>
        /// <param name="velocityInKmph">Vehicle velocity in KM/h.</param>
        /// <returns>The ABS control slip ratio.</returns>
        private float GetAbsControlSlipRatioFromCurve(float velocityInKmph)
        {
            return _absControlSlipRatioCurve.Evaluate(velocityInKmph);
        }

        /// <summary>
        /// Sets the ABS control slip ratio using the curve calculation.
        /// </summary>
        /// <param name="velocityInKmph">Vehicle velocity in KM/h.</param>
        private void SetAbsControlSlipRatioFromCurve(float velocityInKmph)
        {
            AbsControlSlipRatio = GetAbsControlSlipRatioFromCurve(velocityInKmph);
        }

        /// <summary>
        /// Checks if the ABS control slip ratio needs to be applied.
        /// </summary>
        /// <returns>Whether the ABS control slip ratio needs to be applied or not.</returns>
        internal bool IsAbsControlActive()
        {
            // The velocity magnitude is compared in m/s, so the threshold applies equally in both
            // directions.
            return (IsAbsControlEnabled) && (Mathf.Abs(_dynamics.LongitudinalVelocity) >= _absControlVelocityActivation);
        }

        /// <summary>
        /// Calculates the Hand Brake control slip ratio from the curve.
        /// </summary>
        /// <param name="velocityInKmph">Vehicle velocity in KM/h.</param>
        /// <returns>The Hand Brake control slip ratio.</returns>
        private float GetHandBrakeSlipRatioFromCurve(float velocityInKmph)
        {
            // A released hand brake (position 0) always yields 0, whatever the curve says.
            return _handBrakePosition * _handBrakeSlipRatioCurve.Evaluate(velocityInKmph);
        }

        /// <summary>
        /// Sets the Hand Brake control slip ratio using the curve calculation.
        /// </summary>
        /// <param name="velocityInKmph">Vehicle velocity in KM/h.</param>
        private void SetHandBrakeSlipRatioFromCurve(float velocityInKmph)
        {
            HandBrakeSlipRatio = GetHandBrakeSlipRatioFromCurve(velocityInKmph);
        }

        /// <summary>
        /// Calculates the Traction control slip ratio from the curve.
        /// </summary>
        /// <param name="velocityInKmph">Vehicle velocity in KM/h.</param>
        /// <returns>The Traction control slip ratio.</returns>
        internal float GetTractionControlSlipRatioFromCurve(float velocityInKmph)
        {
            return _tractionControlSlipRatioCurve.Evaluate(velocityInKmph);
        }

        /// <summary>
        /// Sets the Traction control slip ratio using the curve calculation.
        /// </summary>
        /// <param name="velocityInKmph">Vehicle velocity in KM/h.</param>
        private void SetTractionControlSlipRatioFromCurve(float velocityInKmph)
        {
            TractionControlSlipRatio = GetTractionControlSlipRatioFromCurve(velocityInKmph);
        }

        /// <summary>
        /// Checks if the Traction control slip ratio needs to be applied.
        /// </summary>
        /// <returns>Whether the Traction control slip ratio needs to be applied or not.</returns>
        internal bool IsTractionControlActive()
        {
            // Enabled alone is not enough. Below the activation speed, traction control stays
            // inactive.
            return (IsTractionControlEnabled) && (Mathf.Abs(_dynamics.LongitudinalVelocity) >= _tractionControlVelocityActivation);
        }
    }
}
