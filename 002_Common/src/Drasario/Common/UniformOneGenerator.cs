namespace Drasario.Common
{
    /// <summary>
    /// Uniformly distributed values generator.
    /// </summary>
    public class UniformOneGenerator : IRandomNumberGenerator
    {
        private ThreadSafeRandom _rand;


        #region Public Properties

        public float Mean{
            get{ return 0.5f; }
        }

        public float Variance{
            get{ return 1.0f / 12.0f; }
        }

        #endregion


        #region Constructors

        /// <summary>
        /// Initialize a new instance of the <see cref="UniformOneGenerator"/> class.
        /// </summary>
        public UniformOneGenerator(){
            // The parameterless constructor uses a fixed seed of 0 rather than a time-based one,
            // so every instance repeats the same sequence.
            _rand = new ThreadSafeRandom( 0 );
        }

        /// <summary>
        /// Initialize a new instance of the <see cref="UniformOneGenerator"/> class.
        /// </summary>
        /// <param name="seed">Seed</param>
        /// 
        public UniformOneGenerator( int seed ){
            _rand = new ThreadSafeRandom( seed );
        }

        #endregion


        #region Public Methods

        public void Destroy(){
            if(_rand != null){
                _rand.Destroy();
                _rand = null;
            }
        }

        /// <summary>
        /// Generates next random number.
        /// </summary>
        public float Next(){
            // Returns values in [0, 1). Narrowing the double to float can round a value just below
            // 1 up to 1.0f.
            return (float)_rand.NextDouble();
        }

        public void SetSeed(int seed){
            _rand = new ThreadSafeRandom( seed );
        }

        #endregion
    }
}
