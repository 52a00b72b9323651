/*
 * Holds thirty-two per-dynamics state bits, one at each position from 0 to 31. They cover
 * automation, brain and hero states, visibility, jumping and landing, obstacles and turns ahead,
 * and the previous, current and next motion locks. They also cover two simulation-simplification
 * levels and the forced wheel states.
 */
using System;

namespace Drasario.Vehicle
{
  [Flags]
  public enum DynamicsFlag
  {
    // Every Dynamics.
    Initialized = 1 << 0,
    Automatic = 1 << 1,
    BrainEnabled = 1 << 2,
    DataExtracted = 1 << 3,
    Free = 1 << 4,
    FxEventsRaised = 1 << 5,
    GamePaused = 1 << 6,
    Hero = 1 << 7,
    Hidden = 1 << 8,
    JumpAhead = 1 << 9,
    Jumping = 1 << 10,
    Landing = 1 << 11,
    MotionAppliedToPhysX = 1 << 12,
    MotionLockedPreviousUpdate = 1 << 13,
    MotionLocked = 1 << 14,
    MotionLockedNextUpdate = 1 << 15,
    MotionValid = 1 << 16,
    MovingSlowly = 1 << 17,
    MovingVerySlowly = 1 << 18,
    ObstacleAhead = 1 << 19,
    ObstacleBehind = 1 << 20,
    SimulationSimplified = 1 << 21,
    SimulationVerySimplified = 1 << 22,
    StartContextDisabled = 1 << 23,
    StateLocked = 1 << 24,
    SteeringControlReversible = 1 << 25,
    TimeScaleLocked = 1 << 26,
    TurnAhead = 1 << 27,
    VisibilityChanged = 1 << 28,
    WheelsForcedAtRest = 1 << 29,
    WheelsForcedAtClampedLowerStop = 1 << 30,
    /// <summary>
    /// 1 &lt;&lt; 31 sets the sign bit of the int underlying type, so this member is negative and
    /// all 32 bits are now taken.
    /// </summary>
    WheelsForcedAtUpperStop = 1 << 31,
  }
}
