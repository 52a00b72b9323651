/*
 * Material categories: road, road side, wall and obstacle; Count is four.
 */
namespace Drasario.Vehicle
{
  public enum MaterialCategory
  {
    Road,
    RoadSide,
    Wall,
    Obstacle,

    Count
  }
}
