/*
 * Indexes the overall gearbox ratio both ways: input to output and back.
 */
namespace Drasario.Vehicle
{
  public enum GearBoxGlobalRatio
  {
    #region Constants
    InputOutput,
    OutputInput,

    Count
    #endregion
  }
}
