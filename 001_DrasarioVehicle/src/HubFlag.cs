/*
 * Hub bit flags on bits two to nine: braking, ABS, handbrake and traction enables, angular
 * velocity control, and ground-contact states.
 */
using System;

namespace Drasario.Vehicle
{
	[Flags]
	public enum HubFlag
	{
		#region Constants
		BrakingControlEnabled = 1 << 2,
		AbsControlEnabled = 1 << 3,
		HandBrakeEnabled = 1 << 4,
		TractionControlEnabled = 1 << 5,
		AngularVelocityControlled = 1 << 6,
		OnGround = 1 << 7,
		OnAir = 1 << 8,
		FarFromGround = 1 << 9
    #endregion
  }
}
