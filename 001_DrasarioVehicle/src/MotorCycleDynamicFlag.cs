using System;

namespace Drasario.Vehicle
{
  /// <summary>
  /// High bits 19 and 20 allow combining with other flag sets.
  /// </summary>
  [Flags]
  public enum MotorCycleDynamicFlag
  {
    AutoFallDisabled = 1 << 19, // Prevent auto fall pocess.
    FallDisabled = 1 << 20 // Prevent fall pocess.
  }
}
