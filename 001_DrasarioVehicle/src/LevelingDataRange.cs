/*
 * Holds a set of vehicle tuning values, mostly as start/end pairs covering mass, inertia tensor
 * size, engine rpm and extra torque, gearbox, axle friction, braking slip and aero, and moves them
 * to and from a binary stream. Unity serializes the private fields but hides them from the default
 * inspector, and other code reaches them through plain get/set properties. Serialize writes every
 * field in one fixed order, and Deserialize reads them back in that same order, so adding,
 * removing or reordering a field means changing all the readers and the writer together.
 * TryDeserialize wraps the read: on any exception it rewinds the stream and tries
 * DeserializeOutdated, reporting the outcome through its return value and an out flag.
 */
using System;
using UnityEngine;
using Drasario.Serialization;

namespace Drasario.Vehicle
{
	/// <summary>
	/// Marked [Serializable] so Unity can store an instance as nested data inside a serialized
	/// object; the binary Serialize and Deserialize methods below are a separate path that does not
	/// rely on this attribute.
	/// </summary>
	[Serializable]
	public class LevelingDataRange
	{
		/// <summary>
		/// Each setting is a private field with [SerializeField], so Unity still saves it, and
		/// [HideInInspector], so it does not show in the default inspector; values change only
		/// through the properties or the binary readers. Most settings come in start/end pairs
		/// named for the two ends of a range.
		/// </summary>
		[SerializeField, HideInInspector]
		private float _startMass;
		[SerializeField, HideInInspector]
		private float _endMass;
		/// <summary>
		/// The inertia tensor sizes default to Vector3.zero and the float fields to 0 because they
		/// have no initializer, so a freshly constructed range is all zeros until something sets
		/// it.
		/// </summary>
		[SerializeField, HideInInspector]
		private Vector3 _startInertiaTensorSize = Vector3.zero;
		[SerializeField, HideInInspector]
		private Vector3 _endInertiaTensorSize = Vector3.zero;
		[SerializeField, HideInInspector]
		private float _startEngineMaxRpm;
		[SerializeField, HideInInspector]
		private float _endEngineMaxRpm;
		/// <summary>
		/// Three torque values have no start/end pair: this one and the two unprefixed
		/// additional-torque fields below, each of which sits just before its own start/end pair.
		/// </summary>
		[SerializeField, HideInInspector]
		private float _engineMaxTorque;
		[SerializeField, HideInInspector]
		private float _engineLowRpmMaxAdditionalTorque;
		[SerializeField, HideInInspector]
		private float _startEngineLowRpmMaxAdditionalTorque;
		[SerializeField, HideInInspector]
		private float _endEngineLowRpmMaxAdditionalTorque;
		[SerializeField, HideInInspector]
		private float _engineHighRpmMaxAdditionalTorque;
		[SerializeField, HideInInspector]
		private float _startEngineHighRpmMaxAdditionalTorque;
		[SerializeField, HideInInspector]
		private float _endEngineHighRpmMaxAdditionalTorque;
		[SerializeField, HideInInspector]
		private float _startGearBoxEfficiency;
		[SerializeField, HideInInspector]
		private float _endGearBoxEfficiency;
		[SerializeField, HideInInspector]
		private float _startGearBoxShifting;
		[SerializeField, HideInInspector]
		private float _endGearBoxShifting;
		[SerializeField, HideInInspector]
		private float _startFrontAxleMaxLateralFriction;
		[SerializeField, HideInInspector]
		private float _endFrontAxleMaxLateralFriction;
		[SerializeField, HideInInspector]
		private float _startFrontAxleMaxLongitudinalFriction;
		[SerializeField, HideInInspector]
		private float _endFrontAxleMaxLongitudinalFriction;
		[SerializeField, HideInInspector]
		private float _startRearAxleMaxLateralFriction;
		[SerializeField, HideInInspector]
		private float _endRearAxleMaxLateralFriction;
		[SerializeField, HideInInspector]
		private float _startRearAxleMaxLongitudinalFriction;
		[SerializeField, HideInInspector]
		private float _endRearAxleMaxLongitudinalFriction;
		[SerializeField, HideInInspector]
		private float _startFrontAxleBrakingSlipRatioAt100Kmph;
		[SerializeField, HideInInspector]
		private float _endFrontAxleBrakingSlipRatioAt100Kmph;
		[SerializeField, HideInInspector]
		private float _startRearAxleBrakingSlipRatioAt100Kmph;
		[SerializeField, HideInInspector]
		private float _endRearAxleBrakingSlipRatioAt100Kmph;
		[SerializeField, HideInInspector]
		private float _startAeroDampingInKgAt100Kmph;
		[SerializeField, HideInInspector]
		private float _endAeroDampingInKgAt100Kmph;
		[SerializeField, HideInInspector]
		private float _startAeroLateralDampingInKgAt100Kmph;
		[SerializeField, HideInInspector]
		private float _endAeroLateralDampingInKgAt100Kmph;
		[SerializeField, HideInInspector]
		private float _startAeroLoadInKgAt100Kmph;
		[SerializeField, HideInInspector]
		private float _endAeroLoadInKgAt100Kmph;
		[SerializeField, HideInInspector]
		private float _startAeroGroundLoadInKgAt100Kmph;
		[SerializeField, HideInInspector]
		private float _endAeroGroundLoadInKgAt100Kmph;

		/// <summary>
		/// Gives a range whose settings are all zero until the properties set them.
		/// </summary>
		public LevelingDataRange()
		{
		}

		/// <summary>
		/// Builds a range straight from a stream. TryDeserialize catches every exception from
		/// reading, so bad data does not make this constructor throw; settings not reached before a
		/// failure keep their defaults or whatever a partial read assigned.
		/// </summary>
		public LevelingDataRange(SerializationReader reader)
		{
			// Neither the outdated flag nor the bool result leaves this constructor; to see either
			// one, use the parameterless constructor and then call TryDeserialize directly.
			bool isContentOutdated;
			TryDeserialize(reader, out isContentOutdated);
		}

		/// <summary>
		/// All properties are plain pass-throughs with no clamping or validation, so any float,
		/// including a negative or NaN value, is stored and later written as it is.
		/// </summary>
		public float StartMass
		{
			get{return _startMass;}
			set{_startMass = value;}
		}

		public float EndMass
		{
			get{return _endMass;}
			set{_endMass = value;}
		}

		public Vector3 StartInertiaTensorSize
		{
			get{return _startInertiaTensorSize;}
			set{_startInertiaTensorSize = value;}
		}

		public Vector3 EndInertiaTensorSize
		{
			get{return _endInertiaTensorSize;}
			set{_endInertiaTensorSize = value;}
		}

		public float StartEngineMaxRpm
		{
			get{return _startEngineMaxRpm;}
			set{_startEngineMaxRpm = value;}
		}

		public float EndEngineMaxRpm
		{
			get{return _endEngineMaxRpm;}
			set{_endEngineMaxRpm = value;}
		}

		public float EngineMaxTorque
		{
			get{return _engineMaxTorque;}
			set{_engineMaxTorque = value;}
		}

		public float EngineLowRpmMaxAdditionalTorque
		{
			get{return _engineLowRpmMaxAdditionalTorque;}
			set{_engineLowRpmMaxAdditionalTorque = value;}
		}

		public float StartEngineLowRpmMaxAdditionalTorque
		{
			get{return _startEngineLowRpmMaxAdditionalTorque;}
			set{_startEngineLowRpmMaxAdditionalTorque = value;}
		}

		public float EndEngineLowRpmMaxAdditionalTorque
		{
			get{return _endEngineLowRpmMaxAdditionalTorque;}
			set{_endEngineLowRpmMaxAdditionalTorque = value;}
		}

		public float EngineHighRpmMaxAdditionalTorque
		{
			get{return _engineHighRpmMaxAdditionalTorque;}
			set{_engineHighRpmMaxAdditionalTorque = value;}
		}

		public float StartEngineHighRpmMaxAdditionalTorque
		{
			get{return _startEngineHighRpmMaxAdditionalTorque;}
			set{_startEngineHighRpmMaxAdditionalTorque = value;}
		}

		public float EndEngineHighRpmMaxAdditionalTorque
		{
			get{return _endEngineHighRpmMaxAdditionalTorque;}
			set{_endEngineHighRpmMaxAdditionalTorque = value;}
		}

		public float StartGearBoxEfficiency
		{
			get{return _startGearBoxEfficiency;}
			set{_startGearBoxEfficiency = value;}
		}

		public float EndGearBoxEfficiency
		{
			get{return _endGearBoxEfficiency;}
			set{_endGearBoxEfficiency = value;}
		}

		public float StartGearBoxShifting
		{
			get{return _startGearBoxShifting;}
			set{_startGearBoxShifting = value;}
		}

		public float EndGearBoxShifting
		{
			get{return _endGearBoxShifting;}
			set{_endGearBoxShifting = value;}
		}

		public float StartFrontAxleMaxLateralFriction
		{
			get{return _startFrontAxleMaxLateralFriction;}
			set{_startFrontAxleMaxLateralFriction = value;}
		}

		public float EndFrontAxleMaxLateralFriction
		{
			get{return _endFrontAxleMaxLateralFriction;}
			set{_endFrontAxleMaxLateralFriction = value;}
		}

		public float StartFrontAxleMaxLongitudinalFriction
		{
			get{return _startFrontAxleMaxLongitudinalFriction;}
			set{_startFrontAxleMaxLongitudinalFriction = value;}
		}

		public float EndFrontAxleMaxLongitudinalFriction
		{
			get{return _endFrontAxleMaxLongitudinalFriction;}
			set{_endFrontAxleMaxLongitudinalFriction = value;}
		}

		public float StartRearAxleMaxLateralFriction
		{
			get{return _startRearAxleMaxLateralFriction;}
			set{_startRearAxleMaxLateralFriction = value;}
		}

		public float EndRearAxleMaxLateralFriction
		{
			get{return _endRearAxleMaxLateralFriction;}
			set{_endRearAxleMaxLateralFriction = value;}
		}

		public float StartRearAxleMaxLongitudinalFriction
		{
			get{return _startRearAxleMaxLongitudinalFriction;}
			set{_startRearAxleMaxLongitudinalFriction = value;}
		}

		public float EndRearAxleMaxLongitudinalFriction
		{
			get{return _endRearAxleMaxLongitudinalFriction;}
			set{_endRearAxleMaxLongitudinalFriction = value;}
		}

		public float StartFrontAxleBrakingSlipRatioAt100Kmph
		{
			get{return _startFrontAxleBrakingSlipRatioAt100Kmph;}
			set{_startFrontAxleBrakingSlipRatioAt100Kmph = value;}
		}

		public float EndFrontAxleBrakingSlipRatioAt100Kmph
		{
			get{return _endFrontAxleBrakingSlipRatioAt100Kmph;}
			set{_endFrontAxleBrakingSlipRatioAt100Kmph = value;}
		}

		public float StartRearAxleBrakingSlipRatioAt100Kmph
		{
			get{return _startRearAxleBrakingSlipRatioAt100Kmph;}
			set{_startRearAxleBrakingSlipRatioAt100Kmph = value;}
		}

		public float EndRearAxleBrakingSlipRatioAt100Kmph
		{
			get{return _endRearAxleBrakingSlipRatioAt100Kmph;}
			set{_endRearAxleBrakingSlipRatioAt100Kmph = value;}
		}

		public float StartAeroDampingInKgAt100Kmph
		{
			get{return _startAeroDampingInKgAt100Kmph;}
			set{_startAeroDampingInKgAt100Kmph = value;}
		}

		public float EndAeroDampingInKgAt100Kmph
		{
			get{return _endAeroDampingInKgAt100Kmph;}
			set{_endAeroDampingInKgAt100Kmph = value;}
		}

		public float StartAeroLateralDampingInKgAt100Kmph
		{
			get{return _startAeroLateralDampingInKgAt100Kmph;}
			set{_startAeroLateralDampingInKgAt100Kmph = value;}
		}

		public float EndAeroLateralDampingInKgAt100Kmph
		{
			get{return _endAeroLateralDampingInKgAt100Kmph;}
			set{_endAeroLateralDampingInKgAt100Kmph = value;}
		}

		public float StartAeroLoadInKgAt100Kmph
		{
			get{return _startAeroLoadInKgAt100Kmph;}
			set{_startAeroLoadInKgAt100Kmph = value;}
		}

		public float EndAeroLoadInKgAt100Kmph
		{
			get{return _endAeroLoadInKgAt100Kmph;}
			set{_endAeroLoadInKgAt100Kmph = value;}
		}

		public float StartAeroGroundLoadInKgAt100Kmph
		{
			get{return _startAeroGroundLoadInKgAt100Kmph;}
			set{_startAeroGroundLoadInKgAt100Kmph = value;}
		}

		public float EndAeroGroundLoadInKgAt100Kmph
		{
			get{return _endAeroGroundLoadInKgAt100Kmph;}
			set{_endAeroGroundLoadInKgAt100Kmph = value;}
		}

		/// <summary>
		/// Writes all thirty-seven settings in a fixed order, and the readers take them back
		/// position by position, so the write order itself is the format; inserting a field here
		/// without the same change in both readers shifts every later value.
		/// </summary>
		public void Serialize(SerializationWriter writer)
		{
			writer.Write(_startMass);
			writer.Write(_endMass);
			// The two Vector3 values go through WriteObject rather than Write, which is why the
			// readers take them back with ReadObject and a cast instead of ReadSingle.
			writer.WriteObject(_startInertiaTensorSize);
			writer.WriteObject(_endInertiaTensorSize);
			writer.Write(_startEngineMaxRpm);
			writer.Write(_endEngineMaxRpm);
			writer.Write(_engineMaxTorque);
			writer.Write(_engineLowRpmMaxAdditionalTorque);
			writer.Write(_startEngineLowRpmMaxAdditionalTorque);
			writer.Write(_endEngineLowRpmMaxAdditionalTorque);
			writer.Write(_engineHighRpmMaxAdditionalTorque);
			writer.Write(_startEngineHighRpmMaxAdditionalTorque);
			writer.Write(_endEngineHighRpmMaxAdditionalTorque);
			writer.Write(_startGearBoxEfficiency);
			writer.Write(_endGearBoxEfficiency);
			writer.Write(_startGearBoxShifting);
			writer.Write(_endGearBoxShifting);
			writer.Write(_startFrontAxleMaxLateralFriction);
			writer.Write(_endFrontAxleMaxLateralFriction);
			writer.Write(_startFrontAxleMaxLongitudinalFriction);
			writer.Write(_endFrontAxleMaxLongitudinalFriction);
			writer.Write(_startRearAxleMaxLateralFriction);
			writer.Write(_endRearAxleMaxLateralFriction);
			writer.Write(_startRearAxleMaxLongitudinalFriction);
			writer.Write(_endRearAxleMaxLongitudinalFriction);
			writer.Write(_startFrontAxleBrakingSlipRatioAt100Kmph);
			writer.Write(_endFrontAxleBrakingSlipRatioAt100Kmph);
			writer.Write(_startRearAxleBrakingSlipRatioAt100Kmph);
			writer.Write(_endRearAxleBrakingSlipRatioAt100Kmph);
			writer.Write(_startAeroDampingInKgAt100Kmph);
			writer.Write(_endAeroDampingInKgAt100Kmph);
			writer.Write(_startAeroLateralDampingInKgAt100Kmph);
			writer.Write(_endAeroLateralDampingInKgAt100Kmph);
			writer.Write(_startAeroLoadInKgAt100Kmph);
			writer.Write(_endAeroLoadInKgAt100Kmph);
			writer.Write(_startAeroGroundLoadInKgAt100Kmph);
			writer.Write(_endAeroGroundLoadInKgAt100Kmph);
		}

		/// <summary>
		/// Returns true when either reader finishes and false only when both throw.
		/// isContentOutdated is false after a clean primary read and true whenever the fallback was
		/// needed, even if the fallback also failed.
		/// </summary>
		public bool TryDeserialize(SerializationReader reader, out bool isContentOutdated)
		{
			// Remembers where this record starts so a failed read can be retried from the same
			// bytes; without it the fallback would begin wherever the first attempt stopped. For
			// example, if the record starts at position 120 and the primary read throws with the
			// stream at 160, the stream is moved back to 120. Setting Position needs a seekable
			// stream; on one that cannot seek, that assignment throws inside the inner try and the
			// method returns false.
			long position = reader.BaseStream.Position;
			try 
			{
				// Any exception, from a stream that ends early to a failed Vector3 cast, lands in
				// the catch below; fields assigned before the throw keep those values until the
				// fallback overwrites them.
				Deserialize(reader);

				isContentOutdated = false;
			}
			catch (Exception ex)
			{
				// The whole exception, including its stack trace, goes to the Unity console as a
				// warning, and execution continues to the fallback.
				Debug.LogWarning(string.Format("TryDeserialize exception: {0}", ex));

				// Set before the fallback runs, so the flag is already true if the fallback also
				// throws and the method returns false.
				isContentOutdated = true;

				try
				{
					// The fallback reads from where the first attempt started. Fields it already
					// set keep those values if it throws partway through.
					reader.BaseStream.Position = position;
					DeserializeOutdated(reader);
				}
				catch
				{
					// Both readers failed; the fallback's exception is dropped without being
					// logged.
					return false;
				}
			}

			// Reached after either the primary read or the fallback completes.
			return true;
		}

		/// <summary>
		/// Reads every setting in exactly the order Serialize writes them; if the order or a type
		/// differs, each later value comes from the wrong bytes, or a read throws partway through.
		/// </summary>
		private void Deserialize(SerializationReader reader)
		{
			_startMass = reader.ReadSingle();
			_endMass = reader.ReadSingle();
			// ReadObject returns an object that is unboxed to Vector3; a null or non-Vector3
			// result throws here, which sends TryDeserialize to its fallback.
			_startInertiaTensorSize = (Vector3)reader.ReadObject();
			_endInertiaTensorSize = (Vector3)reader.ReadObject();
			_startEngineMaxRpm = reader.ReadSingle();
			_endEngineMaxRpm = reader.ReadSingle();
			_engineMaxTorque = reader.ReadSingle();
			_engineLowRpmMaxAdditionalTorque = reader.ReadSingle();
			_startEngineLowRpmMaxAdditionalTorque = reader.ReadSingle();
			_endEngineLowRpmMaxAdditionalTorque = reader.ReadSingle();
			_engineHighRpmMaxAdditionalTorque = reader.ReadSingle();
			_startEngineHighRpmMaxAdditionalTorque = reader.ReadSingle();
			_endEngineHighRpmMaxAdditionalTorque = reader.ReadSingle();
			_startGearBoxEfficiency = reader.ReadSingle();
			_endGearBoxEfficiency = reader.ReadSingle();
			_startGearBoxShifting = reader.ReadSingle();
			_endGearBoxShifting = reader.ReadSingle();
			_startFrontAxleMaxLateralFriction = reader.ReadSingle();
			_endFrontAxleMaxLateralFriction = reader.ReadSingle();
			_startFrontAxleMaxLongitudinalFriction = reader.ReadSingle();
			_endFrontAxleMaxLongitudinalFriction = reader.ReadSingle();
			_startRearAxleMaxLateralFriction = reader.ReadSingle();
			_endRearAxleMaxLateralFriction = reader.ReadSingle();
			_startRearAxleMaxLongitudinalFriction = reader.ReadSingle();
			_endRearAxleMaxLongitudinalFriction = reader.ReadSingle();
			_startFrontAxleBrakingSlipRatioAt100Kmph = reader.ReadSingle();
			_endFrontAxleBrakingSlipRatioAt100Kmph = reader.ReadSingle();
			_startRearAxleBrakingSlipRatioAt100Kmph = reader.ReadSingle();
			_endRearAxleBrakingSlipRatioAt100Kmph = reader.ReadSingle();
			_startAeroDampingInKgAt100Kmph = reader.ReadSingle();
			_endAeroDampingInKgAt100Kmph = reader.ReadSingle();
			_startAeroLateralDampingInKgAt100Kmph = reader.ReadSingle();
			_endAeroLateralDampingInKgAt100Kmph = reader.ReadSingle();
			_startAeroLoadInKgAt100Kmph = reader.ReadSingle();
			_endAeroLoadInKgAt100Kmph = reader.ReadSingle();
			_startAeroGroundLoadInKgAt100Kmph = reader.ReadSingle();
			_endAeroGroundLoadInKgAt100Kmph = reader.ReadSingle();
		}

		/// <summary>
		/// The fallback reader that TryDeserialize calls after rewinding the stream; it assigns the
		/// fields in the order listed here, and any exception it throws makes TryDeserialize return
		/// false.
		/// </summary>
		private void DeserializeOutdated(SerializationReader reader)
		{
			_startMass = reader.ReadSingle();
			_endMass = reader.ReadSingle();
			_startInertiaTensorSize = (Vector3)reader.ReadObject();
			_endInertiaTensorSize = (Vector3)reader.ReadObject();
			_startEngineMaxRpm = reader.ReadSingle();
			_endEngineMaxRpm = reader.ReadSingle();
			_engineMaxTorque = reader.ReadSingle();
			_engineLowRpmMaxAdditionalTorque = reader.ReadSingle();
			_startEngineLowRpmMaxAdditionalTorque = reader.ReadSingle();
			_endEngineLowRpmMaxAdditionalTorque = reader.ReadSingle();
			_engineHighRpmMaxAdditionalTorque = reader.ReadSingle();
			_startEngineHighRpmMaxAdditionalTorque = reader.ReadSingle();
			_endEngineHighRpmMaxAdditionalTorque = reader.ReadSingle();
			_startGearBoxEfficiency = reader.ReadSingle();
			_endGearBoxEfficiency = reader.ReadSingle();
			_startGearBoxShifting = reader.ReadSingle();
			_endGearBoxShifting = reader.ReadSingle();
			_startFrontAxleMaxLateralFriction = reader.ReadSingle();
			_endFrontAxleMaxLateralFriction = reader.ReadSingle();
			_startFrontAxleMaxLongitudinalFriction = reader.ReadSingle();
			_endFrontAxleMaxLongitudinalFriction = reader.ReadSingle();
			_startRearAxleMaxLateralFriction = reader.ReadSingle();
			_endRearAxleMaxLateralFriction = reader.ReadSingle();
			_startRearAxleMaxLongitudinalFriction = reader.ReadSingle();
			_endRearAxleMaxLongitudinalFriction = reader.ReadSingle();
			_startFrontAxleBrakingSlipRatioAt100Kmph = reader.ReadSingle();
			_endFrontAxleBrakingSlipRatioAt100Kmph = reader.ReadSingle();
			_startRearAxleBrakingSlipRatioAt100Kmph = reader.ReadSingle();
			_endRearAxleBrakingSlipRatioAt100Kmph = reader.ReadSingle();
			_startAeroDampingInKgAt100Kmph = reader.ReadSingle();
			_endAeroDampingInKgAt100Kmph = reader.ReadSingle();
			_startAeroLateralDampingInKgAt100Kmph = reader.ReadSingle();
			_endAeroLateralDampingInKgAt100Kmph = reader.ReadSingle();
			_startAeroLoadInKgAt100Kmph = reader.ReadSingle();
			_endAeroLoadInKgAt100Kmph = reader.ReadSingle();
			_startAeroGroundLoadInKgAt100Kmph = reader.ReadSingle();
			_endAeroGroundLoadInKgAt100Kmph = reader.ReadSingle();
		}
	}
}
