/*
 * Mirror TGA header codes: image types (each run-length code is its uncompressed code plus 8),
 * colour-map presence, RLE packet kinds, and original versus new format.
 */
using UnityEngine;

namespace Drasario.Graphics
{
	public enum ImageType : byte
	{
		NO_IMAGE_DATA = 0,
		UNCOMPRESSED_COLOR_MAPPED = 1,
		UNCOMPRESSED_TRUE_COLOR = 2,
		UNCOMPRESSED_BLACK_AND_WHITE = 3,
		RUN_LENGTH_ENCODED_COLOR_MAPPED = 9,
		RUN_LENGTH_ENCODED_TRUE_COLOR = 10,
		RUN_LENGTH_ENCODED_BLACK_AND_WHITE = 11
	}

	public enum ColorMapType : byte
	{
		NO_COLOR_MAP = 0,
		COLOR_MAP_INCLUDED = 1
	}

	public enum RLEPacketType
	{ RAW = 0, RUN_LENGTH = 1 }

	public enum TGAFormat
	{
		UNKNOWN,
		ORIGINAL_TGA = 100,
		NEW_TGA = 200
	}
}
