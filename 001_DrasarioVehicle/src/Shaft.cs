/*
 * Couples two mechanisms through a pair of ShaftAnchor ends and treats them as one rotating body:
 * its inertia is the sum of the two anchors' inertias and its ratio is their product, both
 * recomputed by _UpdateData. The input anchor is created in the constructor. The output anchor
 * arrives later, when a ShaftAnchor's Shaft setter registers itself, so members that reach the
 * output side need that link first. Velocity is read as an inertia-weighted blend of the two ends
 * unless the output end is flagged as controlling it, and impulses become velocity changes on the
 * input anchor. Methods ending in Rec handle this shaft and then recurse into the output
 * mechanism, so one call walks the chain downstream.
 */
namespace Drasario.Vehicle
{
    using Drasario.Common;
    using Drasario.Serialization;
    using UnityEngine;

    public class Shaft
    {
        /// <summary>
        /// Created in the constructor with the two-argument ShaftAnchor constructor, which types it
        /// Output and links it back to this shaft.
        /// </summary>
        private ShaftAnchor _inputShaftAnchor;
        /// <summary>
        /// Null until a ShaftAnchor's Shaft setter assigns OutputShaftAnchor; every member that
        /// reads OutputMechanism, OutputVelocity, OutputInertia or OutputRatio needs it set.
        /// </summary>
        private ShaftAnchor _outputShaftAnchor;

        private float _inertia;
        private float _invInertia;
        private float _ratio;
        #region Passport

        [ShowSubObjects]
        public ShaftAnchor InputShaftAnchor { get { return _inputShaftAnchor; } }

        [ShowInDebug, FieldColor(0.4f, 0.6f, 0.8f)]
        public bool HasOutputShaftAnchor { get { return _outputShaftAnchor != null; } }

        [ShowSubObjects]
        public ShaftAnchor OutputShaftAnchor
        {
            get { return _outputShaftAnchor; }
            internal set { _outputShaftAnchor = value; }
        }

        [ShowSubObjects]
        public BaseMechanism InputMechanism { get { return _inputShaftAnchor.Mechanism; } }

        [ShowSubObjects]
        public BaseMechanism OutputMechanism { get { return _outputShaftAnchor.Mechanism; } }

        /// <summary>
        /// Size of the impulse that would bring the shaft to rest, since impulse is inertia times
        /// velocity change: inertia 4 at velocity -3 gives 12.
        /// </summary>
        [ShowInDebug, FieldColor(0.4f, 0.6f, 0.8f)]
        public float MaxFrictionImpulse { get { return Mathf.Abs(_inertia * Velocity); } }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float Inertia
        {
            get { return _inertia; }
            set
            {
                // Clamps to at least Mathf.Epsilon so the stored inertia stays positive, then
                // caches the reciprocal used by AddImpulse and Velocity; setting 2 stores 2 and
                // 0.5, and setting 0 or a negative stores Mathf.Epsilon.
                float v = Mathf.Max(Mathf.Epsilon, value);
                _inertia = v;
                _invInertia = 1 / v;
            }
        }

        [HideInInspector]
        public float InvInertia { get { return _invInertia; } }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float InputInertia { get { return _inputShaftAnchor.Inertia; } }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float OutputInertia { get { return _outputShaftAnchor.Inertia; } }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float Ratio
        {
            get { return _ratio; }
            set { _ratio = value; }
        }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float InputRatio { get { return _inputShaftAnchor.Ratio; } }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float OutputRatio { get { return _outputShaftAnchor.Ratio; } }

        [ShowInDebug, FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsOutputVelocityControlled { get { return _outputShaftAnchor.IsOutputVelocityControlled; } }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float Velocity
        {
            get
            {
                // When the output anchor is flagged as controlling velocity, its value wins;
                // otherwise the ends are weighted by inertia and divided by the shaft inertia.
                // After _UpdateData the divisor is the sum of the two, which gives a weighted
                // average: input inertia 1 at 10 and output inertia 3 at 2 give (10 + 6) / 4 = 4.
                return IsOutputVelocityControlled ? 
                    OutputVelocity : 
                    (InputInertia * InputVelocity + OutputInertia * OutputVelocity) * InvInertia;
            }
            set
            {
                // Both ends get the same value through SetVelocity's default argument, which also
                // clears each anchor's output-controlled flag.
                _inputShaftAnchor.SetVelocity(value);
                _outputShaftAnchor.SetVelocity(value);
            }
        }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float Rpm { get { return Velocity * Constants.RpsToRpm; } }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float InputVelocity { get { return _inputShaftAnchor.Velocity; } }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float OutputVelocity { get { return _outputShaftAnchor.Velocity; } }

        [ShowInDebug, FieldColor(0.4f, 0.6f, 0.8f)]
        public float VelocityOffset { get { return InputVelocity - OutputVelocity; } }
        #endregion
        #region Constructors

        internal Shaft(BaseMechanism mechanism)
        {
            // The anchor stores this shaft in its field without going through its Shaft setter, so
            // it is not registered as the output anchor.
            _inputShaftAnchor = new ShaftAnchor(mechanism, this);
        }
        #endregion
        #region Serialization

        internal void SerializeDescriptionRec(SerializationWriter writer)
        {
            // Layout: inertia, ratio, input anchor, output anchor, then the output mechanism's
            // subtree; both readers below must consume in this order.
            writer.Write(_inertia);
            writer.Write(_ratio);

            _inputShaftAnchor.SerializeDescription(writer);
            _outputShaftAnchor.SerializeDescription(writer);
            OutputMechanism.SerializeDescriptionRec(writer);
        }

        internal void DeserializeDescriptionRec(SerializationReader reader)
        {
            // Going through Inertia reapplies the minimum and recomputes _invInertia, while the
            // ratio is stored directly.
            Inertia = reader.ReadSingle();
            _ratio = reader.ReadSingle();

            _inputShaftAnchor.DeserializeDescription(reader);
            _outputShaftAnchor.DeserializeDescription(reader);
            OutputMechanism.DeserializeDescriptionRec(reader);
        }

        internal void DeserializeOutdatedDescriptionRec(SerializationReader reader)
        {
            Inertia = reader.ReadSingle();
            _ratio = reader.ReadSingle();

            _inputShaftAnchor.DeserializeOutdatedDescription(reader);
            _outputShaftAnchor.DeserializeOutdatedDescription(reader);
            OutputMechanism.DeserializeOutdatedDescriptionRec(reader);
        }

        internal void PostDeserializeDescriptionRec()
        {
            _inputShaftAnchor.PostDeserializeDescription();
            _outputShaftAnchor.PostDeserializeDescription();

            OutputMechanism.PostDeserializeDescriptionRec();
        }
        #endregion
        #region Unit steps

        internal void DestroyRec()
        {
            if (_inputShaftAnchor != null)
            {
                _inputShaftAnchor.Destroy();
                _inputShaftAnchor = null;
            }

            if (_outputShaftAnchor != null)
            {
                // The subtree is destroyed before the output anchor because OutputMechanism reads
                // the anchor's mechanism, which ShaftAnchor.Destroy sets to null.
                OutputMechanism.DestroyRec();
                _outputShaftAnchor.Destroy();
                _outputShaftAnchor = null;
            }
        }

        internal bool IsValidRec()
        {
            // The && short-circuit keeps OutputMechanism from being read when no output anchor is
            // linked.
            return HasOutputShaftAnchor && OutputMechanism.IsValidRec();
        }

        internal void _UpdateData()
        {
            // Input inertia 0.2 and output 0.3 give 0.5 with reciprocal 2; ratios 3 and 2 give 6.
            // Reached through ShaftAnchor.UpdateDataRec when an anchor's settings change.
            Inertia = InputInertia + OutputInertia;
            Ratio = InputRatio * OutputRatio;
        }

        internal void StartRec()
        {
            _inputShaftAnchor.Start();
            _outputShaftAnchor.Start();

            OutputMechanism.StartRec();
        }

        internal void UpdateRec(float deltaTime)
        {
            OutputMechanism.UpdateRec(deltaTime);
        }

        internal void SerializeVariablesRec(SerializationWriter writer)
        {
            _inputShaftAnchor.SerializeVariables(writer);
            _outputShaftAnchor.SerializeVariables(writer);

            // Raw fields are written so DeserializeVariablesRec restores the exact cached
            // reciprocal instead of recomputing it.
            writer.Write(_inertia);
            writer.Write(_invInertia);
            writer.Write(_ratio);

            OutputMechanism.SerializeVariablesRec(writer);
        }

        internal void DeserializeVariablesRec(SerializationReader reader)
        {
            _inputShaftAnchor.DeserializeVariables(reader);
            _outputShaftAnchor.DeserializeVariables(reader);

            _inertia = reader.ReadSingle();
            _invInertia = reader.ReadSingle();
            _ratio = reader.ReadSingle();

            OutputMechanism.DeserializeVariablesRec(reader);
        }

        internal void PostDeserializeVariablesRec()
        {
            _inputShaftAnchor.PostDeserializeVariables();
            _outputShaftAnchor.PostDeserializeVariables();

            OutputMechanism.PostDeserializeVariablesRec();
        }

        internal void SerializeDebugRec(SerializationWriter writer)
        {
            _inputShaftAnchor.SerializeDebug(writer);
            _outputShaftAnchor.SerializeDebug(writer);

            writer.Write(_inertia);
            writer.Write(_invInertia);
            writer.Write(_ratio);

            OutputMechanism.SerializeDebugRec(writer);
        }

        internal void DeserializeDebugRec(SerializationReader reader)
        {
            _inputShaftAnchor.DeserializeDebug(reader);
            _outputShaftAnchor.DeserializeDebug(reader);

            // Debug values are read and discarded so the reader stays aligned for the output
            // mechanism's data.
            reader.ReadSingle();
            reader.ReadSingle();
            reader.ReadSingle();

            OutputMechanism.DeserializeDebugRec(reader);
        }
        #endregion

        private ShaftAnchor GetShaftAnchor(ShaftAnchorType type)
        {
            // Any type other than Input, including Count, falls through to the output anchor.
            switch (type)
            {
                case ShaftAnchorType.Input:
                    return _inputShaftAnchor;
                default:
                    return _outputShaftAnchor;
            }
        }

        internal BaseMechanism GetMechanism(ShaftAnchorType type)
        {
            // ShaftAnchor.OtherMechanism passes its own type here, so an anchor typed Output, as
            // this shaft's input anchor is when built, gets the output anchor's mechanism at the
            // opposite end.
            return GetShaftAnchor(type).Mechanism;
        }

        internal float GetHubRadiusRec()
        {
            return OutputMechanism.GetHubRadiusRec();
        }

        internal void AddImpulse(float impulse)
        {
            // The impulse becomes a velocity change through the combined inverse inertia and is
            // applied to the input end only: impulse 2 on inertia 4 adds 0.5.
            _inputShaftAnchor.AddVelocityOffset(impulse * InvInertia);
        }

        internal float GetImpulseFromVelocity(float velocity)
        {
            // Impulse needed to move the blended Velocity to the target: inertia 4, Velocity 4 and
            // target 6 give 8.
            float velocityOffset = velocity - Velocity;
            return GetImpulseFromVelocityOffset(velocityOffset);
        }

        internal float GetImpulseFromVelocityOffset(float velocityOffset)
        {
            return _inertia * velocityOffset;
        }

        internal float ClampFrictionImpulse(float frictionImpulse, out float clampingRatio)
        {
            // A zero request is returned as is with ratio 1, which also avoids dividing by zero
            // below.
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
            // The ratio is the fraction of the request that is kept. With MaxFrictionImpulse 16, a
            // request of -20 becomes -16 with ratio 0.8, while -10 passes with ratio 1. A shaft at
            // rest has a limit of 0, so any request becomes 0 with ratio 0.
            clampingRatio = sourceFrictionImpulseAbs > frictionImpulseAbs ? frictionImpulseAbs / sourceFrictionImpulseAbs : 1.0f;

            return frictionImpulse;
        }

        internal void ClearVelocityRec()
        {
            _inputShaftAnchor.ClearVelocity();
            _outputShaftAnchor.ClearVelocity();

            OutputMechanism.ClearVelocityRec();
        }

        internal void AddVelocityOffset(float velocityOffset)
        {
            _inputShaftAnchor.AddVelocityOffset(velocityOffset);
        }

        internal void UpdateInputVelocity()
        {
            // Copies the output end's velocity to the input end and carries over the output end's
            // controlled flag.
            _inputShaftAnchor.SetVelocity(OutputVelocity, IsOutputVelocityControlled);
        }

        internal void UpdateInputVelocityRec()
        {
            // Downstream shafts update first, so velocities flow back from the far end of the
            // chain toward this input.
            OutputMechanism.UpdateInputVelocityRec();
            UpdateInputVelocity();
        }

        internal void UpdateOutputVelocity()
        {
            _outputShaftAnchor.SetVelocity(InputVelocity);
        }

        internal void UpdateOutputVelocityRec()
        {
            // This shaft updates before recursing, so the input velocity spreads outward along the
            // chain.
            UpdateOutputVelocity();
            OutputMechanism.UpdateOutputVelocityRec();
        }

        internal void SetVelocity()
        {
        }
        
        internal void PostSetMotionRec()
        {
            // Pushes the input velocity outward, lets the downstream mechanism adjust, then pulls
            // the resulting output velocity back onto the input end.
            UpdateOutputVelocity();
            OutputMechanism.PostSetMotionRec();
            UpdateInputVelocity();
        }
    }
}
