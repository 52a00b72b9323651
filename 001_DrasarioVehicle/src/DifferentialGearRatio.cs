/*
 * Indexes three differential gear ratios: input to carrier, and each output to planet.
 */
namespace Drasario.Vehicle
{
  public enum DifferentialGearRatio
  {
    #region Constants
    InputCarrier,
    FirstOutputPlanet,
    SecondOutputPlanet,

    Count
    #endregion
  }
}
