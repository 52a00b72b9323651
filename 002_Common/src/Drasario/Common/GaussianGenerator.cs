/*
 * Produces normally distributed floats with a chosen mean and standard deviation by scaling and
 * shifting standard normal values taken from StandardGenerator.
 */
namespace Drasario.Common
{
    /// <summary>
    /// Provides Gaussian random number generation.
    /// </summary>
    public class GaussianGenerator : IRandomNumberGenerator
    {
        private StandardGenerator rand;
        private float mean;
        private float stdDev;

        public float Mean
        {
            get { return mean; }
        }

        public float Variance
        {
            get { var stdDev = this.stdDev; return stdDev * stdDev; }
        }

        public float StdDev
        {
            get { return stdDev; }
        }

        /// <summary>
        /// The seed defaults to 0, so instances built through this constructor repeat the same
        /// sequence.
        /// </summary>
        public GaussianGenerator(float mean, float stdDev) :
            this(mean, stdDev, 0)
        {
        }

        public GaussianGenerator(float mean, float stdDev, int seed)
        {
            this.mean   = mean;
            this.stdDev = stdDev;
            this.rand   = new StandardGenerator(seed);
        }

        public float Next()
        {
            // Example: a standard value of 1.5 with stdDev 2 and mean 10 gives 1.5 * 2 + 10 = 13.
            return rand.Next() * stdDev + mean;
        }

        public void SetSeed(int seed)
        {
            // A fresh StandardGenerator also discards any second value the old one had cached.
            rand = new StandardGenerator(seed);
        }
    }
}
