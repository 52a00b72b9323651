/*
 * Six turbo pressure states: normal, overpressure rising or falling, low, underpressure falling or
 * rising.
 */
namespace Drasario.Vehicle
{
  public enum TurboCompressorState
  {
    NormalPressure,
    OverpressureIncreasing,
    OverpressureDecreasing,
    UnderPressureDecreasing,
    LowPressure,
    UnderPressureIncreasing,

    Count
  }
}
