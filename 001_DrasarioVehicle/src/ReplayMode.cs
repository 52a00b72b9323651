/*
 * Replay modes determinist, keyframe and full, with Count of three.
 */
namespace Drasario.Vehicle
{
  public enum ReplayMode
  {
    #region Constants
    Determinist,
    Keyframe,
    Full,

    Count
    #endregion
  }
}
