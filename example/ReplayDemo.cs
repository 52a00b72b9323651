// Replays and rewind (V4, V5): records the drive of the car job (an input script) in the keyframe and the
// determinist modes, plays each replay back on a second car and prints the largest gap between the recorded and
// the replayed positions, with the replay's duration, size and tables; then drives again, rewinds two seconds
// and prints where the car stands and how it goes on with the script from there.
//   example replay [inputs file] [seconds]
// The inputs file is the one of the car job ("time throttle brake steer [handbrake]" a line).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using Drasario.Vehicle;

namespace Drasario.Example
{
	public static class ReplayDemo
	{
		public static int Run(string[] args)
		{
			string script = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "data", "car-inputs.txt");
			List<float[]> steps = CarScene.Read(script);
			float seconds = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : steps[steps.Count - 1][0] + 5f;
			byte[] description = File.ReadAllBytes(CarScene.DescriptionPath);
			Console.WriteLine("drive of " + seconds.ToString("0.0", CultureInfo.InvariantCulture) + " s from " + script);

			foreach (ReplayMode mode in new[] { ReplayMode.Keyframe, ReplayMode.Determinist })
			{
				// record: the car's fixed steps feed the writer (a few frames after building, as the game starts
				// recording a car already on the ground)
				EngineLoop.Reset();
				CarDynamics car = CarScene.Build(description, Vector3.zero);
				Dictionary<int, Vector3> recorded = Track(car);
				EngineLoop.Step(5);
				car.StartWritingReplay(mode, false);
				CarScene.Drive(steps, seconds);
				byte[] replay;
				float duration;
				car.TryStopWritingReplay(out replay, out duration);
				Vector3 end = car.Position;

				// play back on a second car, put elsewhere, until the replay stops
				EngineLoop.Reset();
				CarScene.SetInputs(new float[5]);
				CarDynamics player = CarScene.Build(description, new Vector3(20f, 0f, 0f), 90f);
				Dictionary<int, Vector3> replayed = Track(player);
				int stops = 0;
				Vector3 stop = Vector3.zero;
				player.ReplayEventHandler += (sender, eventType) =>
				{
					if (eventType == Drasario.Vehicle.EventType.ReplayStop) { stops++; stop = player.Position; }
				};
				EngineLoop.Step(5);
				player.StartReadingReplay(replay, false, false);
				float playedFor = PlayUntilStop(ref stops, seconds + 5f);

				// keyframes hold the pose at the start of the step that wrote them, so the replayed pose of a frame
				// is the recorded one of the frame before; the determinist replay simulates the same step again.
				// Its pedals are on or off: the gap is also given up to the first partial press of the script
				int lag = mode == ReplayMode.Keyframe ? 1 : 0, partial = PartialPedalFrame(steps);
				float gap = 0f, gapBeforePartial = 0f;
				int compared = 0;
				foreach (KeyValuePair<int, Vector3> frame in replayed)
				{
					Vector3 position;
					if (!recorded.TryGetValue(frame.Key - lag, out position)) continue;
					gap = Mathf.Max(gap, (position - frame.Value).magnitude);
					if (frame.Key < partial) gapBeforePartial = gap;
					compared++;
				}
				Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} replay: {1} bytes, duration {2:0.00} s", mode, replay.Length, duration));
				Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
					"  played back on a second car {0} after {1:0.00} s: largest gap {2:0.000} m over {3} frames; ends at {4}, the recorded car at {5}",
					stops > 0 ? "to ReplayStop" : "NOT stopped", playedFor, gap, compared, Format(stop), Format(end)));
				if (mode == ReplayMode.Determinist && partial != int.MaxValue)
					Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  largest gap before the script's first partial pedal press at {0:0.00} s (replayed as released): {1:0.000} m",
						partial * Time.fixedDeltaTime, gapBeforePartial));
				Console.WriteLine("  checkpoint frames read back: [" + string.Join(", ", BaseReplayReader.ReadCheckpointFrameCounts(replay)) + "] (no racing line, no checkpoints)");
				if (mode == ReplayMode.Keyframe)
				{
					Console.WriteLine("  racing line distances read back: " + KeyframeReplayReader.ReadRacingLineDistances(replay).Length + " values, one a frame (no racing line: all "
						+ player.RacingLineDistance.ToString(CultureInfo.InvariantCulture) + ")");
					// played again from the start at half speed
					player.ReplayReaderTimeScale = 0.5f;
					player.RestartReadingReplay(false);
					playedFor = PlayUntilStop(ref stops, 2f * seconds + 5f);
					Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  restarted at time scale 0.5: {0} after {1:0.00} s, ends at {2}",
						stops > 1 ? "ReplayStop" : "NOT stopped", playedFor, Format(stop)));
				}
			}

			// rewind: drive while recording, take the car back two seconds along its snapshots, and go on from there
			{
				EngineLoop.Reset();
				CarDynamics car = CarScene.Build(description, Vector3.zero);
				Dictionary<int, Vector3> recorded = Track(car);
				EngineLoop.Step(5);
				car.StartWritingReplay(ReplayMode.Keyframe, false);
				CarScene.Drive(steps, Mathf.Clamp(seconds, 3f, 10f));
				Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "rewind: at {0:0.00} s the car stands at {1}, {2:0.0} km/h",
					car.FrameCount * Time.fixedDeltaTime, Format(car.Position), car.LongitudinalVelocity * Drasario.Common.Constants.MpsToKmph));
				car.IsRewinding = true;
				bool isRewound = car.TryRewind(-2f);
				car.IsRewinding = false;
				// a snapshot is taken as the step's data is written, before its simulation: the pose the step
				// started from, which the recorded car had at the frame before
				int frame = (int)car.FrameCount;
				Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  {0} two seconds back, at frame {1}: it stands at {2}, {3:0.0} km/h (recorded then: {4})",
					isRewound ? "rewound" : "NOT rewound", frame, Format(car.Position), car.LongitudinalVelocity * Drasario.Common.Constants.MpsToKmph, Format(recorded[frame - 1])));
				// the script again from the rewound time: it goes the way it went
				Dictionary<int, Vector3> first = new Dictionary<int, Vector3>(recorded);
				CarScene.Drive(steps, 1f, null, frame * Time.fixedDeltaTime);
				Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  a second on, at frame {0}: it stands at {1} (the first time: {2})",
					(int)car.FrameCount, Format(car.Position), Format(first[(int)car.FrameCount - 1])));
			}
			return 0;
		}

		// steps frames until the replay has stopped once more, or for at most that many seconds; the seconds played
		static float PlayUntilStop(ref int stops, float seconds)
		{
			int before = stops, frames = 0;
			while (stops == before && frames++ < (int)(seconds / EngineLoop.FrameDeltaTime)) EngineLoop.Step(1);
			return frames * EngineLoop.FrameDeltaTime;
		}

		// the car's position after each of its fixed steps, by frame count (while it reads, if it has a replay)
		static Dictionary<int, Vector3> Track(CarDynamics car)
		{
			Dictionary<int, Vector3> positions = new Dictionary<int, Vector3>();
			car.EventHandler += (sender, eventType) =>
			{
				if (eventType == Drasario.Vehicle.EventType.ValidFixedUpdate && (!car.HasReplayReader || car.IsReadingReplay))
					positions[(int)car.FrameCount] = car.Position;
			};
			return positions;
		}

		// the fixed frame of the script's first throttle or brake between off and full (int.MaxValue if none)
		static int PartialPedalFrame(List<float[]> steps)
		{
			foreach (float[] step in steps)
				if ((step[1] > 0f && step[1] < 1f) || (step[2] > 0f && step[2] < 1f))
					return (int)(step[0] / Time.fixedDeltaTime);
			return int.MaxValue;
		}

		static string Format(Vector3 v)
		{
			return string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", v.x, v.y, v.z);
		}
	}
}
