/*
 * Bundles the results of a straight-line motion test at one speed: a measure taken with the engine
 * loaded, one under maximum braking, and the deceleration with the engine unloaded. An instance
 * can be written to and read from a serialization stream and blended between two others.
 * Deserialize and Lerp both write into the measure objects the instance already holds rather than
 * creating new ones.
 */
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Vehicle
{
    public class LinearMotionData
    {
        private float _longitudinalVelocity;

        private LinearMotionMeasure _loadedEngineMeasure;
        private LinearMotionMeasure _maxBrakingMeasure;

        private float _unloadedEngineDeceleration;

        /// <summary>
        /// Creates empty measures so that Deserialize and Lerp have objects to fill; the speed and
        /// deceleration start at 0.
        /// </summary>
        public LinearMotionData()
        {
            _loadedEngineMeasure = new LinearMotionMeasure();
            _maxBrakingMeasure = new LinearMotionMeasure();
        }

        /// <summary>
        /// Takes the speed from the loaded-engine measure and keeps both passed measures by
        /// reference, so a later Lerp or Deserialize on this object changes those same instances.
        /// </summary>
        public LinearMotionData(LinearMotionMeasure loadedEngineMeasure, LinearMotionMeasure maxBrakingMeasure, float unloadedEngineDeceleration)
        {
            _longitudinalVelocity = loadedEngineMeasure.LongitudinalVelocity;
            _loadedEngineMeasure = loadedEngineMeasure;
            _maxBrakingMeasure = maxBrakingMeasure;
            _unloadedEngineDeceleration = unloadedEngineDeceleration;
        }

        public float LongitudinalVelocity
        {
            get { return _longitudinalVelocity; }
        }

        public LinearMotionMeasure LoadedEngineMeasure
        {
            get { return _loadedEngineMeasure; }
        }

        public LinearMotionMeasure MaxBrakingMeasure
        {
            get { return _maxBrakingMeasure; }
        }

        public float UnloadedEngineDeceleration
        {
            get { return _unloadedEngineDeceleration; }
        }

        /// <summary>
        /// Field order must match Deserialize: speed, loaded-engine measure, braking measure,
        /// unloaded deceleration.
        /// </summary>
        public void Serialize(SerializationWriter writer)
        {
            writer.Write(_longitudinalVelocity);

            _loadedEngineMeasure.Serialize(writer);
            _maxBrakingMeasure.Serialize(writer);

            writer.Write(_unloadedEngineDeceleration);
        }

        public void Deserialize(SerializationReader reader)
        {
            _longitudinalVelocity = reader.ReadSingle();

            _loadedEngineMeasure.Deserialize(reader);
            _maxBrakingMeasure.Deserialize(reader);

            _unloadedEngineDeceleration = reader.ReadSingle();
        }

        public void Destroy()
        {
            _loadedEngineMeasure = null;
            _maxBrakingMeasure = null;
        }

        /// <summary>
        /// Blends every value with Mathf.Lerp, which clamps coefficient to 0..1; a coefficient of
        /// 0.25 between speeds 20 and 40 gives 25. It dereferences the measures, so it fails after
        /// Destroy has nulled them.
        /// </summary>
        public void Lerp(LinearMotionData previousMotionData, LinearMotionData nextMotionData, float coefficient)
        {
            _longitudinalVelocity = Mathf.Lerp(previousMotionData._longitudinalVelocity, nextMotionData._longitudinalVelocity, coefficient);

            _loadedEngineMeasure.Lerp(previousMotionData._loadedEngineMeasure, nextMotionData._loadedEngineMeasure, coefficient);
            _maxBrakingMeasure.Lerp(previousMotionData._maxBrakingMeasure, nextMotionData._maxBrakingMeasure, coefficient);

            _unloadedEngineDeceleration = Mathf.Lerp(previousMotionData._unloadedEngineDeceleration, nextMotionData._unloadedEngineDeceleration, coefficient);
        }
    }
}
