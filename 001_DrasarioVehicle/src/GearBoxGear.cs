/*
 * Indexes gearbox input, idler and output gears; Count is three.
 */
namespace Drasario.Vehicle
{
  public enum GearBoxGear
  {
    Input,
    Idler,
    Output,

    Count
  }
}
