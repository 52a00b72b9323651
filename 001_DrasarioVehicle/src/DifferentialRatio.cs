/*
 * Indexes eight differential ratios: three taken from the input, then five going back to the input
 * or between the outputs.
 */
namespace Drasario.Vehicle
{
  public enum DifferentialRatio
  {
    #region Constants
    InputOutput,
    InputFirstOutput,
    InputSecondOutput,

    OutputInput,
    FirstOutputInput,
    FirstOutputSecondOutput,
    SecondOutputInput,
    SecondOutputFirstOutput,

    Count
    #endregion
  }
}
