/*
 * Per-wheel bit flags, placed from bit 10 upward.
 */
using System;

namespace Drasario.Vehicle
{
  [Flags]
  public enum WheelFlag
  {
    Front = 1 << 10,
    Rear = 1 << 11,
    Left = 1 << 12,
    Right = 1 << 13,
    GroundForced = 1 << 14,
    ForcedAtRest = 1 << 15,
    ForcedAtClampedLowerStop = 1 << 16,
    ForcedAtUpperStop = 1 << 17,
    /// <summary>
    /// 7 &lt;&lt; 15 covers bits 15 to 17, the three ForcedAt flags combined, so a single mask
    /// tests for any forced state.
    /// </summary>
    Forced = 7 << 15,
		GyroscopicEffectEnabled = 1 << 18,
    IntoLowerStop = 1 << 19,
    IntoUpperStop = 1 << 20
  }
}
