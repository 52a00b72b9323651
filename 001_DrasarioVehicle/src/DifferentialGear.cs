/*
 * Indexes eleven differential gear entries; most come paired with a trailing-underscore entry, and
 * Output_ stands alone.
 */
namespace Drasario.Vehicle
{
  public enum DifferentialGear
  {
    #region Constants
    Input,
    Input_,
    Carrier,
    Carrier_,
    Planet,
    Planet_,
    FirstOutput,
    FirstOutput_,
    SecondOutput,
    SecondOutput_,
    Output_,

    Count
    #endregion
  }
}
