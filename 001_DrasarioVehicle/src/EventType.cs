/*
 * Enumerates the events raised across the vehicle code, grouped by source. The groups are dynamics
 * lifecycle and update phases, racing line and checkpoints, replay, rewinder, effects, powertrain
 * and collisions, context start, AI jumping, landing and wrong way, AI racing line, and AI panel.
 * Invalid comes first, so it is zero and the default value. Count ends the list.
 */
namespace Drasario.Vehicle
{
  public enum EventType
  {
    // Dynamics.
    Invalid,
    FrequencyUpdated,
    Reset,
    Awake,
    MotionInitialized,
    Start,
    Restart,
    Stop,
    Update,
    ValidUpdate,
    FixedUpdate,
    ValidFixedUpdate,
    PreSimulate,
    PostSimulate,

    // Racing line.
    CheckpointCrossed,
    StartBuildingRacingLine,
    BuildingRacingLineCompleted,
    StopBuildingRacingLine,

    // Replay.
    ReplayInitialized,
    ReplayMotionRead,
    ReplayMotionLockedRead,
    ReplayStop,
    ReplayRestart,

    // Rewinder.
    StartRewinding,
    Rewind,
    Forward,
    StopRewinding,

    // FX.
    StartFxEvents,
    StopFxEvents,

    // Powertrain.
    Aero, // Mixer.
    Collision,
    Engine,
    GearBox,
    OnRoadSide,
    Skid,

    // Dynamics context.
    StartContext,

    // AI.
    JumpAhead,
    StartJumping,
    StopJumping,
    StartLanding,
    StopLanding,
    TurnAhead,
    WrongWayStart,
    WrongWayStop,

    // Ai racing line.
    LeaveMainWay,
    RecoverMainWay,

    // Ai panel.
    BlockCrossed,

    // Count.
    Count
  }
}
