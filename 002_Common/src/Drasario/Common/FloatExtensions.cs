/*
 * Float helpers for relative comparison, powers, step functions and snapping to multiples of a
 * step.
 */
using UnityEngine;

namespace Drasario.Common
{
    public static class FloatExtensions
    {
        /// <summary>
        /// The deviation is relative to value, or to otherValue when value is 0, so the test is not
        /// symmetric. With deviation 0.6, 200 vs 100 passes (100/200 = 0.5) but 100 vs 200 fails
        /// (100/100 = 1). Two zeros are equal.
        /// </summary>
        public static bool AlmostEquals(this float value, float otherValue, float deviation)
        {
            if (value != 0)
            {
                return Mathf.Abs((value - otherValue) / value) <= deviation;
            }
            return (otherValue == 0) || (Mathf.Abs((value - otherValue) / otherValue) <= deviation);
        }

        public static float Square(this float value)
        {
            return value*value;
        }

        public static float Cube(this float value)
        {
            return value*value*value;
        }

        public static float Step(this float value, float reference)
        {
            return (value >= reference) ? 1 : 0;
        }

        /// from https://thebookofshaders.com/glossary/?search=smoothstep
        public static float SmoothstepGPU(this float x, float a, float b)
        {
            // t is x's position between a and b, clamped to 0–1. The cubic gives 0.5 at the
            // midpoint and flat slopes at both ends.
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Snaps to the nearest multiple of deviation; with 0.5, 7.3 becomes 7.5. Mathf.RoundToInt
        /// sends .5 ties to the even integer, so 0.75 and 1.25 both become 1.0. A deviation of 0
        /// returns x unchanged.
        /// </summary>
        public static float RoundWithDeviation(this float x, float deviation)
        {
            if (deviation != 0)
            {
                var quantize = Mathf.RoundToInt(x/deviation);
                return deviation*quantize;
            }
            return x;
        }

        /// <summary>
        /// The int cast truncates toward zero, so with 0.5, -7.3 gives -7.0 and 7.3 gives 7.0.
        /// </summary>
        public static float TruncateWithDeviation(this float x, float deviation)
        {
            if (deviation != 0)
            {
                return (int)(x / deviation) * deviation;
            }
            return x;
        }

        /// <summary>
        /// Rounds up to the next multiple: with 0.5, 7.1 gives 7.5, while an exact multiple such as
        /// 7.0 stays as it is.
        /// </summary>
        public static float CeilWithDeviation(this float x, float deviation)
        {
            if (deviation != 0)
            {
                var quantize = Mathf.CeilToInt(x / deviation);
                return deviation * quantize;
            }
            return x;
        }
    }
}
