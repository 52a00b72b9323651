/*
 * Adds helpers to Unity Color and Color32: binary write and read of the channels, per-channel
 * setters that return a changed copy, a weighted luminance and an alpha adjustment. Both
 * Serialize/Deserialize pairs use the order a, b, g, r. A reader must use the Deserialize for the
 * same type, since Color writes four floats and Color32 writes four bytes.
 */
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Common
{
    public static class ColorExtensions
    {
        public static void Serialize(this Color color, SerializationWriter writer)
        {
            writer.Write(color.a);
            writer.Write(color.b);
            writer.Write(color.g);
            writer.Write(color.r);
        }

        /// <summary>
        /// Not an extension method: it is called as ColorExtensions.Deserialize(ref c, reader) and
        /// overwrites all four channels in place.
        /// </summary>
        public static void Deserialize(ref Color color, SerializationReader reader)
        {
            color.a = reader.ReadSingle();
            color.b = reader.ReadSingle();
            color.g = reader.ReadSingle();
            color.r = reader.ReadSingle();
        }

        public static void Serialize(this Color32 color, SerializationWriter writer)
        {
            writer.Write(color.a);
            writer.Write(color.b);
            writer.Write(color.g);
            writer.Write(color.r);
        }

        public static void Deserialize(ref Color32 color, SerializationReader reader)
        {
            color.a = reader.ReadByte();
            color.b = reader.ReadByte();
            color.g = reader.ReadByte();
            color.r = reader.ReadByte();
        }

        /// <summary>
        /// Color is a struct, so these setters change only the copy and the caller must use the
        /// return value; c.SetRed(1f) on its own leaves c unchanged.
        /// </summary>
        public static Color SetRed(this Color color, float red)
        {
            color.r = red;
            return color;
        }

        public static Color SetBlue(this Color color, float blue)
        {
            color.b = blue;
            return color;
        }

        public static Color SetGreen(this Color color, float green)
        {
            color.g = green;
            return color;
        }

        public static Color SetAlpha(this Color color, float alpha)
        {
            color.a = alpha;
            return color;
        }

        /// <summary>
        /// Weighted sum of r, g and b that ignores alpha and counts green most; white (1, 1, 1)
        /// gives 0.998.
        /// </summary>
        public static float GetLuminance(this Color color)
        {
            return color.r*0.22f + color.g*0.707f + color.b*0.071f;
        }

        /// <summary>
        /// Adding Color.black (0, 0, 0, 1) keeps r, g and b and raises alpha by one. An alpha of 0
        /// becomes 1, and an alpha of 1 becomes 2.
        /// </summary>
        public static Color ToPlainRGB(this Color color)
        {
            return color + Color.black;
        }
    }
}
