/*
 * Holds the results of a motion test at one speed: loaded-engine and maximum-braking measures,
 * unloaded-engine deceleration, a steering control position and a maximum lateral acceleration. It
 * only stores, serializes and deserializes these values, without blending or teardown.
 */
using Drasario.Serialization;

namespace Drasario.Vehicle
{
    public class MotionData
    {
        private float _longitudinalVelocity;

        private MotionMeasure _loadedEngineMeasure;
        private MotionMeasure _maxBrakingMeasure;

        private float _unloadedEngineDeceleration;

        private float _steeringControlPositionAtMaxLateralAcceleration;
        private float _maxLateralAcceleration;

        /// <summary>
        /// Creates empty measures so that Deserialize has objects to read into; the scalar fields
        /// start at 0.
        /// </summary>
        public MotionData()
        {
            _loadedEngineMeasure = new MotionMeasure();
            _maxBrakingMeasure = new MotionMeasure();
        }

        /// <summary>
        /// The speed is taken from the loaded-engine measure, and both measures are kept by
        /// reference rather than copied.
        /// </summary>
        public MotionData(MotionMeasure loadedEngineMeasure, MotionMeasure maxBrakingMeasure, float unloadedEngineDeceleration, float steeringControlPositionAtMaxLateralAcceleration, float maxLateralAcceleration)
        {
            _longitudinalVelocity = loadedEngineMeasure.LongitudinalVelocity;
            _loadedEngineMeasure = loadedEngineMeasure;
            _maxBrakingMeasure = maxBrakingMeasure;
            _unloadedEngineDeceleration = unloadedEngineDeceleration;
            _steeringControlPositionAtMaxLateralAcceleration = steeringControlPositionAtMaxLateralAcceleration;
            _maxLateralAcceleration = maxLateralAcceleration;
        }

        public float LongitudinalVelocity
        {
            get { return _longitudinalVelocity; }
        }

        public MotionMeasure LoadedEngineMeasure
        {
            get { return _loadedEngineMeasure; }
        }

        public MotionMeasure MaxBrakingMeasure
        {
            get { return _maxBrakingMeasure; }
        }

        public float UnloadedEngineDeceleration
        {
            get { return _unloadedEngineDeceleration; }
        }

        public float SteeringControlPositionAtMaxLateralAcceleration
        {
            get { return _steeringControlPositionAtMaxLateralAcceleration; }
        }

        public float MaxLateralAcceleration
        {
            get { return _maxLateralAcceleration; }
        }

        /// <summary>
        /// Order: speed, loaded-engine measure, braking measure, unloaded deceleration, steering
        /// position, maximum lateral acceleration. Deserialize must read the same sequence, and
        /// each measure writes its own fields in between.
        /// </summary>
        public void Serialize(SerializationWriter writer)
        {
            writer.Write(_longitudinalVelocity);

            _loadedEngineMeasure.Serialize(writer);
            _maxBrakingMeasure.Serialize(writer);

            writer.Write(_unloadedEngineDeceleration);

            writer.Write(_steeringControlPositionAtMaxLateralAcceleration);
            writer.Write(_maxLateralAcceleration);
        }

        /// <summary>
        /// Reads into the measure objects already held instead of creating new ones.
        /// </summary>
        public void Deserialize(SerializationReader reader)
        {
            _longitudinalVelocity = reader.ReadSingle();

            _loadedEngineMeasure.Deserialize(reader);
            _maxBrakingMeasure.Deserialize(reader);

            _unloadedEngineDeceleration = reader.ReadSingle();

            _steeringControlPositionAtMaxLateralAcceleration = reader.ReadSingle();
            _maxLateralAcceleration = reader.ReadSingle();
        }
    }
}
