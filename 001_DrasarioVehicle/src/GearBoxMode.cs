/*
 * Standard or burning gearbox mode; Count gives two.
 */
namespace Drasario.Vehicle
{
  public enum GearBoxMode
  {
    Standard,
    Burning,

    Count
  }
}
