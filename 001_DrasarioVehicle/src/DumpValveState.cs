/*
 * Dump valve closed or opened, with Count holding two states.
 */
namespace Drasario.Vehicle
{
  public enum DumpValveState
  {
    #region Constants
    Closed, // Off.
    Opened, // On.

    Count
    #endregion
  }
}
