namespace Drasario.Common
{
	/// <summary>
	/// Interface to a random number generator with gaussian distribution.
	/// </summary>
	public interface IRandomNumberGenerator 
	{
		/// <summary>
		/// Gets the mean of the distribution.
		/// </summary>
		float Mean { get; }
		
		/// <summary>
		/// Gets the variance of the distribution.
		/// </summary>
		float Variance { get; }
		
		/// <summary>
		/// Gets the next random number.
		/// </summary>
		float Next();

		/// <summary>
		/// Sets the seed for the random distribution.
		/// </summary>
		void SetSeed( int seed );
	}
}
