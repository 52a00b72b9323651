/*
 * A single steering control bit flag, Damped, at bit zero.
 */
using System;

namespace Drasario.Vehicle
{
	[Flags]
	public enum SteeringControlFlag
	{
		Damped = 1 << 0
	}
}
