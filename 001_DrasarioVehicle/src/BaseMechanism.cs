using System.Collections;
using UnityEngine;

namespace Drasario.Vehicle
{
    using Common;
    using Serialization;

    ///<summary>Base mechanism</summary>
    ///<remark>Management of sub-mechanisms, serialization, deserialization</remark>
    public abstract class BaseMechanism
    {
        /// <summary>
        /// Mechanisms hold a reference to the shared Dynamics that owns the drive train and drop it
        /// in DestroyRec.
        /// </summary>
        protected Dynamics _dynamics = null;

        // Combination of multiple flags
        protected BitArray _flags = new BitArray();

        /// <summary>
        /// The Rec methods recurse into the mechanism's own sub-parts, such as the clutch's output
        /// shaft.
        /// </summary>
        internal abstract void SerializeDescriptionRec(SerializationWriter writer);
        internal abstract void DeserializeDescriptionRec(SerializationReader reader);
        internal abstract void DeserializeOutdatedDescriptionRec(SerializationReader reader);
        internal abstract void PostDeserializeDescriptionRec();
        internal abstract void Connect();
        internal abstract bool IsValidRec();
        internal abstract void StartRec();
        internal abstract void UpdateDataRec();
        internal abstract void UpdateRec(float deltaTime);
        internal abstract void PreSimulate(float deltaTime);
        internal abstract void Simulate(float deltaTime);
        internal abstract void PostSimulate(float deltaTime);

        // We don't serialize dynamics and constant dynamics 1D parameters
        // If we want to recover the dynamics,
        // we need to compute them
        // This also fixes the problem of recovering save file with different versions of Vehicles
        // But we won't be able to recover the save file with the different version of adaptors
        // e.g. dynamics vs kinematic
        internal abstract void PostDeserializeVariablesRec();

        internal abstract void SetInputShaft(Shaft shaft);
        internal abstract float GetHubRadiusRec();

        // For deserialization with no description
        // Clear most dynamics 1D parameters
        internal abstract void ClearVelocityRec();

        // For deserialization with no description
        // Update dynamics 1D parameters in input direction
        internal abstract void UpdateInputVelocityRec();

        // For deserialization with no description
        // Update dynamics 1D parameters in output direction
        internal abstract void UpdateOutputVelocityRec();

        // For deserialization with desceription
        // We have cleared all 1D prarameter, update all of them
        internal abstract void PostSetMotionRec();

        internal BaseMechanism(Dynamics dynamics)
        {
            _dynamics = dynamics;
            _flags = new BitArray();
        }

        [HideInInspector]
        public string Name
        {
            get { return GetType().Name; }
        }

        [HideInInspector]
        public Dynamics Dynamics
        {
            get { return _dynamics; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsValid
        {
            get { return _flags.GetBit((int)MechanismFlag.Valid); }
            internal set { _flags.SetBit((int)MechanismFlag.Valid, value); }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool HasSettingsOutdated
        {
            get { return _flags.GetBit((int)MechanismFlag.SettingsOutdated); }
            internal set { _flags.SetBit((int)MechanismFlag.SettingsOutdated, value); }
        }

        /// <summary>
        /// Delegates to the whole drive train, so one mechanism counts as valid only when the
        /// entire chain is valid.
        /// </summary>
        internal bool IsDriveTrainValidRec()
        {
            return _dynamics.IsDriveTrainValidRec();
        }

        /// <summary>
        /// Flags become null here, so IsValid and HasSettingsOutdated must not be used after
        /// destruction.
        /// </summary>
        internal virtual void DestroyRec()
        {
            _dynamics = null;
            _flags = null;
        }

        internal virtual void SerializeVariablesRec(SerializationWriter writer)
        {
            _flags.Serialize(writer);
        }

        internal virtual void DeserializeVariablesRec(SerializationReader reader)
        {
            _flags.Deserialize(reader);
        }

        internal virtual void SerializeDebugRec(SerializationWriter writer)
        {
            writer.WriteObject(_flags);
        }

        internal virtual void DeserializeDebugRec(SerializationReader reader)
        {
            // The value read here is thrown away; the read only keeps the stream in step with
            // SerializeDebugRec.
            var flags = (BitArray)reader.ReadObject();
        }
    }
}
