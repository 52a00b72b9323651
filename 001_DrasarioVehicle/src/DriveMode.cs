/*
 * Chooses whether the front, the rear or all four wheels are driven; Count is three.
 */
namespace Drasario.Vehicle
{
  public enum DriveMode
  {
		FrontWheels,
    RearWheels,
    FourWheels,

    Count
  }
}
