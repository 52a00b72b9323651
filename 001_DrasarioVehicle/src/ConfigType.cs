/*
 * Vehicle configurations: all-, front- or rear-wheel-drive car, or motorcycle; Count is four.
 */
namespace Drasario.Vehicle
{
  public enum ConfigType
  {
    AllWheelDriveCar,
    FrontWheelDriveCar,
    RearWheelDriveCar,
    MotorCycle,

    Count
  }
}
