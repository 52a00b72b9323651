/*
 * Indexes gear ratios: reverse, neutral, first to eighth, then final; Count is eleven.
 */
namespace Drasario.Vehicle
{
  public enum GearBoxRatio
  {
		Reverse, Neutral,
		First,
		Second,
		Third,
		Fourth,
		Fifth,
		Sixth,
		Seventh,
		Eighth,
		Final,

		Count
	}
}
