/*
 * Byte-backed enum of four context states, with Count after Disabled.
 */
namespace Drasario.Vehicle
{
  public enum ContextState : byte
  {
    Activation,
    Activated,
    Deactivation,
    Disabled,

    Count
  }
}
