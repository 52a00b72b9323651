/*
 * Indexes the front and rear axles; Count is two.
 */
namespace Drasario.Vehicle
{
  public enum FourWheelAxle
  {
    Front, Rear,

    Count
  }
}
