/*
 * Lists the four checkpoint intersection states; Count holds their number.
 */
namespace Drasario.Vehicle
{
  public enum CheckpointIntersectionState
  {
    None,
    Ahead,
    Behind,
    Intersection,

    Count
  }
}
