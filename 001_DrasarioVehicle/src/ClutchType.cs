/*
 * Tells automatic clutches from manual ones; Count equals two.
 */
namespace Drasario.Vehicle
{
  public enum ClutchType
  {
    #region Constants
    Automatic,
    Manual,

    Count
    #endregion
  }
}
