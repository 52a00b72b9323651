/*
 * Writes values, arrays and objects with SerializationWriter and reads them back with
 * SerializationReader, from a stream and also from a snapshot copied into a fixed buffer. A
 * surrogate registered in the static constructor lets Point be written as two floats. The content
 * starts with a 4-byte header that holds its length; UpdateHeader fills it, and the seek positions
 * count from after it.
 */
using System;
using System.IO;
using Drasario.Serialization;
using Xunit;

namespace Drasario.Tests.Serialization
{
	public class Point { public float X, Y; }

	class PointSurrogate : IFastSerializationTypeSurrogate
	{
		public bool SupportsType(Type type) { return type == typeof(Point); }
		public void Serialize(SerializationWriter writer, object value) { writer.Write(((Point)value).X); writer.Write(((Point)value).Y); }
		public object Deserialize(SerializationReader reader, Type type) { return new Point { X = reader.ReadSingle(), Y = reader.ReadSingle() }; }
	}

	public class FastSerializationTests
	{
		/// <summary>
		/// TypeSurrogates is static on SerializationWriter, so this registration runs once, when
		/// the class is first used, and holds for the rest of the process.
		/// </summary>
		static FastSerializationTests() { SerializationWriter.TypeSurrogates.Add(new PointSurrogate()); }

		// S1
		[Fact]
		public void ValuesArraysAndSurrogatesRoundTrip()
		{
			var stream = new MemoryStream();
			var writer = new SerializationWriter(stream);
			writer.Write(true); writer.Write((byte)7); writer.Write((sbyte)-3); writer.Write((short)-2); writer.Write(42); writer.Write(1.5f);
			writer.Write(new float[] { 1f, 2f });
			writer.Write(new object[] { new Point { X = 3, Y = 4 }, null, "s", 5 });
			writer.WriteObject(new Point { X = 5, Y = 6 });
			writer.UpdateHeader();
			byte[] content = stream.ToArray();
			// The header is the Int32 count of the bytes that follow it.
			Assert.Equal(content.Length - 4, BitConverter.ToInt32(content, 0));

			var buffer = new byte[content.Length];
			writer.ContentToArray(buffer);
			// The snapshot reader's own buffer is sized to the content and filled by Initialize,
			// so both readers in the loop must give the same sequence.
			var snapshot = new SerializationReader(new byte[content.Length]);
			snapshot.Initialize(buffer);
			foreach (var reader in new[] { new SerializationReader(new MemoryStream(content)), snapshot })
			{
				Assert.True(reader.ReadBoolean()); Assert.Equal(7, reader.ReadByte()); Assert.Equal(-3, reader.ReadSByte());
				Assert.Equal(-2, reader.ReadInt16()); Assert.Equal(42, reader.ReadInt32()); Assert.Equal(1.5f, reader.ReadSingle());
				Assert.Equal(new float[] { 1f, 2f }, reader.ReadSingleArray());
				object[] objects = reader.ReadObjectArray<object>();
				Assert.Equal(4f, ((Point)objects[0]).Y); Assert.Null(objects[1]); Assert.Equal("s", objects[2]); Assert.Equal(5, objects[3]);
				Assert.Equal(6f, ((Point)reader.ReadObject()).Y);
				Assert.False(reader.TrySeek(1));
			}
		}

		// The rewinder keeps snapshots in a fixed stream: header, then content from SeekAfterHeader.
		[Fact]
		public void FixedBufferSnapshotsAndSeeks()
		{
			// A 12-byte array can't grow: the 4-byte header and two Int32 values fill it, so the
			// third Write throws.
			var writer = new SerializationWriter(new MemoryStream(new byte[12]), true);
			writer.Write(1); writer.Write(2);
			Assert.Throws<NotSupportedException>(() => writer.Write(3));
			var first = new byte[12];
			writer.ContentToArray(first);
			// Rewinding to the start of the content and writing 9 overwrites the first value in
			// the stream, but not the copy taken above, which still reads 1.
			writer.SeekAfterHeader();
			writer.Write(9);
			Assert.Equal(4, writer.PositionFromHeader);

			var reader = new SerializationReader(new byte[12]);
			reader.Initialize(first);
			Assert.True(reader.TrySeek(4));
			Assert.Equal(2, reader.ReadInt32());
			reader.PositionFromHeader = 0;
			Assert.Equal(1, reader.ReadInt32());
			Assert.False(reader.TrySeek(5));
			// A failed seek leaves the position where the last read put it.
			Assert.Equal(4, reader.PositionFromHeader);
		}

		[Fact]
		public void NullArrays()
		{
			var stream = new MemoryStream();
			var writer = new SerializationWriter(stream);
			// Null arrays read back as null, not as empty arrays.
			writer.Write((float[])null); writer.Write((object[])null);
			var reader = new SerializationReader(new MemoryStream(stream.ToArray()));
			Assert.Null(reader.ReadSingleArray()); Assert.Null(reader.ReadObjectArray<Point>());
		}

		// Unknown types can't be written; data that isn't a tag, or a type gone, makes the reader throw (outdated content).
		[Fact]
		public void UnknownTypesThrow()
		{
			var writer = new SerializationWriter(new MemoryStream());
			Assert.Throws<InvalidOperationException>(() => writer.WriteObject(new Uri("http://a")));
			var stream = new MemoryStream();
			writer = new SerializationWriter(stream);
			// The first ReadObject fails on byte 200 alone, and the second one starts at the next
			// byte.
			writer.Write((byte)200);
			writer.Write((byte)17); writer.Write("Gone.Type, Drasario");
			var reader = new SerializationReader(new MemoryStream(stream.ToArray()));
			Assert.Throws<InvalidDataException>(() => reader.ReadObject());
			Assert.Throws<TypeLoadException>(() => reader.ReadObject());
		}
	}
}
