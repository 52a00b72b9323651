/*
 * Mechanism bit flags: Valid at bit zero, SettingsOutdated at bit one.
 */
using System;

namespace Drasario.Vehicle
{
	[Flags]
	public enum MechanismFlag
	{
		#region Constants
		Valid = 1 << 0,
		SettingsOutdated = 1 << 1
		#endregion
	}
}
