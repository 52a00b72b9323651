/*
 * Produces exponentially distributed floats by inverse transform sampling: each uniform value U
 * from UniformOneGenerator becomes -ln(U) / rate.
 */
using System;


namespace Drasario.Common
{
    /// <summary>
    /// Exponentially distributed random numbers generator.
    /// </summary>
    public class ExponentialGenerator : IRandomNumberGenerator
    {
        private UniformOneGenerator rand;
        private float rate;

        public float Rate
        {
            get { return rate; }
        }

        public float Mean
        {
            get { return 1 / rate; }
        }

        public float Variance
        {
            get { return 1 / (rate * rate); }
        }

        /// <summary>
        /// The seed defaults to 0, so every instance built through this constructor yields the same
        /// sequence.
        /// </summary>
        public ExponentialGenerator(float rate) :
            this(rate, 0)
        {
        }

        public ExponentialGenerator(float rate, int seed)
        {
            if (rate <= 0)
                throw new ArgumentException("Rate value should be greater than zero.");

            // create uniform generator
            rand = new UniformOneGenerator(seed);
            this.rate = rate;
        }

        public float Next()
        {
            // Example: with rate 2 and U = 0.5, -ln(0.5) / 2 gives about 0.347; over many draws
            // the values average 1 / rate = 0.5.
            return -(float)Math.Log(rand.Next()) / rate;
        }

        public void SetSeed(int seed)
        {
            rand = new UniformOneGenerator(seed);
        }
    }
}
