namespace Drasario.Common
{
    /// <summary>
    /// Uniformly distributed random floats generator.
    /// </summary>
    public class UniformGenerator : IRandomNumberGenerator
    {
        private UniformOneGenerator _rand;
        private float _min, _length;


        #region Public Properties

        public float Mean{
            // This is the midpoint, min + length/2. A range from 2 to 6 gives 4, with variance
            // 16/12, about 1.33.
            get{ return (_min + _min + _length) / 2; }
        }

        public float Variance{
            get{ return _length * _length / 12; }
        }

        public Range Range{
            get{ return new Range(_min, _min + _length); }
        }

        #endregion


        #region Constructors

        /// <summary>
        /// default(Range) is a struct with zero fields, so Next always returns Min, which is 0,
        /// because the length is 0.
        /// </summary>
        public UniformGenerator() : this(default(Range), 0){
        }

        public UniformGenerator(Range range) : this(range, 0){
        }

        /// <summary>
        /// Initialize a new instance of the <see cref="UniformGenerator"/> class.
        /// </summary>
        /// 
        /// <param name="range">Distribution's range</param>
        /// <param name="seed">Seed</param>
        /// 
        public UniformGenerator(Range range, int seed){
            _rand = new UniformOneGenerator( seed );
            _min = range.Min;
            _length = range.Length;
        }

        #endregion


        #region Public Methods

        /// <summary>
        /// After Destroy, Next throws until SetSeed installs a new generator.
        /// </summary>
        public void Destroy(){
            if(_rand != null){
                _rand.Destroy();
			    _rand = null;
            }
		}

        /// <summary>
        /// Generates next random number.
        /// </summary>
        public float Next()
        {
            return _rand.Next() * _length + _min;
        }

        /// <summary>
        /// Generates next random number.
        /// </summary> 
        /// <param name="min">min</param>
        /// <param name="max">max</param>
        public float Next(float min, float max)
        {
            float length = max - min;
            // Ignores the stored range and scales the same underlying stream into [min, max). With
            // max below min the result falls between max and min instead.
            return _rand.Next() * length + min;
        }

        public void SetSeed(int seed){
            _rand = new UniformOneGenerator( seed );
        }

        #endregion
    }
}
