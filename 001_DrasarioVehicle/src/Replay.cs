/*
 * Creates serialization writers over in-memory streams and defines a packed layout for a replay
 * frame's control state in a BitVector32. The sections are chained so each starts after the
 * previous one. Motion locked, engine pedal and braking pedal take one bit each (bits 0 to 2),
 * steering takes 12 bits (3 to 14) and colliding takes one bit (15).
 */
using Drasario.Serialization;

namespace Drasario.Vehicle
{
	public static class Replay
	{
		internal static SerializationWriter CreateWriterInstance(int capacity, bool allowUpdateHeader = true, int length = -1)
		{
			Drasario.Serialization.Serialization.SetEnvironmentVariables();
			// A MemoryStream created with a capacity grows as needed.
			return new SerializationWriter(new System.IO.MemoryStream(capacity), allowUpdateHeader, length);
		}

		internal static SerializationWriter CreateWriterInstance(byte[] buffer, bool allowUpdateHeader = true, int length = -1)
		{
			Drasario.Serialization.Serialization.SetEnvironmentVariables();
			// A MemoryStream over a given buffer cannot grow, so writes past its length throw
			// NotSupportedException.
			return new SerializationWriter(new System.IO.MemoryStream(buffer), allowUpdateHeader, length);
		}

		internal static readonly int Version = 2;
		internal static readonly System.Collections.Specialized.BitVector32.Section MotionLockedMask = System.Collections.Specialized.BitVector32.CreateSection(1);
		internal static readonly System.Collections.Specialized.BitVector32.Section EnginePedalPositionMask = System.Collections.Specialized.BitVector32.CreateSection(1, MotionLockedMask);
		internal static readonly System.Collections.Specialized.BitVector32.Section BrakingControlPedalPositionMask = System.Collections.Specialized.BitVector32.CreateSection(1, EnginePedalPositionMask);
		/// <summary>
		/// Steering values are stored in the range 0..4095.
		/// </summary>
		internal static readonly short SteeringControlMaxPosition = 4095; //4096 levels means 12 bits
		internal static readonly System.Collections.Specialized.BitVector32.Section SteeringControlPositionMask = System.Collections.Specialized.BitVector32.CreateSection(SteeringControlMaxPosition, BrakingControlPedalPositionMask);
		internal static readonly System.Collections.Specialized.BitVector32.Section CollidingMask = System.Collections.Specialized.BitVector32.CreateSection(1, SteeringControlPositionMask);
		internal static int RewinderMaxFrameCount = 700;
	}
}
