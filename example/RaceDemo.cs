// A race of the AI driver (V6, V7, V8): reads a closed track (edge points and checkpoints, a text file), builds
// its racing line with RacingLineBuilder (relaxed by RacingLineOptimizer), puts an AI car on it (Dynamics makes
// the Brain, whose pedals and steering go through the car's automatic control) and runs it for some laps; prints
// the line's length and turns, then every second the car's distance, lap, checkpoints crossed and speed.
//   example race [track file] [laps]
//   example race --wrong-way [track file]    a car driven by inputs turns round: the wrong-way event
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Drasario.Vehicle;

namespace Drasario.Example
{
	public static class RaceDemo
	{
		/// <summary>A track as the file gives it.</summary>
		public class Track
		{
			public readonly List<Vector3> Lefts = new List<Vector3>(), Rights = new List<Vector3>();
			public readonly List<Checkpoint> Checkpoints = new List<Checkpoint>();
			public bool IsClosed;
			public Vector3 Grid;
			public float Heading;
		}

		public static string DefaultTrackPath { get { return Path.Combine(AppContext.BaseDirectory, "data", "oval-track.txt"); } }

		public static int Run(string[] args)
		{
			bool wrongWay = args.Length > 0 && args[0] == "--wrong-way";
			if (wrongWay) args = args[1..];
			string path = args.Length > 0 ? args[0] : DefaultTrackPath;
			int laps = args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 2;

			Track track = ReadTrack(path);
			// the line to drive the other way is built at the same time, on its own builder
			Task<RacingLine> reversedLine = Task.Run(() => BuildRacingLine(track, true));
			RacingLine line = BuildRacingLine(track, false);
			if (line == null || reversedLine.Result == null)
			{
				Console.WriteLine("the racing line could not be built");
				return 1;
			}
			Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "track {0}: {1} blocks, {2}, {3} checkpoints",
				Path.GetFileName(path), track.Lefts.Count, track.IsClosed ? "closed" : "open", track.Checkpoints.Count));
			Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "racing line: {0} items, length {1:0.0} m, centre line {2:0.0} m",
				line.ItemCount, Length(line), CentreLength(track)));
			RacingLineTurn[] turns;
			// turns of at least 30 deg over 5 m, made of segments of less than 100 m radius (up to the line's last item)
			line.TryGetTurns(5f, 30f, 100f, out turns);
			foreach (RacingLineTurn turn in turns)
				Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  turn at block {0,2}: {1,6:0.0} deg over {2,5:0.0} m, mean radius {3:0.0} m",
					turn.FirstItem.BlockIndex, turn.AngleInDeg, turn.Length, turn.Length / Mathf.Abs(turn.AngleInDeg * Mathf.Deg2Rad)));

			if (wrongWay)
				return RunWrongWay(track, line, reversedLine.Result);

			CarDynamics car = BuildAiCar(track, line, reversedLine.Result, laps, File.ReadAllBytes(CarScene.DescriptionPath));
			RacingLineAnalyzer analyzer = car.RacingLineAnalyzer;
			int crossed = 0;
			car.CheckpointCrossedEventHandler += (sender, e) =>
			{
				crossed++;
				Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  {0,6:0.00}  checkpoint {1} crossed{2}{3}", e.Time, e.CheckpointIndex % track.Checkpoints.Count,
					e.IsLapFinished ? ", lap " + e.RaceLapIndex + " finished" : "", e.IsRaceFinished ? ", race finished" : ""));
			};
			analyzer.WrongWayEventHandler += (sender, type) => Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  {0,6:0.00}  event: {1}", Time.time, type));
			Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "AI car on the grid at ({0}, {1}), {2} laps of {3:0.0} m", track.Grid.x, track.Grid.z, laps, analyzer.RaceLapLength));
			Console.WriteLine("    time  distance  lap  checkpoints   km/h  (brain's max)  lateral  wall");
			float start = Time.time, nextPrint = 0f, maxTime = 120f * laps;
			while (!analyzer.IsRaceFinished && Time.time - start < maxTime)
			{
				if (Time.time - start >= nextPrint - 1e-4f)
				{
					Print(Time.time - start, analyzer, crossed, car);
					nextPrint += 1f;
				}
				EngineLoop.Step(1);
			}
			EngineLoop.Step(1);
			Print(Time.time - start, analyzer, crossed, car);
			Console.WriteLine(analyzer.IsRaceFinished ? "race finished" : "race not finished in " + maxTime + " s");
			return analyzer.IsRaceFinished ? 0 : 1;
		}

		/// <summary>A car driven by the input axes, as a player would: it pulls away, turns round on the track and
		/// drives back; its analyzer raises the wrong-way event.</summary>
		static int RunWrongWay(Track track, RacingLine line, RacingLine reversedLine)
		{
			CarDynamics car = CarScene.Build(File.ReadAllBytes(CarScene.DescriptionPath), track.Grid, track.Heading);
			RacingLineAnalyzer analyzer = car.Brain.CreateRacingLineAnalyzer(line, reversedLine, track.Checkpoints.ToArray(), 1);
			car.SetTransform(track.Grid, Quaternion.AngleAxis(track.Heading, Vector3.up), true, true);
			int events = 0;
			analyzer.WrongWayEventHandler += (sender, type) =>
			{
				events += type == Drasario.Vehicle.EventType.WrongWayStart ? 1 : 0;
				Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  {0,6:0.00}  event: {1}", Time.time, type));
			};
			Console.WriteLine("a car driven by inputs: throttle 0.4, steering full left until it faces back, then straight on");
			Console.WriteLine("    time  distance   km/h  heading  wrong way");
			float start = Time.time, nextPrint = 0f, turned = track.Heading + 180f;
			Input.SetAxis("Throttle", 0.4f);
			Input.SetAxis("Steering", -1f);
			while (Time.time - start < 12f)
			{
				if (Mathf.Abs(Mathf.Repeat(CarScene.Heading(car.transform) - turned + 180f, 360f) - 180f) < 10f)
					Input.SetAxis("Steering", 0f);
				if (Time.time - start >= nextPrint - 1e-4f)
				{
					Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  {0,6:0.0} {1,9:0.0} {2,6:0.0} {3,8:0.0}  {4}",
						Time.time - start, analyzer.MainDistance, car.LongitudinalVelocity * Drasario.Common.Constants.MpsToKmph, CarScene.Heading(car.transform), analyzer.IsOnWrongWay ? "yes" : "no"));
					nextPrint += 1f;
				}
				EngineLoop.Step(1);
			}
			Input.SetAxis("Throttle", 0f);
			Input.SetAxis("Steering", 0f);
			return events > 0 ? 0 : 1;
		}

		static void Print(float time, RacingLineAnalyzer analyzer, int crossed, Dynamics car)
		{
			Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  {0,6:0.0} {1,9:0.0} {2,4} {3,12} {4,6:0.0}  ({5,6:0.0})    {6,8:0.00} {7,5:0.0}",
				time, analyzer.MainDistance, Mathf.Min(analyzer.RaceLapIndex + 1, analyzer.RaceLapCount), crossed, car.LongitudinalVelocity * Drasario.Common.Constants.MpsToKmph,
				car.Brain.AnticipatedMaxVelocity * Drasario.Common.Constants.MpsToKmph, analyzer.LateralCoefficient, analyzer.GetMinWallDistance()));
		}

		/// <summary>An AI car on the track's grid: not the hero, the brain drives it along the line (IsAutomatic) from
		/// the motion data of its description, and its racing-line analyzer follows the race of the checkpoints for the laps.</summary>
		public static CarDynamics BuildAiCar(Track track, RacingLine line, RacingLine reversedLine, int laps, byte[] description)
		{
			CarDynamics car = CarScene.Build(description, track.Grid, track.Heading);
			car.IsHero = false;
			car.Brain.CreateRacingLineAnalyzer(line, reversedLine, track.Checkpoints.ToArray(), laps);
			// put on the grid again, as the game does once the race is set: the analyzer starts from there
			car.SetTransform(track.Grid, Quaternion.AngleAxis(track.Heading, Vector3.up), true, true);
			car.IsAutomatic = true;
			return car;
		}

		/// <summary>Reads a track file: "closed", "edge lx lz rx rz", "checkpoint x z nx nz" (the first is the start
		/// line), "grid x z heading"; '#' starts a comment.</summary>
		public static Track ReadTrack(string path)
		{
			Track track = new Track();
			foreach (string raw in File.ReadAllLines(path))
			{
				string[] words = raw.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
				if (words.Length == 0) continue;
				float[] v = Array.ConvertAll(words[1..], w => float.Parse(w, CultureInfo.InvariantCulture));
				switch (words[0])
				{
					case "closed": track.IsClosed = true; break;
					case "edge":
						track.Lefts.Add(new Vector3(v[0], 0f, v[1]));
						track.Rights.Add(new Vector3(v[2], 0f, v[3]));
						break;
					case "checkpoint":
						Vector3 position = new Vector3(v[0], 0f, v[1]), normal = new Vector3(v[2], 0f, v[3]).normalized;
						bool isStart = track.Checkpoints.Count == 0;
						Plane plane = new Plane { normal = normal, distance = -Vector3.Dot(normal, position) };
						track.Checkpoints.Add(new Checkpoint(position, plane, isStart, false, false));
						break;
					case "grid":
						track.Grid = new Vector3(v[0], 0f, v[1]);
						track.Heading = v[2];
						break;
					default: throw new InvalidDataException("unknown line in " + path + ": " + raw);
				}
			}
			return track;
		}

		/// <summary>The racing line of the track as the game builds it: one builder item per block, the builder's
		/// worker relaxes it and raises Completed (or Stop); null if it stopped. Reversed: the line to drive the
		/// track the other way.</summary>
		public static RacingLine BuildRacingLine(Track track, bool reversed)
		{
			RacingLineBuilder builder = new RacingLineBuilder();
			int count = track.Lefts.Count;
			for (int i = 0; i < count; i++)
			{
				int block = reversed ? count - 1 - i : i;
				// driven the other way, the right edge is on the left
				Vector3 left = reversed ? track.Rights[block] : track.Lefts[block];
				Vector3 right = reversed ? track.Lefts[block] : track.Rights[block];
				builder.AddItem(block, 0f, 1, false, 0, left, 0f, right, 0f, reversed);
			}
			builder.IsClosed = track.IsClosed;
			using (ManualResetEventSlim done = new ManualResetEventSlim())
			{
				builder.EventHandler += (sender, e) => { if (e.Type != Drasario.Vehicle.EventType.StartBuildingRacingLine) done.Set(); };
				if (!builder.TryStart() || !done.Wait(TimeSpan.FromMinutes(2)))
					return null;
			}
			return builder.IsCompleted ? builder.RacingLine : null;
		}

		/// <summary>The length of the line, closing segment included.</summary>
		public static float Length(RacingLine line)
		{
			float length = 0f;
			foreach (RacingLineItem item in line.Items) length += item.PositionOffsetToNextItemMagnitude;
			return length;
		}

		static float CentreLength(Track track)
		{
			float length = 0f;
			int count = track.Lefts.Count, last = track.IsClosed ? count : count - 1;
			for (int i = 0; i < last; i++)
			{
				int j = (i + 1) % count;
				length += (0.5f * (track.Lefts[j] + track.Rights[j] - track.Lefts[i] - track.Rights[i])).magnitude;
			}
			return length;
		}
	}
}
