using System;

namespace Drasario.Common
{
	/// <summary>
	/// Flags used to turn on/off clamping on a <see cref="Damper"/>.
	/// </summary>
	[Flags]
	public enum DamperFlag
	{
		/// <summary>
		/// Powers of two so flags can be combined with bitwise or.
		/// </summary>
		AccelerationClamped		= 1,
		VelocityControlled 		= 2,
		VelocityClamped 		= 4
	}
}
