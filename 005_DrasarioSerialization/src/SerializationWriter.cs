using System;
using System.Collections.Generic;
using System.IO;

namespace Drasario.Serialization
{
	/// <summary>
	/// Fast serializer over the little-endian BinaryWriter. The stream starts with a header of one
	/// int, the length of the content that follows it (-1 until UpdateHeader), unless the writer is
	/// made without header. WriteObject writes a type tag before the value, so ReadObject can read
	/// it back without knowing its type.
	/// </summary>
	public class SerializationWriter : BinaryWriter
	{
		#region Tags
		internal const byte NullTag = 0;
		internal const byte BooleanTag = 1;
		internal const byte ByteTag = 2;
		internal const byte SByteTag = 3;
		internal const byte CharTag = 4;
		internal const byte Int16Tag = 5;
		internal const byte UInt16Tag = 6;
		internal const byte Int32Tag = 7;
		internal const byte UInt32Tag = 8;
		internal const byte Int64Tag = 9;
		internal const byte UInt64Tag = 10;
		internal const byte SingleTag = 11;
		internal const byte DoubleTag = 12;
		internal const byte DecimalTag = 13;
		internal const byte StringTag = 14;
		internal const byte SingleArrayTag = 15;
		internal const byte ObjectArrayTag = 16;
		internal const byte SurrogateTag = 17;
		internal const int HeaderSize = 4;
		#endregion

		/// <summary>
		/// Surrogates for the types WriteObject does not know, tried in order.
		/// </summary>
		public static List<IFastSerializationTypeSurrogate> TypeSurrogates = new List<IFastSerializationTypeSurrogate>();

		private bool _allowUpdateHeader;
		private long _headerPosition;

		/// <summary>
		/// With allowUpdateHeader the header is reserved at the stream's position, holding length.
		/// </summary>
		public SerializationWriter(Stream stream, bool allowUpdateHeader = true, int length = -1) : base(stream)
		{
			_allowUpdateHeader = allowUpdateHeader;
			_headerPosition = stream.Position;
			if (_allowUpdateHeader)
				Write(length);
		}

		private long HeaderEnd
		{
			get { return _headerPosition + (_allowUpdateHeader ? HeaderSize : 0); }
		}

		/// <summary>
		/// Position in the stream counted from the end of the header.
		/// </summary>
		public int PositionFromHeader
		{
			get { return (int)(BaseStream.Position - HeaderEnd); }
			set { BaseStream.Position = HeaderEnd + value; }
		}

		/// <summary>
		/// Writes the length of the content up to the current position in the header, and comes back.
		/// </summary>
		public void UpdateHeader()
		{
			if (!_allowUpdateHeader)
				return;

			long position = BaseStream.Position;
			BaseStream.Position = _headerPosition;
			Write((int)(position - HeaderEnd));
			BaseStream.Position = position;
		}

		public void SeekAfterHeader()
		{
			BaseStream.Position = HeaderEnd;
		}

		/// <summary>
		/// Copies the header and the content written so far into buffer, which SerializationReader.Initialize
		/// reads back.
		/// </summary>
		public void ContentToArray(byte[] buffer)
		{
			UpdateHeader();
			long position = BaseStream.Position;
			BaseStream.Position = _headerPosition;
			BaseStream.ReadExactly(buffer, 0, (int)(position - _headerPosition));
			BaseStream.Position = position;
		}

		/// <summary>
		/// A count (-1 for null), then the values.
		/// </summary>
		public void Write(float[] values)
		{
			if (values == null)
			{
				Write(-1);
				return;
			}
			Write(values.Length);
			for (int i = 0; i < values.Length; i++)
				Write(values[i]);
		}

		/// <summary>
		/// A count (-1 for null), then each value through WriteObject.
		/// </summary>
		public void Write(object[] values)
		{
			if (values == null)
			{
				Write(-1);
				return;
			}
			Write(values.Length);
			for (int i = 0; i < values.Length; i++)
				WriteObject(values[i]);
		}

		/// <summary>
		/// A tag, then the value. Types without a tag of their own go to the first surrogate that
		/// supports them, after the tag and the type's name.
		/// </summary>
		public void WriteObject(object value)
		{
			if (value == null) { Write(NullTag); return; }

			Type type = value.GetType();
			if (type == typeof(bool)) { Write(BooleanTag); Write((bool)value); return; }
			if (type == typeof(byte)) { Write(ByteTag); Write((byte)value); return; }
			if (type == typeof(sbyte)) { Write(SByteTag); Write((sbyte)value); return; }
			if (type == typeof(char)) { Write(CharTag); Write((char)value); return; }
			if (type == typeof(short)) { Write(Int16Tag); Write((short)value); return; }
			if (type == typeof(ushort)) { Write(UInt16Tag); Write((ushort)value); return; }
			if (type == typeof(int)) { Write(Int32Tag); Write((int)value); return; }
			if (type == typeof(uint)) { Write(UInt32Tag); Write((uint)value); return; }
			if (type == typeof(long)) { Write(Int64Tag); Write((long)value); return; }
			if (type == typeof(ulong)) { Write(UInt64Tag); Write((ulong)value); return; }
			if (type == typeof(float)) { Write(SingleTag); Write((float)value); return; }
			if (type == typeof(double)) { Write(DoubleTag); Write((double)value); return; }
			if (type == typeof(decimal)) { Write(DecimalTag); Write((decimal)value); return; }
			if (type == typeof(string)) { Write(StringTag); Write((string)value); return; }
			if (type == typeof(float[])) { Write(SingleArrayTag); Write((float[])value); return; }
			if (type == typeof(object[])) { Write(ObjectArrayTag); Write((object[])value); return; }

			IFastSerializationTypeSurrogate surrogate = FindSurrogate(type);
			if (surrogate == null)
				throw new InvalidOperationException("No type surrogate for " + type.FullName);

			Write(SurrogateTag);
			Write(type.FullName + ", " + type.Assembly.GetName().Name);
			surrogate.Serialize(this, value);
		}

		internal static IFastSerializationTypeSurrogate FindSurrogate(Type type)
		{
			for (int i = 0; i < TypeSurrogates.Count; i++)
			{
				if (TypeSurrogates[i].SupportsType(type))
					return TypeSurrogates[i];
			}
			return null;
		}
	}
}
