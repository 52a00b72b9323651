using System;
using System.IO;
using System.Threading;
using Drasario.Example;
using Drasario.Vehicle;
using UnityEngine;
using Xunit;

namespace Drasario.Tests.Vehicle
{
	public class RacingTests
	{
		// a point at deg degrees about up from +x toward +z, r from the origin
		static Vector3 At(float deg, float r)
		{
			float t = deg * Mathf.Deg2Rad;
			return new Vector3(Mathf.Cos(t) * r, 0f, Mathf.Sin(t) * r);
		}

		// the line of the edges as the builder makes it, after its end event
		static RacingLine Build(Vector3[] lefts, Vector3[] rights, bool isClosed, out RacingLineBuilder builder)
		{
			builder = new RacingLineBuilder();
			for (int i = 0; i < lefts.Length; i++)
				builder.AddItem(i, 0f, 1, false, 0, lefts[i], 0f, rights[i], 0f, false);
			builder.IsClosed = isClosed;
			ManualResetEventSlim done = new ManualResetEventSlim();
			builder.EventHandler += (sender, e) => { if (e.Type != Drasario.Vehicle.EventType.StartBuildingRacingLine) done.Set(); };
			Assert.True(builder.TryStart());
			Assert.True(done.Wait(60000));
			return builder.RacingLine;
		}

		// a ring driven counter-clockwise (from +x toward +z), 24 blocks
		static RacingLine Ring(float inner, float outer)
		{
			Vector3[] lefts = new Vector3[24], rights = new Vector3[24];
			for (int i = 0; i < 24; i++)
			{
				lefts[i] = At(i * 15f, inner);
				rights[i] = At(i * 15f, outer);
			}
			RacingLineBuilder builder;
			return Build(lefts, rights, true, out builder);
		}

		// count checkpoints evenly round a ring of radius r, crossed along the ring, the first at 0 deg the start
		static Checkpoint[] Checkpoints(int count, float r)
		{
			Checkpoint[] checkpoints = new Checkpoint[count];
			for (int i = 0; i < count; i++)
			{
				Vector3 position = At(i * 360f / count, r), normal = At(i * 360f / count + 90f, 1f);
				checkpoints[i] = new Checkpoint(position, new Plane { normal = normal, distance = -Vector3.Dot(normal, position) }, i == 0, false, false);
			}
			return checkpoints;
		}

		// a car on the ring at deg, facing along it, with its analyzer on the line for one lap
		static CarDynamics Car(RacingLine line, Checkpoint[] checkpoints, float deg, float r)
		{
			EngineLoop.Reset();
			CarDynamics car = CarScene.Build(File.ReadAllBytes(CarScene.DescriptionPath), At(deg, r), -deg);
			car.Brain.CreateRacingLineAnalyzer(line, new RacingLine(), checkpoints, 1);
			car.SetTransform(At(deg, r), Quaternion.AngleAxis(-deg, Vector3.up), true, true);
			return car;
		}

		// puts the car there (facing along the ring, or back) and runs a frame
		static void MoveTo(CarDynamics car, float deg, float r, bool isFacingBack = false)
		{
			car.SetTransform(At(deg, r), Quaternion.AngleAxis(isFacingBack ? 180f - deg : -deg, Vector3.up), false, false);
			EngineLoop.Step(1);
		}

		// V6: the builder relaxes the line of a ring inside its edges, toward the inner one, and ends stopped
		[Fact]
		public void BuiltLineStaysInsideTheEdgesAndCutsToTheInside()
		{
			RacingLine line = Ring(45f, 55f);
			Assert.True(line.IsClosed);
			Assert.Equal(24, line.ItemCount);
			float radii = 0f;
			foreach (RacingLineItem item in line.Items)
			{
				Assert.True(item.LeftWidth >= 0f && item.RightWidth >= 0f);
				radii += item.Position.magnitude;
			}
			Assert.True(radii / 24f < 50f);
		}

		// an open track: a straight, a quarter turn of 30 m radius, a straight give one turn of about 90 deg;
		// the builder ends stopped, so it starts anew and raises one end event
		[Fact]
		public void OpenStraightAndQuarterTurnGiveOneTurnOfAbout90Degrees()
		{
			Vector3[] lefts = new Vector3[20], rights = new Vector3[20];
			for (int i = 0; i < 20; i++)
			{
				// 5 blocks along +z to the origin, 10 round the centre (30, 0, 0) to (30, 0, 30), 5 along +x
				float deg = (i - 5) * 10f;
				Vector3 centre = i < 5 ? new Vector3(0f, 0f, deg) : i < 15 ? new Vector3(30f, 0f, 0f) - At(-deg, 30f) : new Vector3(30f + deg - 90f, 0f, 30f);
				Vector3 right = i < 5 ? Vector3.right : i < 15 ? At(-deg, 1f) : new Vector3(0f, 0f, -1f);
				lefts[i] = centre - 5f * right;
				rights[i] = centre + 5f * right;
			}
			RacingLineBuilder builder;
			RacingLine line = Build(lefts, rights, false, out builder);
			Assert.False(line.IsClosed);
			Assert.Null(line.FirstItem.PreviousItem);
			RacingLineTurn[] turns;
			Assert.True(line.TryGetTurns(5f, 30f, 200f, out turns));
			Assert.Single(turns);
			Assert.InRange(turns[0].AngleInDeg, 80f, 100f);

			Assert.False(builder.IsStarted);
			int ends = 0;
			builder.EventHandler += (sender, e) => { if (e.Type != Drasario.Vehicle.EventType.StartBuildingRacingLine) Interlocked.Increment(ref ends); };
			Assert.True(builder.TryStart());
			SpinWait.SpinUntil(() => Volatile.Read(ref ends) > 0 && !builder.IsStarted, 60000);
			Thread.Sleep(200);
			Assert.Equal(1, ends);
		}

		// V7: a car moved round the ring: the distance along the line, where it is across the road, the
		// checkpoints and the lap through the car's events; turned round, it is on the wrong way
		[Fact]
		public void AnalyzerFollowsDistanceLateralLapAndWrongWay()
		{
			RacingLine line = Ring(45f, 55f);
			CarDynamics car = Car(line, Checkpoints(4, 50f), -20f, 50f);
			RacingLineAnalyzer analyzer = car.RacingLineAnalyzer;
			int crossed = 0, withoutPlane = 0;
			car.CheckpointCrossedEventHandler += (sender, e) => { crossed++; if (e.Checkpoint.normal == Vector3.zero) withoutPlane++; };
			bool wrongWay = false;
			analyzer.WrongWayEventHandler += (sender, type) => wrongWay |= type == Drasario.Vehicle.EventType.WrongWayStart;
			Assert.InRange(analyzer.MainDistance, -20f, -15f);

			for (float deg = -20f; deg <= 120f; deg++) MoveTo(car, deg, 53f);
			Assert.Equal(0.8f, analyzer.LateralCoefficient, 1);
			for (float deg = 120f; deg <= 365f; deg++) MoveTo(car, deg, 50f);
			Assert.InRange(analyzer.MainDistance, analyzer.RaceLapLength, analyzer.RaceLapLength + 8f);
			Assert.Equal(1, analyzer.RaceLapIndex);
			Assert.True(analyzer.IsRaceFinished);
			Assert.Equal(5, crossed);
			Assert.Equal(0, withoutPlane);

			for (float deg = 365f; deg >= 340f; deg--) MoveTo(car, deg, 50f, true);
			Assert.True(analyzer.IsOnWrongWay);
			Assert.True(wrongWay);
			// back over the start line: the lap is undone
			Assert.Equal(0, analyzer.RaceLapIndex);
		}

		// more checkpoints crossed than the car keeps ready for its events, with no one listening: the lap still counts
		[Fact]
		public void CheckpointsWithoutAListenerStillCountTheLap()
		{
			RacingLine line = Ring(45f, 55f);
			CarDynamics car = Car(line, Checkpoints(16, 50f), -20f, 50f);
			int failed = 0;
			Application.LogCallback count = (text, trace, type) => { if (text.Contains(nameof(car.RaiseCheckpointCrossedEvent))) failed++; };
			Application.logMessageReceived += count;
			for (float deg = -20f; deg <= 365f; deg++) MoveTo(car, deg, 50f);
			Application.logMessageReceived -= count;
			Assert.Equal((true, 0), (car.RacingLineAnalyzer.IsRaceFinished, failed));
		}

		// a course of a single start checkpoint: crossing it raises its event in lap 0
		[Fact]
		public void SingleStartCheckpointIsCrossedInLapZero()
		{
			CarDynamics car = Car(Ring(45f, 55f), Checkpoints(1, 50f), -20f, 50f);
			int crossed = 0;
			car.CheckpointCrossedEventHandler += (sender, e) => crossed++;
			for (float deg = -20f; deg <= 10f; deg++) MoveTo(car, deg, 50f);
			Assert.Equal((1, 0), (crossed, car.RacingLineAnalyzer.RaceLapIndex));
		}

		// V8: the brain drives the car a lap of a small ring (40 m radius, 12 m wide), never leaving the road, from the
		// motion data of its description
		[Fact]
		public void BrainDrivesALapOfASmallRingWithoutLeavingIt()
		{
			RacingLine line = Ring(34f, 46f);
			CarDynamics car = Car(line, Checkpoints(3, 40f), -15f, 40f);
			car.IsHero = false;
			car.IsAutomatic = true;
			RacingLineAnalyzer analyzer = car.RacingLineAnalyzer;
			int frames = 0;
			while (!analyzer.IsRaceFinished && frames++ < 60 * 40)
			{
				EngineLoop.Step(1);
				Assert.InRange(analyzer.LateralCoefficient, 0f, 1f);
			}
			Assert.True(analyzer.IsRaceFinished);
			Assert.True(car.LongitudinalVelocity * 3.6f > 40f);
		}

		// a car put off the road, past the outer edge: the nearest item's width to that side comes with the
		// lateral deviation
		[Fact]
		public void CarOffTheRoadGetsTheWidthOfThatSide()
		{
			RacingLine line = Ring(45f, 65f);
			RacingLineAnalyzer analyzer = new RacingLineAnalyzer(line, new RacingLine());
			analyzer.Initialize(At(7f, 68f), At(97f, 1f), false, true);
			Assert.Equal(1f, analyzer.LateralCoefficient);
			Assert.Equal(1f, analyzer.LateralDeviationCoefficient);
			Assert.Equal(analyzer.NearestItem.EffectiveRightWidth, analyzer.SignedWidth, 3);
			Assert.True(analyzer.SignedWidth > 0f);
		}

		// a checkpoint missed: across the infield past checkpoints 1 and 2, then round over the start: no lap
		[Fact]
		public void MissedCheckpointCountsNoLap()
		{
			RacingLine line = Ring(45f, 55f);
			CarDynamics car = Car(line, Checkpoints(4, 50f), -20f, 50f);
			RacingLineAnalyzer analyzer = car.RacingLineAnalyzer;
			for (float deg = -20f; deg <= 10f; deg++) MoveTo(car, deg, 50f);
			Assert.Equal(1, analyzer.NextCheckpointIndex);
			// straight across the infield to 190 deg, 50 m from checkpoint 1 where it crosses its plane
			Vector3 from = At(10f, 50f), to = At(190f, 50f);
			for (float t = 0f; t <= 1f; t += 0.01f)
			{
				car.SetTransform(Vector3.Lerp(from, to, t), Quaternion.AngleAxis(-100f, Vector3.up), false, false);
				EngineLoop.Step(1);
			}
			for (float deg = 190f; deg <= 365f; deg++) MoveTo(car, deg, 50f);
			Assert.Equal(1, analyzer.NextCheckpointIndex);
			Assert.Equal(0, analyzer.RaceLapIndex);
			Assert.False(analyzer.IsRaceFinished);
		}
	}
}
