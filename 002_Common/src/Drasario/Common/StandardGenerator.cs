/*
 * Produces standard normal values (mean 0, variance 1) from a uniform source by the polar method.
 * Each round yields two values: the first is returned, and the second is cached for the next call.
 */
using System;

namespace Drasario.Common
{
    /// <summary>
    /// Generator of standard random numbers
    /// </summary>
    public class StandardGenerator : IRandomNumberGenerator
    {
        private UniformOneGenerator rand;
        private float secondValue;
        private bool useSecond = false;

        public float Mean
        {
            get { return 0; }
        }

        public float Variance
        {
            get { return 1; }
        }

        public StandardGenerator()
        {
            rand = new UniformOneGenerator();
        }

        public StandardGenerator(int seed)
        {
            rand = new UniformOneGenerator(seed);
        }

        public float Next()
        {
            if (useSecond == true)
            {
                useSecond = false;
                return secondValue;
            }

            // so, if we don't have any existing numbers,
            // we'll generate them now
            float x1, x2, y;

            // Draws points in the square from -1 to 1 on both axes until one falls strictly inside
            // the unit circle.
            do
            {
                x1 = rand.Next() * 2.0f - 1.0f;
                x2 = rand.Next() * 2.0f - 1.0f;
                y  = x1 * x1 + x2 * x2;
            }
            while (y >= 1.0f);

            // Scaling by sqrt(-2 ln y / y) turns the point into two normal values. For example, y
            // = 0.5 gives a factor of about 1.665.
            y = (float)Math.Sqrt(-2.0 * Math.Log(y) / y);
            float firstValue = x1 * y;
            secondValue = x2 * y;

            useSecond = true;
            return firstValue;
        }

        public void SetSeed(int seed)
        {
            rand = new UniformOneGenerator(seed);
            // Clearing the flag drops any cached value, so output after reseeding depends only on
            // the new seed.
            useSecond = false;
        }
    }
}
