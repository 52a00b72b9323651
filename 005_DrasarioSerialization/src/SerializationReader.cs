using System;
using System.IO;

namespace Drasario.Serialization
{
	/// <summary>
	/// Reads what SerializationWriter wrote: the header, then the content.
	/// </summary>
	public class SerializationReader : BinaryReader
	{
		private long _headerPosition;
		private int _length;

		public SerializationReader(Stream stream) : this(stream, -1)
		{
		}

		/// <summary>
		/// Reads the header; a length of -1 takes the content length from it.
		/// </summary>
		public SerializationReader(Stream stream, int length) : base(stream)
		{
			_headerPosition = stream.Position;
			ReadHeader(length);
		}

		/// <summary>
		/// A reader over a buffer of fixed size, to be filled by Initialize.
		/// </summary>
		public SerializationReader(byte[] buffer) : this(new MemoryStream(buffer))
		{
		}

		private long HeaderEnd
		{
			get { return _headerPosition + SerializationWriter.HeaderSize; }
		}

		/// <summary>
		/// Position in the stream counted from the end of the header.
		/// </summary>
		public int PositionFromHeader
		{
			get { return (int)(BaseStream.Position - HeaderEnd); }
			set { BaseStream.Position = HeaderEnd + value; }
		}

		private void ReadHeader(int length)
		{
			BaseStream.Position = _headerPosition;
			_length = ReadInt32();
			if (length >= 0)
				_length = length;
		}

		/// <summary>
		/// Puts data (from SerializationWriter.ContentToArray) in the reader's stream and reads its header.
		/// </summary>
		public void Initialize(byte[] data)
		{
			BaseStream.Position = _headerPosition;
			BaseStream.Write(data, 0, data.Length);
			ReadHeader(-1);
		}

		/// <summary>
		/// Moves count bytes forward, if the content holds them (the stream, when the header has no length).
		/// </summary>
		public bool TrySeek(int count)
		{
			long end = _length < 0 ? BaseStream.Length : HeaderEnd + _length;
			if (BaseStream.Position + count > end)
				return false;

			BaseStream.Position += count;
			return true;
		}

		public int[] ReadInt32Array()
		{
			int count = ReadInt32();
			if (count < 0)
				return null;

			int[] values = new int[count];
			for (int i = 0; i < count; i++)
				values[i] = ReadInt32();
			return values;
		}

		public float[] ReadSingleArray()
		{
			int count = ReadInt32();
			if (count < 0)
				return null;

			float[] values = new float[count];
			for (int i = 0; i < count; i++)
				values[i] = ReadSingle();
			return values;
		}

		public T[] ReadObjectArray<T>()
		{
			int count = ReadInt32();
			if (count < 0)
				return null;

			T[] values = new T[count];
			for (int i = 0; i < count; i++)
				values[i] = (T)ReadObject();
			return values;
		}

		/// <summary>
		/// Reads a tag and the value after it; a surrogate's type is found again by its name.
		/// </summary>
		public object ReadObject()
		{
			byte tag = ReadByte();
			switch (tag)
			{
				case SerializationWriter.NullTag: return null;
				case SerializationWriter.BooleanTag: return ReadBoolean();
				case SerializationWriter.ByteTag: return ReadByte();
				case SerializationWriter.SByteTag: return ReadSByte();
				case SerializationWriter.CharTag: return ReadChar();
				case SerializationWriter.Int16Tag: return ReadInt16();
				case SerializationWriter.UInt16Tag: return ReadUInt16();
				case SerializationWriter.Int32Tag: return ReadInt32();
				case SerializationWriter.UInt32Tag: return ReadUInt32();
				case SerializationWriter.Int64Tag: return ReadInt64();
				case SerializationWriter.UInt64Tag: return ReadUInt64();
				case SerializationWriter.SingleTag: return ReadSingle();
				case SerializationWriter.DoubleTag: return ReadDouble();
				case SerializationWriter.DecimalTag: return ReadDecimal();
				case SerializationWriter.StringTag: return ReadString();
				case SerializationWriter.SingleArrayTag: return ReadSingleArray();
				case SerializationWriter.ObjectArrayTag: return ReadObjectArray<object>();
				case SerializationWriter.SurrogateTag:
					Type type = Type.GetType(ReadString(), true);
					IFastSerializationTypeSurrogate surrogate = SerializationWriter.FindSurrogate(type);
					if (surrogate == null)
						throw new InvalidOperationException("No type surrogate for " + type.FullName);
					return surrogate.Deserialize(this, type);
				default:
					throw new InvalidDataException("Unknown type tag " + tag);
			}
		}
	}
}
