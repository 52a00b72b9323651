/*
 * Selects linear or angular motion; Count gives two types.
 */
namespace Drasario.Vehicle
{
	public enum MotionType
	{
		Linear,
		Angular,

		Count
	}
}
