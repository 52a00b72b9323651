/*
 * Converts colors to and from a packed RRGGBBAA uint and a six-digit hex string, and maps channels
 * between gamma and linear space with a power of 2. ColorFromUInt32 and ColorToUInt32 are
 * inverses, apart from the rounding of Color to Color32. The hex pair carries no alpha.
 */
using System.Globalization;
using UnityEngine;

namespace Drasario.Common
{
    public static class ColorHelper
    {
        /// <summary>
        /// The top byte is red and the lowest byte is alpha: 0xFF0000FF gives opaque red (1, 0, 0,
        /// 1).
        /// </summary>
        public static Color ColorFromUInt32(uint colorCode)
        {
            float r = (byte)(colorCode >> 24) / 255f;
            float g = (byte)(colorCode >> 16) / 255f;
            float b = (byte)(colorCode >> 8) / 255f;
            float a = (byte)(colorCode >> 0) / 255f;
            return new Color(r, g, b, a);
        }

        /// <summary>
        /// Returns uppercase RRGGBB and drops alpha; the Color32 conversion maps each channel to
        /// 0–255 first.
        /// </summary>
        public static string ColorToHexCode(Color color)
        {
            Color32 color32 = color;
            return color32.r.ToString("X2") + color32.g.ToString("X2") + color32.b.ToString("X2");
        }

        /// <summary>
        /// Reads only the first six characters as three hex pairs and always sets alpha to 255.
        /// Shorter input throws from Substring, and a non-hex pair throws from byte.Parse.
        /// </summary>
        public static Color ColorFromHexCode(Color color, string colorCode)
        {
            byte r = byte.Parse(colorCode.Substring(0, 2), NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.HexNumber);
            byte g = byte.Parse(colorCode.Substring(2, 2), NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.HexNumber);
            byte b = byte.Parse(colorCode.Substring(4, 2), NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.HexNumber);
            return new Color32(r, g, b, 255);
        }

        public static uint ColorToUInt32(Color color)
        {
            Color32 color32 = color;
            // Inverse of ColorFromUInt32: (1, 0, 0, 1) packs to 0xFF0000FF.
            return ((uint)color32.r << 24) | ((uint)color32.g << 16) | ((uint)color32.b << 8) | (uint)color32.a;
        }

        // includes alpha
        public static Color GammaToLinear(this Color gammaColor)
        {
            // Each color channel is squared, so 0.5 becomes 0.25; alpha is copied unchanged.
            float pow = 2.0f;
            Color linearColor = Color.black;

            linearColor.r = Mathf.Pow(gammaColor.r, pow);
            linearColor.g = Mathf.Pow(gammaColor.g, pow);
            linearColor.b = Mathf.Pow(gammaColor.b, pow);
            linearColor.a = gammaColor.a;

            return linearColor;
        }

        public static Color LinearToGamma(this Color linearColor)
        {
            // The square root undoes GammaToLinear, so 0.25 becomes 0.5. A negative channel gives
            // NaN.
            float pow = 1.0f/2.0f;
            Color gammaColor = Color.black;

            gammaColor.r = Mathf.Pow(linearColor.r, pow);
            gammaColor.g = Mathf.Pow(linearColor.g, pow);
            gammaColor.b = Mathf.Pow(linearColor.b, pow);
            gammaColor.a = linearColor.a;

            return gammaColor;
        }
    }
}
