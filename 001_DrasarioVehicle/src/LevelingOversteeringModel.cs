/*
 * Specializes the leveling model to seven vehicle setting levels and a single output, exposing
 * that output in both normalized and raw form.
 */
using Drasario.Serialization;
using System;

namespace Drasario.Vehicle
{
    [Serializable]
    public class LevelingOversteeringModel : LevelingModel
    {
        internal static readonly DynamicSettingsLevel[] Levels = new DynamicSettingsLevel[]
        {
            DynamicSettingsLevel.Mass,
            DynamicSettingsLevel.InertiaTensorSize,
            DynamicSettingsLevel.LateralFriction,
            DynamicSettingsLevel.LongitudinalFriction,
            DynamicSettingsLevel.AeroLateralDamping,
            DynamicSettingsLevel.AeroLoad,
            DynamicSettingsLevel.AeroGroundLoad
        };

        /// <summary>
        /// The layer sizes 20, 10 and 1 end in one neuron, so every constructor yields a single
        /// output, read at index 0.
        /// </summary>
        public LevelingOversteeringModel()
            : base(Levels, 20, 10, 1)
        {
        }

        public LevelingOversteeringModel(float[] minOutputDataValue, float[] maxOutputDataValue)
            : base(Levels, minOutputDataValue, maxOutputDataValue, 20, 10, 1)
        {
        }

        public LevelingOversteeringModel(SerializationReader reader)
            : base(Levels, reader, 20, 10, 1)
        {
        }

        /// <summary>
        /// OversteeringLevel lies in 0..1, and Oversteering is the same value mapped into the
        /// output's min/max range.
        /// </summary>
        public float OversteeringLevel
        {
            get { return _normalizedOutputs[0]; }
        }

        public float Oversteering
        {
            get { return _outputs[0]; }
        }
    }
}
