/*
 * Extends the base motion snapshot with ten per-axle scalars: a front and a rear value each for
 * lateral velocity, longitudinal velocity, delta angle, contact normal offset and slip ratio.
 * Every override runs the base version first and then handles these ten fields in the same
 * front-then-rear order, so the serialized layout is the base data followed by the axle data. Set
 * and Lerp cast their arguments to CarMotion, so both sides of a copy or blend must be car
 * motions.
 */
using Drasario.Common;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Vehicle
{
    public class CarMotion : BaseMotion
    {
        internal static readonly int BufferSize = 113;

        [ShowInDebug]
        internal float FrontAxleLateralVelocity
        {
            get { return _frontAxleLateralVelocity; }
            set { _frontAxleLateralVelocity = value; }
        }

        [ShowInDebug]
        internal float RearAxleLateralVelocity
        {
            get { return _rearAxleLateralVelocity; }
            set { _rearAxleLateralVelocity = value; }
        }

        [ShowInDebug]
        internal float FrontAxleLongitudinalVelocity
        {
            get { return _frontAxleLongitudinalVelocity; }
            set { _frontAxleLongitudinalVelocity = value; }
        }

        [ShowInDebug]
        internal float RearAxleLongitudinalVelocity
        {
            get { return _rearAxleLongitudinalVelocity; }
            set { _rearAxleLongitudinalVelocity = value; }
        }
        
        [ShowInDebug]
        internal float FrontAxleDeltaAngle
        {
            get { return _frontAxleDeltaAngle; }
            set { _frontAxleDeltaAngle = value; }
        }

        [ShowInDebug]
        internal float RearAxleDeltaAngle
        {
            get { return _rearAxleDeltaAngle; }
            set { _rearAxleDeltaAngle = value; }
        }

        [ShowInDebug]
        internal float FrontAxleContactNormalOffset
        {
            get { return _frontAxleContactNormalOffset; }
            set { _frontAxleContactNormalOffset = value; }
        }

        [ShowInDebug]
        internal float RearAxleContactNormalOffset
        {
            get { return _rearAxleContactNormalOffset; }
            set { _rearAxleContactNormalOffset = value; }
        }

        [ShowInDebug]
        internal float FrontAxleSlipRatio
        {
            get { return _frontAxleSlipRatio; }
            set { _frontAxleSlipRatio = value; }
        }

        [ShowInDebug]
        internal float RearAxleSlipRatio
        {
            get { return _rearAxleSlipRatio; }
            set { _rearAxleSlipRatio = value; }
        }
        
        /// <summary>
        /// A fresh CarMotion is filled through Set, so the copy also gets its matrix rebuilt from
        /// position and rotation by the base Set.
        /// </summary>
        internal override BaseMotion Clone()
        {
            CarMotion motion = new CarMotion();
            motion.Set(this);
            return motion;
        }

        internal override void Set(BaseMotion motion)
        {
            base.Set(motion);

            // The cast comes after base.Set, so passing a motion of another subclass throws
            // InvalidCastException with the base fields already overwritten and the axle fields
            // left as they were.
            CarMotion carMotion = (CarMotion)motion;
            _frontAxleLateralVelocity = carMotion.FrontAxleLateralVelocity;
            _rearAxleLateralVelocity = carMotion.RearAxleLateralVelocity;

            _frontAxleLongitudinalVelocity = carMotion.FrontAxleLongitudinalVelocity;
            _rearAxleLongitudinalVelocity = carMotion.RearAxleLongitudinalVelocity;

            _frontAxleDeltaAngle = carMotion.FrontAxleDeltaAngle;
            _rearAxleDeltaAngle = carMotion.RearAxleDeltaAngle;

            _frontAxleContactNormalOffset = carMotion.FrontAxleContactNormalOffset;
            _rearAxleContactNormalOffset = carMotion.RearAxleContactNormalOffset;

            _frontAxleSlipRatio = carMotion.FrontAxleSlipRatio;
            _rearAxleSlipRatio = carMotion.RearAxleSlipRatio;
        }

        internal override void Serialize(SerializationWriter writer)
        {
            // Base fields are written first and the axle fields after them. Deserialize below
            // reads in exactly this order, so any field added here must be added at the same
            // position there.
            base.Serialize(writer);

            writer.Write(_frontAxleLateralVelocity);
            writer.Write(_rearAxleLateralVelocity);

            writer.Write(_frontAxleLongitudinalVelocity);
            writer.Write(_rearAxleLongitudinalVelocity);

            writer.Write(_frontAxleDeltaAngle);
            writer.Write(_rearAxleDeltaAngle);

            writer.Write(_frontAxleContactNormalOffset);
            writer.Write(_rearAxleContactNormalOffset);
            
            writer.Write(_frontAxleSlipRatio);
            writer.Write(_rearAxleSlipRatio);
        }

        internal override void Deserialize(SerializationReader reader)
        {
            // The base block is read first so that its bytes are consumed before the ten axle
            // floats.
            base.Deserialize(reader);

            _frontAxleLateralVelocity = reader.ReadSingle();
            _rearAxleLateralVelocity = reader.ReadSingle();

            _frontAxleLongitudinalVelocity = reader.ReadSingle();
            _rearAxleLongitudinalVelocity = reader.ReadSingle();

            _frontAxleDeltaAngle = reader.ReadSingle();
            _rearAxleDeltaAngle = reader.ReadSingle();

            _frontAxleContactNormalOffset = reader.ReadSingle();
            _rearAxleContactNormalOffset = reader.ReadSingle();
            
            _frontAxleSlipRatio = reader.ReadSingle();
            _rearAxleSlipRatio = reader.ReadSingle();
        }

        internal override void Lerp(
            BaseMotion previousMotion,
            BaseMotion nextMotion,
            float coefficient)
        {
            // Base fields are blended first, including the gear rule that switches only at a
            // coefficient of exactly 1.
            base.Lerp(previousMotion, nextMotion, coefficient);

            // As in Set, a non-car argument throws here after the base fields have already been
            // blended.
            CarMotion previousCarMotion = (CarMotion)previousMotion;
            CarMotion nextCarMotion = (CarMotion)nextMotion;

            // Every axle value is blended linearly with Mathf.Lerp, which clamps the coefficient
            // to 0..1. Example: a front slip ratio of 0.2 then 0.6 at coefficient 0.25 gives 0.2 +
            // 0.25 × 0.4 = 0.3.
            _frontAxleLateralVelocity = Mathf.Lerp(
                previousCarMotion.FrontAxleLateralVelocity,
                nextCarMotion.FrontAxleLateralVelocity,
                coefficient);

            _rearAxleLateralVelocity = Mathf.Lerp(
                previousCarMotion.RearAxleLateralVelocity,
                nextCarMotion.RearAxleLateralVelocity,
                coefficient);

            _frontAxleLongitudinalVelocity = Mathf.Lerp(
                previousCarMotion.FrontAxleLongitudinalVelocity,
                nextCarMotion.FrontAxleLongitudinalVelocity,
                coefficient);

            _rearAxleLongitudinalVelocity = Mathf.Lerp(
                previousCarMotion.RearAxleLongitudinalVelocity,
                nextCarMotion.RearAxleLongitudinalVelocity,
                coefficient);

            _frontAxleDeltaAngle = Mathf.Lerp(
                previousCarMotion.FrontAxleDeltaAngle,
                nextCarMotion.FrontAxleDeltaAngle,
                coefficient);

            _rearAxleDeltaAngle = Mathf.Lerp(
                previousCarMotion.RearAxleDeltaAngle,
                nextCarMotion.RearAxleDeltaAngle,
                coefficient);

            _frontAxleContactNormalOffset = Mathf.Lerp(
                previousCarMotion.FrontAxleContactNormalOffset,
                nextCarMotion.FrontAxleContactNormalOffset,
                coefficient);

            _rearAxleContactNormalOffset = Mathf.Lerp(
                previousCarMotion.RearAxleContactNormalOffset,
                nextCarMotion.RearAxleContactNormalOffset,
                coefficient);

            _frontAxleSlipRatio = Mathf.Lerp(
                previousCarMotion.FrontAxleSlipRatio,
                nextCarMotion.FrontAxleSlipRatio,
                coefficient);

            _rearAxleSlipRatio = Mathf.Lerp(
                previousCarMotion.RearAxleSlipRatio,
                nextCarMotion.RearAxleSlipRatio,
                coefficient);
        }

        /// <summary>
        /// Backing fields for the properties above; all start at zero and are carried by Set,
        /// Serialize, Deserialize and Lerp.
        /// </summary>
        private float _frontAxleLateralVelocity;
        private float _rearAxleLateralVelocity;

        private float _frontAxleLongitudinalVelocity;
        private float _rearAxleLongitudinalVelocity;

        private float _frontAxleDeltaAngle;
        private float _rearAxleDeltaAngle;

        private float _frontAxleContactNormalOffset;
        private float _rearAxleContactNormalOffset;

        private float _frontAxleSlipRatio;
        private float _rearAxleSlipRatio;
    }
}
