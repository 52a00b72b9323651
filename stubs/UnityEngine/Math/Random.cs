// Stands in for the Unity engine's Random: a seeded System.Random underneath.
namespace UnityEngine
{
	public static partial class Random
	{
		static System.Random s_Random = new System.Random();

		// Called by the stand-in's reset between runs, so each run draws the same sequence.
		internal static void Reset() { s_Random = new System.Random(0); }

		// max is excluded; an empty range gives min, a reversed one a number in (max, min].
		public static int Range(int min, int max)
		{
			if (max > min) return s_Random.Next(min, max);
			if (max < min) return min - s_Random.Next(0, min - max);
			return min;
		}

		// max is included.
		public static float Range(float min, float max)
		{
			return min + (max - min) * (float)(s_Random.Next(0, 16777217) / 16777216.0);
		}
	}
}
