/*
 * Indexes front and rear wheels; Count sizes TwoWheelElement's wheel array.
 */
namespace Drasario.Vehicle
{
	public enum TwoWheel
	{
		Front,
    Rear,

    Count
  }
}
