/*
 * Starter states on, idle or off, with Count equal to three.
 */
namespace Drasario.Vehicle
{
  public enum EngineStarterState
  {
    On,
    Idle,
    Off,

    Count
  }
}
