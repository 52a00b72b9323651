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
		internal static float s_UnscaledDeltaTime;
		internal static float s_SmoothDeltaTime;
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

		public static float fixedTime { get { return (float)s_FixedTime; } }

		public static float unscaledTime { get { return (float)s_UnscaledTime; } }

		public static float unscaledDeltaTime { get { return s_UnscaledDeltaTime; } }

		public static float realtimeSinceStartup { get { return (float)s_UnscaledTime; } }

		public static float smoothDeltaTime { get { return s_SmoothDeltaTime; } }

		public static float timeScale
		{
			get { return s_TimeScale; }
			set { s_TimeScale = value; }
		}

		public static int frameCount { get; internal set; }

		public static bool inFixedTimeStep { get { return s_InFixedTimeStep; } }

		internal static void Reset()
		{
			s_Time = s_FixedTime = s_UnscaledTime = 0;
			s_DeltaTime = s_UnscaledDeltaTime = s_SmoothDeltaTime = 0f;
			s_InFixedTimeStep = false;
			s_FixedDeltaTime = 0.02f;
			s_TimeScale = 1f;
			frameCount = 0;
		}
	}
}
