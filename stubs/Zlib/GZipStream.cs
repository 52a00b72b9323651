// Stands in for the Zlib library the scripts name Drasario.Zlib: hands on to DotNetZip's Ionic.Zlib,
// the served package it matches.
namespace Drasario.Zlib
{
	public static class GZipStream
	{
		public static byte[] CompressBuffer(byte[] buffer)
		{
			return Ionic.Zlib.GZipStream.CompressBuffer(buffer);
		}

		public static byte[] UncompressBuffer(byte[] compressed)
		{
			return Ionic.Zlib.GZipStream.UncompressBuffer(compressed);
		}
	}
}
