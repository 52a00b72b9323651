/*
 * Converts eight Unity and collection value types to and from the Drasario serialization stream.
 * Utils' static constructor registers an instance in SerializationWriter.TypeSurrogates.
 * SupportsType, Serialize and Deserialize each test the same types by exact Type equality and hand
 * off to a private writer/reader pair. Each reader must consume fields in exactly the order its
 * partner wrote them, since the stream holds no field names. Deserialize gets the type from its
 * caller rather than from the stream.
 */
using System;
using UnityEngine;
using System.Collections;
using Drasario.Serialization;

namespace Drasario.Common
{
	public class SerializationTypeSurrogate : IFastSerializationTypeSurrogate
	{
		void SerializeBitArray(SerializationWriter writer, BitArray value)
		{
			value.Serialize(writer);
		}

		BitArray DeserializeBitArray(SerializationReader reader)
		{
			BitArray value = new BitArray();
			value.Deserialize(reader);

			return value;
		}

		void SerializeVector3(SerializationWriter writer, Vector3 value)
		{
			value.Serialize(writer);
		}

		Vector3 DeserializeVector3(SerializationReader reader)
		{
			Vector3 value = new Vector3();
			value.Deserialize(reader);
			
			return value;
		}

		void SerializeQuaternion(SerializationWriter writer, Quaternion value)
		{
			value.Serialize(writer);
		}

		Quaternion DeserializeQuaternion(SerializationReader reader)
		{
			Quaternion value = new Quaternion();
			value.Deserialize(reader);
			
			return value;
		}

		void SerializeMatrix4x4(SerializationWriter writer, Matrix4x4 value)
		{
			value.Serialize(writer);
		}
		
		Matrix4x4 DeserializeMatrix4x4(SerializationReader reader)
		{
			Matrix4x4 value = new Matrix4x4();
			value.Deserialize(reader);
			
			return value;
		}

		/// <summary>
		/// Layout is an Int32 key count, then each keyframe's five fields, then the post and pre
		/// wrap modes as one byte each. A 2-key curve is the count 2, ten keyframe fields and two
		/// bytes.
		/// </summary>
		void SerializeCurve(SerializationWriter writer, AnimationCurve value)
		{
			writer.Write(value.length);
			foreach(Keyframe keyframe in value.keys)
			{
				SerializeCurveKeyframe(writer, keyframe);
			}
			
			// WrapMode is narrowed to a byte here and widened back in DeserializeCurve, so its
			// values must fit in 0 to 255.
			writer.Write ((byte)value.postWrapMode);
			writer.Write ((byte)value.preWrapMode);
		}
		
		AnimationCurve DeserializeCurve(SerializationReader reader)
		{
			AnimationCurve value = new AnimationCurve();

			int length = reader.ReadInt32();
			for(int i = 0 ; i < length ; i++)
			{
				value.AddKey(DeserializeCurveKeyframe(reader));
			}
			
			// Post is read before pre because SerializeCurve wrote them in that order.
			value.postWrapMode = (WrapMode)reader.ReadByte();
			value.preWrapMode = (WrapMode)reader.ReadByte();

			return value;
		}
		
		/// <summary>
		/// The field order inTangent, outTangent, tangentMode, time, value is shared with
		/// DeserializeCurveKeyframe and with every curve key, so changing it breaks existing data.
		/// </summary>
		void SerializeCurveKeyframe(SerializationWriter writer, Keyframe value)
		{
			writer.Write(value.inTangent);
			writer.Write(value.outTangent);
			writer.Write(value.tangentMode);
			writer.Write(value.time);
			writer.Write(value.value);
		}
		
		Keyframe DeserializeCurveKeyframe(SerializationReader reader)
		{
			Keyframe value = new Keyframe();
			value.inTangent = reader.ReadSingle();
			value.outTangent = reader.ReadSingle();
			value.tangentMode = reader.ReadInt32();
			value.time = reader.ReadSingle();
			value.value = reader.ReadSingle();

			return value;
		}

		void SerializePlane(SerializationWriter writer, Plane value)
		{
			// The normal goes through WriteObject rather than straight through the Vector3 pair,
			// so DeserializePlane must read it back with ReadObject and a cast.
			writer.WriteObject(value.normal);
			writer.Write(value.distance);
		}

		Plane DeserializePlane(SerializationReader reader)
		{
			Plane value = new Plane();
			value.normal = (Vector3)reader.ReadObject();
			value.distance = reader.ReadSingle();

			return value;
		}

		void SerializeBounds(SerializationWriter writer, Bounds value)
		{
			// Only center and size are stored, and Bounds derives its extents from the size when
			// it is assigned on read.
			writer.WriteObject(value.center);
			writer.WriteObject(value.size);
		}

		Bounds DeserializeBounds(SerializationReader reader)
		{
			Bounds value = new Bounds();
			value.center = (Vector3)reader.ReadObject();
			value.size = (Vector3)reader.ReadObject();
			
			return value;
		}
		
		/// <summary>
		/// Must list the same types that Serialize and Deserialize dispatch on; a type added to one
		/// needs adding to all three.
		/// </summary>
		public bool SupportsType(Type type)
		{
			return type == typeof(BitArray) ||
						 type == typeof(Vector3) ||
						 type == typeof(Quaternion) ||
						 type == typeof(Matrix4x4) ||
						 type == typeof(AnimationCurve) ||
						 type == typeof(Keyframe) ||
						 type == typeof(Plane) ||
						 type == typeof(Bounds);
		}
		
		public void Serialize(SerializationWriter writer, object value)
		{
			// GetType on a null value throws, and a type outside the list falls through without
			// writing anything.
			Type type = value.GetType();
			if (type == typeof(BitArray))
			{
				SerializeBitArray(writer, (BitArray)value);
				return;
			}
			
			if (type == typeof(Vector3))
			{
				SerializeVector3(writer, (Vector3)value);
				return;
			}
			
			if (type == typeof(Quaternion))
			{
				SerializeQuaternion(writer, (Quaternion)value);
				return;
			}
			
			if (type == typeof(Matrix4x4))
			{
				SerializeMatrix4x4(writer, (Matrix4x4)value);
				return;
			}
			
			if (type == typeof(AnimationCurve))
			{
				SerializeCurve(writer, (AnimationCurve)value);
				return;
			}
			
			if (type == typeof(Keyframe))
			{
				SerializeCurveKeyframe(writer, (Keyframe)value);
				return;
			}
			
			if (type == typeof(Plane))
			{
				SerializePlane(writer, (Plane)value);
				return;
			}

			if (type == typeof(Bounds))
			{
				SerializeBounds(writer, (Bounds)value);
				return;
			}

		}
		
		public object Deserialize(SerializationReader reader, Type type)
		{
			// An unlisted type returns null without consuming any input.
			if (type == typeof(BitArray))
			{
				return DeserializeBitArray(reader);
			}
			
			if (type == typeof(Vector3))
			{
				return DeserializeVector3(reader);
			}
			
			if (type == typeof(Quaternion))
			{
				return DeserializeQuaternion(reader);
			}
			
			if (type == typeof(Matrix4x4))
			{
				return DeserializeMatrix4x4(reader);
			}
			
			if (type == typeof(AnimationCurve))
			{
				return DeserializeCurve(reader);
			}
			
			if (type == typeof(Keyframe))
			{
				return DeserializeCurveKeyframe(reader);
			}
			
			if (type == typeof(Plane))
			{
				return DeserializePlane(reader);
			}
			
			if (type == typeof(Bounds))
			{
				return DeserializeBounds(reader);
			}
			
			return null;
		}
	}
}
