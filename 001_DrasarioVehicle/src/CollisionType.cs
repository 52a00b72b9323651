/*
 * Collision kinds: impact, friction and exit; Count equals three.
 */
namespace Drasario.Vehicle
{
  #region Enumerations
  public enum CollisionType
  {
    Impact,
    Friction,
    Exit,

    Count
  }
  #endregion
}
