/*
 * Holds only the drivetrain and control part of a motion (engine velocity, gear id, and engine,
 * clutch, braking and steering positions), with no pose or velocities. It is a separate class, not
 * a BaseMotion subclass. It can be filled from another LockedMotion or from any BaseMotion, then
 * serialized or blended with the same rules the base motion uses for these fields.
 */
using Drasario.Common;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Vehicle
{
    public class LockedMotion
    {
        internal static readonly int BufferSize = 21;

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        internal float EngineVelocity
        {
            get { return _engineVelocity; }
            set { _engineVelocity = value; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        internal GearBoxRatio GearBoxRatioId
        {
            get { return _gearBoxRatioId; }
            set { _gearBoxRatioId = value; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        internal float EnginePosition
        {
            get { return _enginePosition; }
            set { _enginePosition = value; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        internal float ClutchPosition
        {
            get { return _clutchPosition; }
            set { _clutchPosition = value; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        internal float BrakingControlPosition
        {
            get { return _brakingControlPosition; }
            set { _brakingControlPosition = value; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        internal float SteeringControlPosition
        {
            get { return _steeringControlPosition; }
            set { _steeringControlPosition = value; }
        }

        /// <summary>
        /// Copies through Set(LockedMotion); all fields are value types, so the clone shares no
        /// state with the source.
        /// </summary>
        internal LockedMotion Clone()
        {
            LockedMotion motion = new LockedMotion();
            motion.Set(this);

            return motion;
        }

        internal void Set(LockedMotion motion)
        {
            _engineVelocity = motion.EngineVelocity;
            _gearBoxRatioId = motion.GearBoxRatioId;
            _enginePosition = motion.EnginePosition;
            _clutchPosition = motion.ClutchPosition;
            _brakingControlPosition = motion.BrakingControlPosition;
            _steeringControlPosition = motion.SteeringControlPosition;
        }

        /// <summary>
        /// Copies the six matching fields from a full motion and drops its pose and velocities, so
        /// a LockedMotion can be taken from a CarMotion or any other subclass.
        /// </summary>
        internal void Set(BaseMotion motion)
        {
            _engineVelocity = motion.EngineVelocity;
            _gearBoxRatioId = motion.GearBoxRatioId;
            _enginePosition = motion.EnginePosition;
            _clutchPosition = motion.ClutchPosition;
            _brakingControlPosition = motion.BrakingControlPosition;
            _steeringControlPosition = motion.SteeringControlPosition;
        }

        /// <summary>
        /// Uses the base motion's field order without the vector block between the gear id and the
        /// engine position. Because the two layouts differ, a stream written by one class cannot be
        /// read by the other's Deserialize. The gear id again goes out as a single byte.
        /// </summary>
        internal void Serialize(SerializationWriter writer)
        {
            writer.Write(_engineVelocity);
            writer.Write((byte)_gearBoxRatioId);

            writer.Write(_enginePosition);
            writer.Write(_clutchPosition);
            writer.Write(_brakingControlPosition);

            writer.Write(_steeringControlPosition);
        }

        /// <summary>
        /// Reads back in exactly the order Serialize writes.
        /// </summary>
        internal void Deserialize(SerializationReader reader)
        {
            _engineVelocity = reader.ReadSingle();
            _gearBoxRatioId = (GearBoxRatio)reader.ReadByte();

            _enginePosition = reader.ReadSingle();
            _clutchPosition = reader.ReadSingle();
            _brakingControlPosition = reader.ReadSingle();

            _steeringControlPosition = reader.ReadSingle();
        }

        internal void Lerp(
            LockedMotion previousLockedMotion,
            LockedMotion nextLockedMotion,
            float coefficient)
        {
            _engineVelocity = Mathf.Lerp(
                previousLockedMotion.EngineVelocity,
                nextLockedMotion.EngineVelocity,
                coefficient);

            // The gear id changes only at a coefficient of exactly 1, while Mathf.Lerp clamps the
            // float fields. At 0.5 the engine velocity is halfway between the two, but the gear is
            // still the previous one.
            _gearBoxRatioId = (coefficient == 1)
                ? nextLockedMotion.GearBoxRatioId
                : previousLockedMotion.GearBoxRatioId;

            _enginePosition = Mathf.Lerp(
                previousLockedMotion.EnginePosition,
                nextLockedMotion.EnginePosition,
                coefficient);

            _clutchPosition = Mathf.Lerp(
                previousLockedMotion.ClutchPosition,
                nextLockedMotion.ClutchPosition,
                coefficient);

            _brakingControlPosition = Mathf.Lerp(
                previousLockedMotion.BrakingControlPosition,
                nextLockedMotion.BrakingControlPosition,
                coefficient);

            _steeringControlPosition = Mathf.Lerp(
                previousLockedMotion.SteeringControlPosition,
                nextLockedMotion.SteeringControlPosition,
                coefficient);
        }

        private float _engineVelocity;
        private float _enginePosition;
        private float _clutchPosition;
        private float _brakingControlPosition;
        private float _steeringControlPosition;

        /// <summary>
        /// Starts at GearBoxRatio.Count, as in BaseMotion, until Set, Deserialize or Lerp assigns a
        /// gear.
        /// </summary>
        private GearBoxRatio _gearBoxRatioId = GearBoxRatio.Count;
    }
}
