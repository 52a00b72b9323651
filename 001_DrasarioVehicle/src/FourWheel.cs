/*
 * Indexes four wheels, front pair before rear, left before right; Count is four.
 */
namespace Drasario.Vehicle
{
  public enum FourWheel
  {
    FrontLeft, FrontRight,
    RearLeft, RearRight,
   
    Count
  }
}
