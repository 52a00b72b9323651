/*
 * Indexes the left and right sides of an axle; Count is two.
 */
namespace Drasario.Vehicle
{
  public enum AxleSide
  {
    Left, Right,

    Count
  }
}
