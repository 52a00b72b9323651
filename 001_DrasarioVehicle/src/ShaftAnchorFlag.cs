/*
 * Shaft anchor bit flags: settings updated at bit one, output velocity controlled at bit two.
 */
using System;

namespace Drasario.Vehicle
{
	// Shaft anchor.
	[Flags]
	public enum ShaftAnchorFlag
	{
		#region Constants
		SettingsUpdated = 1 << 1,
    OutputVelocityControlled = 1 << 2
    #endregion
	}
}
