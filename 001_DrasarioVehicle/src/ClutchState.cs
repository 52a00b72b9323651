/*
 * Lists the four clutch states, engaging through disengaged, then Count.
 */
namespace Drasario.Vehicle
{
  public enum ClutchState
  {
    Engaging,
		Engaged,
    Disengaging,
    Disengaged,

    Count
  }
}
