/*
 * Records one sampled motion state: elapsed time, a local-frame acceleration vector, the starting
 * and current longitudinal speed, and the absolute radius of the driven curve. The values can be
 * serialized, read back in the same order, and blended between two measures.
 */
using Drasario.Common;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Vehicle
{
    public class LinearMotionMeasure
    {
        private float _elapsedTime;
        private Vector3 _localAcceleration = Vector3.zero;
        
        private float _initialLongitudinalVelocity;
        private float _longitudinalVelocity;

        /// <summary>
        /// Defaults to float.MaxValue unless a constructor argument replaces it; blending from that
        /// value in Lerp yields huge radii, as traced there.
        /// </summary>
        private float _absCurvatureRadius = float.MaxValue;

        /// <summary>
        /// Starts with zero elapsed time and the float.MaxValue default radius.
        /// </summary>
        public LinearMotionMeasure()
            : this(0)
        {
        }

        public LinearMotionMeasure(float elapsedTime, float absCurvatureRadius = float.MaxValue)
        {
            _elapsedTime = elapsedTime;
            _absCurvatureRadius = absCurvatureRadius;
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float ElapsedTime
        {
            get { return _elapsedTime; }
            set { _elapsedTime = value; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public Vector3 LocalAcceleration
        {
            get { return _localAcceleration; }
            set { _localAcceleration = value; }
        }

        /// <summary>
        /// Lateral is the x component and longitudinal the z component of the local acceleration.
        /// </summary>
        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float LateralAcceleration
        {
            get { return _localAcceleration.x; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float LongitudinalAcceleration
        {
            get { return _localAcceleration.z; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float InitialLongitudinalVelocity
        {
            get { return _initialLongitudinalVelocity; }
            set { _initialLongitudinalVelocity = value; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float LongitudinalVelocity
        {
            get { return _longitudinalVelocity; }
            set { _longitudinalVelocity = value; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float AbsCurvatureRadius
        {
            get { return _absCurvatureRadius; }
            set { _absCurvatureRadius = value; }
        }

        /// <summary>
        /// Writes time, the acceleration vector, initial and current speed, then the radius;
        /// Deserialize reads them in this order, so the two must change together.
        /// </summary>
        public void Serialize(SerializationWriter writer)
        {
            writer.Write(_elapsedTime);
            _localAcceleration.Serialize(writer);
            writer.Write(_initialLongitudinalVelocity);
            writer.Write(_longitudinalVelocity);
            writer.Write(_absCurvatureRadius);
        }

        public void Deserialize(SerializationReader reader)
        {
            _elapsedTime = reader.ReadSingle();
            Vector3Extensions.Deserialize(ref _localAcceleration, reader);
            _initialLongitudinalVelocity = reader.ReadSingle();
            _longitudinalVelocity = reader.ReadSingle();
            _absCurvatureRadius = reader.ReadSingle();
        }

        /// <summary>
        /// Blends each field with Mathf.Lerp or Vector3.Lerp, both of which clamp coefficient to
        /// 0..1. With a float.MaxValue radius on one side the result stays enormous: blending 50
        /// and float.MaxValue at 0.5 gives about 1.7e38.
        /// </summary>
        public void Lerp(LinearMotionMeasure previousMotionMeasure, LinearMotionMeasure nextMotionMeasure, float coefficient)
        {
            _elapsedTime = Mathf.Lerp(previousMotionMeasure._elapsedTime, nextMotionMeasure._elapsedTime, coefficient);
            _localAcceleration = Vector3.Lerp(previousMotionMeasure._localAcceleration, nextMotionMeasure._localAcceleration, coefficient);
            _initialLongitudinalVelocity = Mathf.Lerp(previousMotionMeasure._initialLongitudinalVelocity, nextMotionMeasure._initialLongitudinalVelocity, coefficient);
            _longitudinalVelocity = Mathf.Lerp(previousMotionMeasure._longitudinalVelocity, nextMotionMeasure._longitudinalVelocity, coefficient);
            _absCurvatureRadius = Mathf.Lerp(previousMotionMeasure._absCurvatureRadius, nextMotionMeasure._absCurvatureRadius, coefficient);
        }
    }
}
