/*
 * Selects dynamic or custom dynamics mode; Count is two.
 */
namespace Drasario.Vehicle
{
  public enum DynamicsMode
  {
    #region Constants
    Dynamic,
    Custom,

    Count
    #endregion
  }
}
