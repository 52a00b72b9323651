/*
 * Braking bit flags: Stopped, plus ABS and traction control, each either enabled or currently
 * applied.
 */
using System;

namespace Drasario.Vehicle
{
	[Flags]
	public enum BrakingControlFlag
	{
		#region Constants
		Stopped = 1 << 0,
    AbsControlEnabled = 1 << 1,
    AbsControlApplied = 1 << 2,
    TractionControlEnabled = 1 << 3,
    TractionControlApplied = 1 << 4
    #endregion
  }
}
