/*
 * Indexes a clutch's input and output gears; Count is two.
 */
namespace Drasario.Vehicle
{
  public enum ClutchGear
  {
    Input, Output,
   
    Count
  }
}
