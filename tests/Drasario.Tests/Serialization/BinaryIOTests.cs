/*
 * Checks that the serialization BinaryWriter and BinaryReader write floats and doubles as their
 * raw bytes (4 and then 8, no tags), and that reading past the end throws. It also checks that
 * SafeBinaryReader on an empty stream returns each call's given default.
 */
using System.IO;
using Drasario.Serialization;
using Xunit;

namespace Drasario.Tests.Serialization
{
	public class BinaryIOTests
	{
		// S4
		[Fact]
		public void LittleEndianFloatsAndSafeDefaults()
		{
			var stream = new MemoryStream();
			var writer = new Drasario.Serialization.BinaryWriter(stream);
			writer.Write(1.0f); writer.Write(-2.0);
			Assert.Equal(new byte[] { 0, 0, 0x80, 0x3F, 0, 0, 0, 0, 0, 0, 0, 0xC0 }, stream.ToArray());
			var reader = new Drasario.Serialization.BinaryReader(new MemoryStream(stream.ToArray()));
			Assert.Equal((1.0f, -2.0), (reader.ReadSingle(), reader.ReadDouble()));
			Assert.Throws<EndOfStreamException>(() => { reader.ReadSingle(); });

			var safe = new SafeBinaryReader(new MemoryStream()) { Verbose = true };
			Assert.Equal((7, 2.5f, "d", true), (safe.ReadInt32(7), safe.ReadSingle(2.5f), safe.ReadString("d"), safe.ReadBoolean(true)));
		}
	}
}
