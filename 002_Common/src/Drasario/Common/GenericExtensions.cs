/*
 * Range helpers for any IComparable<T>, with both bounds inclusive.
 */
using System;

namespace Drasario.Common
{
    public static class GenericExtensions
    {
        /// <summary>
        /// min is tested before max, so with min 5 and max 3, a value of 4 returns 5 and a value of
        /// 10 returns 3.
        /// </summary>
        public static T Clamp<T>(this T val, T min, T max) where T : IComparable<T>
        {
            if (val.CompareTo(min) < 0)
            {
                return min;
            }
            if (val.CompareTo(max) > 0)
            {
                return max;
            }
            return val;
        }

        /// <summary>
        /// True when min ≤ value ≤ max; when min is above max, no value is contained.
        /// </summary>
        public static bool IsContained<T>(this T value, T min, T max) where T : IComparable<T>
        {
            if (value.CompareTo(min) < 0)
            {
                return false;
            }
            if (value.CompareTo(max) > 0)
            {
                return false;
            }
            return true;
        }
    }
}
