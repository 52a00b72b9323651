/*
 * Five engine states, starting through stopped, including limited and stalling.
 */
namespace Drasario.Vehicle
{
  public enum EngineState
  {
    Starting,
    Started,
    Limited,
    Stalling,
    Stopped,

    Count
  }
}
