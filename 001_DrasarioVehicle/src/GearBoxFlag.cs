using System;

namespace Drasario.Vehicle
{
  /// <summary>
  /// Bits 0 and 1 are unused here. The shifting-enabled bits gate each shift path separately, so
  /// clearing the wrong one can leave no path out of a gear.
  /// </summary>
  [Flags] //Careful : swap one operator with an other will create a lock.
  public enum GearBoxFlag
  {
    #region Constants
    Broken = 1 << 2,
    TypeLocked = 1 << 3,

    AutoReverseEnabled = 1 << 4, // Auto start on reverse gear.
    NeutralStateForced = 1 << 5, // Switch to neutral position automatically when low speed.
    ShiftingToReverseEnabled = 1 << 6, // Allow or not the shifting gear process from first gear to reverse.
    ShiftingToNeutralEnabled = 1 << 7, // Allow or not the shifting gear process from first or reverse gear to neutral.
    ShiftingToDriveEnabled = 1 << 8, // Allow or not the shifting gear process from neutral or reverse gear to drive (first gear).
    ShiftingDownEnabled = 1 << 9, // Allow or not the one step down shifting process by the idler shaft by driver only.
    ShiftingUpEnabled = 1 << 10, // Allow or not the one step up shifting process by the idler shaft by driver only.
    DeclutchForced = 1 << 11, // In manual : dissengage clutch at the end of shifting gear process.

    Cracking = 1 << 12, // Simulated engine gear cracking.
    ShiftingLocked = 1 << 13 // Lock simulated shifting process.
    #endregion
  }
}
