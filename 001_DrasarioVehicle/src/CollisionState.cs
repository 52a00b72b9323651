/*
 * Lists the four collision states, from activation to deactivated, then Count.
 */
namespace Drasario.Vehicle
{
  #region Enumerations
  public enum CollisionState
  {
    Activation,
    Activated,
    Deactivation,
    Deactivated,

    Count
  }
  #endregion
}
