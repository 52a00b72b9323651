/*
 * Five gearbox states: shifting down or up, reverse, neutral and drive.
 */
namespace Drasario.Vehicle
{
  public enum GearBoxState
  {
  	ShiftingDown,
    ShiftingUp,
    Reverse,
    Neutral,
    Drive,

    Count
  }
}
