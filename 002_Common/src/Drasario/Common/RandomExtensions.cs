/*
 * Float versions of System.Random.NextDouble.
 */
using System;

namespace Drasario.Common
{
    public static class RandomExtensions
    {
        public static float NextFloat(this Random random)
        {
            return (float)random.NextDouble();
        }

        /// <summary>
        /// Scales the unit value into the range: 2 to 6 with 0.25 gives 3. A minValue above
        /// maxValue maps into the reversed range.
        /// </summary>
        public static float NextFloat(this Random random, float minValue, float maxValue)
        {
            return minValue + random.NextFloat()*(maxValue - minValue);
        }
    }
}
