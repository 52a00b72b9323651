/*
 * Bit helpers that decode 16-bit packed pixels into Unity colours and format integers as binary
 * strings.
 */
using UnityEngine;

namespace Drasario.Graphics
{
	internal static class Utilities
	{
		/// <summary>
		/// Shifts off the low offset bits, then keeps count bits: 0b10110100 with offset 2 and
		/// count 5 gives 13.
		/// </summary>
		internal static int GetBits(byte b, int offset, int count)
		{
			return (b >> offset) & ((1 << count) - 1);
		}

		internal static Color GetColorFrom2Bytes(byte one, byte two)
		{
			// ARRRRRGG GGGBBBBB
			byte r = (byte)(GetBits(one, 2, 5) << 3);
			// Green straddles both bytes: two bits come from one and three from two.
			byte g = (byte)((GetBits(one, 0, 2) << 6) + (GetBits(two, 5, 3) << 3));
			byte b = (byte)(GetBits(two, 0, 5) << 3);
			byte a = (byte)(GetBits(one, 7, 1) * 255);
			return new Color32(r, g, b, a);
		}

		internal static string GetIntBinaryString(int n)
		{
			char[] b = new char[32];
			// Filling from index 31 backward puts bit 0 rightmost, so the output reads most
			// significant bit first.
			int pos = 31;

			for (int i = 0; i < 32; ++i)
			{
				if ((n & (1 << i)) != 0)
				{
					b[pos] = '1';
				}
				else
				{
					b[pos] = '0';
				}
				--pos;
			}
			return new string(b);
		}

		internal static string GetInt16BinaryString(short n)
		{
			char[] b = new char[16];
			int pos = 15;

			for (int i = 0; i < 16; ++i)
			{
				if ((n & (1 << i)) != 0)
				{
					b[pos] = '1';
				}
				else
				{
					b[pos] = '0';
				}
				--pos;
			}
			return new string(b);
		}
	}
}
