// Replays and rewind (V4, V5): records the drive of the car job (an input script) in the keyframe and the
// determinist modes, plays each replay back on a second car and prints the largest gap between the recorded and
// the replayed positions, with the replay's duration, size and tables; then drives again, rewinds two seconds
// and prints where the car stands and how it goes on.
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
			List<float[]> steps = Read(script);
			float seconds = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : steps[steps.Count - 1][0] + 5f;
			byte[] description = File.ReadAllBytes(CarScene.DescriptionPath);
			Console.WriteLine("drive of " + seconds.ToString("0.0", CultureInfo.InvariantCulture) + " s from " + script);

			foreach (ReplayMode mode in new[] { ReplayMode.Keyframe, ReplayMode.Determinist })
			{
				// record: the writer is fed by the car's fixed steps
				EngineLoop.Reset();
				CarDynamics car = CarScene.Build(description, Vector3.zero);
				Dictionary<int, Vector3> recorded = Track(car);
				EngineLoop.Step(5);
				car.StartWritingReplay(mode, false);
				Drive(steps, seconds);
				byte[] replay;
				float duration;
				car.TryStopWritingReplay(out replay, out duration);
				Vector3 end = car.transform.position;

				// play back on a second car, until the replay stops
				EngineLoop.Reset();
				Input.SetAxis("Throttle", 0f); Input.SetAxis("Brake", 0f); Input.SetAxis("Steering", 0f); Input.SetAxis("HandBrake", 0f);
				CarDynamics player = CarScene.Build(description, new Vector3(20f, 0f, 0f), 90f);
				Dictionary<int, Vector3> replayed = Track(player);
				bool isStopped = false;
				player.ReplayEventHandler += (sender, eventType) => { if (eventType == Drasario.Vehicle.EventType.ReplayStop) isStopped = true; };
				EngineLoop.Step(5);
				player.StartReadingReplay(replay, false, false);
				int frames = 0;
				while (!isStopped && frames++ < (int)((seconds + 5f) * 60f)) EngineLoop.Step(1);

				float gap = 0f;
				int compared = 0;
				foreach (KeyValuePair<int, Vector3> frame in replayed)
				{
					Vector3 position;
					if (!recorded.TryGetValue(frame.Key, out position)) continue;
					gap = Mathf.Max(gap, (position - frame.Value).magnitude);
					compared++;
				}
				Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
					"{0,-11} replay: {1} bytes, duration {2:0.00} s; played back {3} ({4:0.00} s), {5} frames compared, largest gap {6:0.000} m",
					mode, replay.Length, duration, isStopped ? "to ReplayStop" : "NOT stopped", frames / 60f, compared, gap));
				Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
					"            recorded end {0}, replayed end {1}, checkpoint frames [{2}]", Format(end), Format(player.transform.position),
					string.Join(", ", BaseReplayReader.ReadCheckpointFrameCounts(replay))));
				if (mode == ReplayMode.Keyframe)
				{
					float[] distances = KeyframeReplayReader.ReadRacingLineDistances(replay);
					Console.WriteLine("            racing line distances: " + distances.Length + " values, one a frame");
				}
			}

			// rewind: drive, take the car back two seconds along its snapshots, and go on from there
			{
				EngineLoop.Reset();
				CarDynamics car = CarScene.Build(description, Vector3.zero);
				Dictionary<int, Vector3> recorded = Track(car);
				EngineLoop.Step(5);
				car.StartWritingReplay(ReplayMode.Keyframe, false);
				float driven = Mathf.Min(seconds, 10f);
				Drive(steps, driven);
				int frameCount = (int)car.FrameCount;
				Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "rewind      at {0:0.00} s (frame {1}) the car stands at {2}, {3:0.0} km/h",
					car.FrameCount * Time.fixedDeltaTime, frameCount, Format(car.transform.position), car.LongitudinalVelocity * 3.6f));
				car.IsRewinding = true;
				bool isRewound = car.TryRewind(-2f);
				car.IsRewinding = false;
				EngineLoop.Step(1);
				Vector3 before;
				recorded.TryGetValue((int)car.FrameCount, out before);
				Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "            rewound {0} 2 s: at {1:0.00} s (frame {2}) the car stands at {3}, {4:0.0} km/h; it stood at {5} then",
					isRewound ? "by" : "NOT", car.FrameCount * Time.fixedDeltaTime, (int)car.FrameCount, Format(car.transform.position), car.LongitudinalVelocity * 3.6f, Format(before)));
				EngineLoop.Step(60);
				Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "            a second on: at {0:0.00} s the car stands at {1}, {2:0.0} km/h",
					car.FrameCount * Time.fixedDeltaTime, Format(car.transform.position), car.LongitudinalVelocity * 3.6f));
			}
			return 0;
		}

		// the car's position after each of its fixed steps, by frame count
		static Dictionary<int, Vector3> Track(CarDynamics car)
		{
			Dictionary<int, Vector3> positions = new Dictionary<int, Vector3>();
			car.EventHandler += (sender, eventType) =>
			{
				if (eventType == Drasario.Vehicle.EventType.ValidFixedUpdate) positions[(int)car.FrameCount] = car.Position;
			};
			return positions;
		}

		// the input script on the engine's axes, frame by frame
		static void Drive(List<float[]> steps, float seconds)
		{
			float start = Time.time;
			int next = 0;
			while (Time.time - start <= seconds)
			{
				for (; next < steps.Count && steps[next][0] <= Time.time - start; next++)
				{
					float[] step = steps[next];
					Input.SetAxis("Throttle", step[1]);
					Input.SetAxis("Brake", step[2]);
					Input.SetAxis("Steering", step[3]);
					Input.SetAxis("HandBrake", step.Length > 4 ? step[4] : 0f);
				}
				EngineLoop.Step(1);
			}
		}

		static string Format(Vector3 v)
		{
			return string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", v.x, v.y, v.z);
		}

		static List<float[]> Read(string path)
		{
			List<float[]> steps = new List<float[]>();
			foreach (string line in File.ReadAllLines(path))
			{
				string text = line.Split('#')[0].Trim();
				if (text.Length == 0) continue;
				steps.Add(Array.ConvertAll(text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries), v => float.Parse(v, CultureInfo.InvariantCulture)));
			}
			return steps;
		}
	}
}
