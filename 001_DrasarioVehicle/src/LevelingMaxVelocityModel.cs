/*
 * Sets up a leveling model for top speed: the three constructors each pass a fixed list of seven
 * dynamic settings and the array {20, 10, 1} to LevelingModel, and the first output slot is
 * exposed as max velocity, both raw and normalized.
 */
using System;
using Drasario.Serialization;

namespace Drasario.Vehicle
{
	[Serializable]
	public class LevelingMaxVelocityModel: LevelingModel
	{
		/// <summary>
		/// Shared by all three constructors, so every instance uses the same seven settings in the
		/// same order.
		/// </summary>
		internal static readonly DynamicSettingsLevel[] Levels = new DynamicSettingsLevel[]
		{
			DynamicSettingsLevel.EngineRpm,
			DynamicSettingsLevel.EngineLowRpmTorqueCurve,
			DynamicSettingsLevel.EngineHighRpmTorqueCurve,
			DynamicSettingsLevel.GearBoxEfficiency,
			DynamicSettingsLevel.LongitudinalFriction,
			DynamicSettingsLevel.AeroDamping,
			DynamicSettingsLevel.AeroLoad
		};

		public LevelingMaxVelocityModel(): base(Levels, new int[] {20, 10, 1})
		{
		}

		public LevelingMaxVelocityModel(
			float[] minOutputDataValue, 
			float[] maxOutputDataValue): base(Levels, minOutputDataValue, maxOutputDataValue, new int[] {20, 10, 1})
		{
		}

		public LevelingMaxVelocityModel(SerializationReader reader): base(Levels, reader, new int[] {20, 10, 1})
		{
		}

		/// <summary>
		/// Both velocity properties read slot 0 of arrays filled by the base class.
		/// </summary>
		public float MaxVelocityInKmphLevel
		{
			get{return _normalizedOutputs[0];}
		}

		public float MaxVelocityInKmph
		{
			get{return _outputs[0];}
		}
	}
}
