/*
 * Models one end of a Shaft, holding the mechanism it belongs to, its own inertia, ratio and
 * velocity, and two flag bits: one marks changed settings, the other marks a velocity set as
 * output-controlled. UpdateRec with a new inertia or ratio updates the anchor, then rebuilds the
 * shaft's combined values and walks into the mechanism at the other end. Velocity changes through
 * SetVelocity, ClearVelocity and AddVelocityOffset, and the serialization methods save and restore
 * the fields that Shaft passes on to it.
 */
namespace Drasario.Vehicle
{
    using Drasario.Common;
    using Drasario.Serialization;
    using UnityEngine;

    public class ShaftAnchor
    {
        private BaseMechanism _mechanism;
        private Shaft _shaft;

        private float _inertia;
        private float _invInertia;
        private float _ratio;
        private float _velocity;
        /// <summary>
        /// Bit 1 backs HasSettingsUpdated and bit 2 backs IsOutputVelocityControlled.
        /// </summary>
        private BitArray _flags = new BitArray();
        /// <summary>
        /// Count until a constructor picks Input or Output; DeserializeDescription can overwrite it
        /// from the stream.
        /// </summary>
        private ShaftAnchorType _type = ShaftAnchorType.Count;
        #region Passport

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public ShaftAnchorType Type { get { return _type; } }

        [ShowInDebug, FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsValid { get { return HasShaft; } }

        [ShowInDebug, FieldColor(0.4f, 0.6f, 0.8f)]
        public bool HasSettingsUpdated
        {
            get { return _flags.GetBit(1); }
            internal set { _flags.SetBit(1, value); }
        }

        [ShowInDebug, FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsOutputVelocityControlled
        {
            get { return _flags.GetBit(2); }
            private set { _flags.SetBit(2, value); }
        }

        [ShowInDebug, FieldColor(0.4f, 0.6f, 0.8f)]
        public bool HasMechanism { get { return _mechanism != null; } }

        [ShowSubObjects]
        public BaseMechanism Mechanism { get { return _mechanism; } }

        /// <summary>
        /// Null when no shaft is linked; otherwise Shaft.GetMechanism with this anchor's own type,
        /// which yields the opposite end's mechanism while the types are as the constructors set
        /// them.
        /// </summary>
        [ShowSubObjects]
        public BaseMechanism OtherMechanism { get { return HasShaft ? _shaft.GetMechanism(_type) : null; } }

        [ShowInDebug, FieldColor(0.4f, 0.6f, 0.8f)]
        public bool HasShaft { get { return _shaft != null; } }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public Shaft Shaft
        {
            get { return _shaft; }
            internal set
            {
                // Linking a non-null shaft also registers this anchor as that shaft's output
                // anchor, replacing any previous one; assigning null leaves the shaft untouched.
                _shaft = value;

                if (_shaft != null)
                {
                    _shaft.OutputShaftAnchor = this;
                }
            }
        }

        /// <summary>
        /// Impulse that would stop this end alone: inertia 2 at velocity 5 gives 10.
        /// </summary>
        [ShowInDebug, FieldColor(0.4f, 0.6f, 0.8f)]
        public float MaxFrictionImpulse { get { return Mathf.Abs(_inertia * _velocity); } }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float Inertia
        {
            get { return _inertia; }
            internal set
            {
                // Stores the value as given and caches its reciprocal; like Ratio, it raises
                // HasSettingsUpdated.
                _inertia = value;
                _invInertia = 1 / value;
                HasSettingsUpdated = true;
            }
        }

        [HideInInspector]
        public float InvInertia { get { return _invInertia; } }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float Ratio
        {
            get { return _ratio; }
            internal set
            {
                _ratio = value;
                HasSettingsUpdated = true;
            }
        }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float Velocity { get { return _velocity; } }
        #endregion
        #region Constructors

        internal ShaftAnchor(BaseMechanism mechanism)
        {
            // An anchor made this way has no shaft until the Shaft setter or SetShaft links one.
            _type = ShaftAnchorType.Input;
            _mechanism = mechanism;
        }

        internal ShaftAnchor(BaseMechanism mechanism, Shaft shaft)
        {
            _type = ShaftAnchorType.Output;
            _mechanism = mechanism;
            // The field is set directly, so this anchor does not become the shaft's output anchor;
            // Shaft's constructor uses this overload for its input anchor.
            _shaft = shaft;
        }
        #endregion
        #region Serialization

        internal void SerializeDescription(SerializationWriter writer)
        {
            // Layout: type byte, inertia, ratio. Both readers below parse the same three values
            // through the setters, so the reciprocal is recomputed and HasSettingsUpdated is set.
            writer.Write((byte)_type);
            writer.Write(_inertia);
            writer.Write(_ratio);
        }

        internal void DeserializeDescription(SerializationReader reader)
        {
            _type = (ShaftAnchorType)reader.ReadByte();
            Inertia = reader.ReadSingle();
            Ratio = reader.ReadSingle();
        }

        internal void DeserializeOutdatedDescription(SerializationReader reader)
        {
            _type = (ShaftAnchorType)reader.ReadByte();
            Inertia = reader.ReadSingle();
            Ratio = reader.ReadSingle();
        }

        internal void PostDeserializeDescription()
        {
        }
        #endregion
        #region Unit steps

        internal void Destroy()
        {
            // After this the flag-backed properties have no array to read.
            _flags = null;
            _mechanism = null;
            _shaft = null;
        }

        internal void SetShaft(Shaft shaft)
        {
            // Unlike the Shaft setter, this does not register the anchor with the shaft.
            _shaft = shaft;
        }

        internal void UpdateDataRec()
        {
            // Rebuilds the shaft's summed inertia and multiplied ratio, then continues into the
            // mechanism at the other end; needs a linked shaft.
            _shaft._UpdateData();
            OtherMechanism.UpdateDataRec();
        }

        internal void Start()
        {
            // Zeroing goes through SetVelocity, so the output-controlled flag is cleared as well.
            ClearVelocity();
        }

        internal void SerializeVariables(SerializationWriter writer)
        {
            _flags.Serialize(writer);

            writer.Write(_inertia);
            writer.Write(_invInertia);
            writer.Write(_ratio);
            writer.Write(_velocity);
        }

        internal void DeserializeVariables(SerializationReader reader)
        {
            _flags.Deserialize(reader);

            // Fields are assigned directly, keeping the stored reciprocal and flags exactly
            // instead of raising HasSettingsUpdated.
            _inertia = reader.ReadSingle();
            _invInertia = reader.ReadSingle();
            _ratio = reader.ReadSingle();
            _velocity = reader.ReadSingle();
        }

        internal void PostDeserializeVariables()
        {
        }

        internal void SerializeDebug(SerializationWriter writer)
        {
            writer.WriteObject(_flags);

            writer.Write(_inertia);
            writer.Write(_invInertia);
            writer.Write(_ratio);
            writer.Write(_velocity);
        }

        internal void DeserializeDebug(SerializationReader reader)
        {
            // The flags object and the four floats are read only to keep the reader aligned; none
            // are applied.
            BitArray flags = (BitArray)reader.ReadObject();

            reader.ReadSingle();
            reader.ReadSingle();
            reader.ReadSingle();
            reader.ReadSingle();
        }
        #endregion

        internal float GetImpulseFromVelocity(float velocity)
        {
            // Inertia 2, velocity 3 and target 7 give impulse 8.
            float velocityOffset = velocity - _velocity;
            return GetImpulseFromVelocityOffset(velocityOffset);
        }

        internal float GetImpulseFromVelocityOffset(float velocityOffset)
        {
            return _inertia * velocityOffset;
        }

        internal float ClampFrictionImpulse(float frictionImpulse, out float clampingRatio)
        {
            // Same clamp as Shaft.ClampFrictionImpulse but against this end's own limit: a limit
            // of 10 turns 25 into 10 with ratio 0.4.
            if (frictionImpulse == 0.0f)
            {
                clampingRatio = 1.0f;
                return frictionImpulse;
            }

            float sourceFrictionImpulse = frictionImpulse;

            float maxFrictionImpulse = MaxFrictionImpulse;
            frictionImpulse = Mathf.Clamp(frictionImpulse, -maxFrictionImpulse, maxFrictionImpulse);

            float sourceFrictionImpulseAbs = Mathf.Abs(sourceFrictionImpulse);
            float frictionImpulseAbs = Mathf.Abs(frictionImpulse);
            clampingRatio = sourceFrictionImpulseAbs > frictionImpulseAbs ? frictionImpulseAbs / sourceFrictionImpulseAbs : 1.0f;

            return frictionImpulse;
        }

        internal void UpdateRec(float inertia, float ratio)
        {
            // Floats are compared exactly; when both already match nothing is set and the
            // recursion stops here.
            if (_inertia != inertia || _ratio != ratio)
            {
                Inertia = inertia;
                Ratio = ratio;

                UpdateDataRec();
            }
        }

        internal void ClearVelocity()
        {
            SetVelocity(0.0f);
        }

        internal void AddVelocityOffset(float velocityOffset)
        {
            // The output-controlled flag is left as it was.
            _velocity += velocityOffset;
        }

        internal void SetVelocity(float velocity, bool isOutputVelocityControlled = false)
        {
            _velocity = velocity;
            // Callers that omit the second argument clear the flag.
            IsOutputVelocityControlled = isOutputVelocityControlled;
        }
    }
}
