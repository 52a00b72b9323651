// Stands in for the Unity engine's Time: the clock EngineLoop advances frame by frame (no wall clock:
// realtimeSinceStartup is the unscaled time of the frames, so runs repeat exactly).
namespace UnityEngine
{
	public static partial class Time
	{
		internal static double s_Time;
		internal static double s_FixedTime;
		internal static double s_UnscaledTime;
		internal static float s_DeltaTime;
		internal static bool s_InFixedTimeStep;
		static float s_FixedDeltaTime = 0.02f;
		static float s_TimeScale = 1f;

		/// <summary>The time of the current frame, or of the current fixed step inside FixedUpdate.</summary>
		public static float time { get { return (float)s_CurrentTime; } }

		internal static double s_CurrentTime { get { return s_InFixedTimeStep ? s_FixedTime : s_Time; } }

		public static float deltaTime { get { return s_InFixedTimeStep ? s_FixedDeltaTime : s_DeltaTime; } }

		public static float fixedDeltaTime
		{
			get { return s_FixedDeltaTime; }
			set { s_FixedDeltaTime = value; }
		}

		public static float realtimeSinceStartup { get { return (float)s_UnscaledTime; } }

		public static float timeScale
		{
			get { return s_TimeScale; }
			set { s_TimeScale = value; }
		}

		public static int frameCount { get; internal set; }

		internal static void Reset()
		{
			s_Time = s_FixedTime = s_UnscaledTime = 0;
			s_DeltaTime = 0f;
			s_InFixedTimeStep = false;
			s_FixedDeltaTime = 0.02f;
			s_TimeScale = 1f;
			frameCount = 0;
		}
	}
}
