using System.Collections.Generic;
using System.IO;
using System.Threading;
using Drasario.Example;
using Drasario.Serialization;
using Drasario.Vehicle;
using UnityEngine;
using Xunit;

namespace Drasario.Tests.Vehicle
{
	public class ReplayTests
	{
		// a car on the ground, a few frames on, its position after each fixed step kept by frame count
		static CarDynamics Car(Vector3 position, out Dictionary<int, Vector3> track)
		{
			EngineLoop.Reset();
			Inputs(0f, 0f);
			CarDynamics car = CarScene.Build(File.ReadAllBytes(CarScene.DescriptionPath), position);
			Dictionary<int, Vector3> positions = track = new Dictionary<int, Vector3>();
			car.EventHandler += (sender, type) => { if (type == Drasario.Vehicle.EventType.ValidFixedUpdate) positions[(int)car.FrameCount] = car.Position; };
			EngineLoop.Step(5);
			return car;
		}

		static void Inputs(float throttle, float steer)
		{
			Input.SetAxis("Throttle", throttle);
			Input.SetAxis("Brake", 0f);
			Input.SetAxis("Steering", steer);
			Input.SetAxis("HandBrake", 0f);
		}

		// 2 s of full throttle turning, recorded; a checkpoint crossed at frame 50 as the racing line analyzer reports it
		static byte[] Record(ReplayMode mode, out Dictionary<int, Vector3> recorded, out Vector3 end)
		{
			CarDynamics car = Car(Vector3.zero, out recorded);
			car.StartWritingReplay(mode, false);
			Inputs(1f, 0.3f);
			while (car.FrameCount < 50f) EngineLoop.Step(1);
			Assert.True(car.ReplayWriter.TryAddCheckpoint(1, 10f));
			EngineLoop.Step(60);
			byte[] replay;
			float duration;
			Assert.True(car.TryStopWritingReplay(out replay, out duration));
			Assert.Equal(2f, duration, 2);
			end = car.Position;
			return replay;
		}

		// played on a second car put elsewhere until ReplayStop: its positions by frame count, and where it stopped
		static Dictionary<int, Vector3> Play(byte[] replay, out CarDynamics car, out Vector3 end)
		{
			Dictionary<int, Vector3> played;
			CarDynamics player = car = Car(new Vector3(30f, 0f, 30f), out played);
			int stops = 0, frames = 0;
			Vector3 stop = Vector3.zero;
			car.ReplayEventHandler += (sender, type) => { if (type == Drasario.Vehicle.EventType.ReplayStop) { stops++; stop = player.Position; } };
			car.StartReadingReplay(replay, false, false);
			Assert.True(car.IsReadingKeyframeReplay || car.IsReadingDeterministReplay);
			while (stops == 0 && frames++ < 200) EngineLoop.Step(1);
			Assert.Equal(1, stops);
			end = stop;
			return played;
		}

		// V4: a drive recorded in both modes plays back on a second car along the recorded path (keyframes give the
		// pose a step started from: one frame behind); the checkpoint and racing line tables read back; Full records nothing
		[Fact]
		public void RecordedDrivePlaysBackAlongItsPathAndTablesReadBack()
		{
			Dictionary<int, Vector3> recorded;
			CarDynamics car;
			Vector3 end, stop;
			byte[] replay = Record(ReplayMode.Keyframe, out recorded, out end);
			Assert.Equal(new[] { 50f }, BaseReplayReader.ReadCheckpointFrameCounts(replay));
			Assert.Equal(101, KeyframeReplayReader.ReadRacingLineDistances(replay).Length);
			Dictionary<int, Vector3> played = Play(replay, out car, out stop);
			for (int frame = 2; frame < 100; frame++)
				Assert.True((played[frame] - recorded[frame - 1]).magnitude < 0.1f, "frame " + frame);
			Assert.True((stop - end).magnitude < 1e-3f);

			// TimeScale: half speed takes twice the frames; Restart plays it again from the start
			car.ReplayReaderTimeScale = 0.5f;
			car.RestartReadingReplay(false);
			EngineLoop.Step(60);
			Assert.True((car.Position - recorded[25]).magnitude < 0.05f);

			replay = Record(ReplayMode.Determinist, out recorded, out end);
			played = Play(replay, out car, out stop);
			for (int frame = 1; frame <= 100; frame++)
				Assert.True((played[frame] - recorded[frame]).magnitude < 0.2f, "frame " + frame);

			car.StartWritingReplay(ReplayMode.Full, false);
			Assert.False(car.HasReplayWriter);
		}

		// V5: a car recording on a straight line crosses the start line; rewound two seconds it stands where its
		// snapshot was, before the line, with its analyzer's checkpoints as they were then (the indexes -1 before
		// the start came back as 255); driven on, it crosses the line again
		[Fact]
		public void RewindReturnsToAnEarlierSnapshotAndGoesOnFromThere()
		{
			RacingLineBuilder builder = new RacingLineBuilder();
			for (int i = 0; i < 12; i++)
				builder.AddItem(i, 0f, 1, false, 0, new Vector3(-6f, 0f, 20f * i - 40f), 0f, new Vector3(6f, 0f, 20f * i - 40f), 0f, false);
			ManualResetEventSlim done = new ManualResetEventSlim();
			builder.EventHandler += (sender, e) => { if (e.Type != Drasario.Vehicle.EventType.StartBuildingRacingLine) done.Set(); };
			Assert.True(builder.TryStart());
			Assert.True(done.Wait(60000));
			Checkpoint start = new Checkpoint(Vector3.zero, new Plane { normal = Vector3.forward, distance = 0f }, true, false, false);
			Checkpoint end = new Checkpoint(new Vector3(0f, 0f, 150f), new Plane { normal = Vector3.forward, distance = -150f }, false, false, false);

			Dictionary<int, Vector3> recorded;
			CarDynamics car = Car(new Vector3(0f, 0f, -20f), out recorded);
			RacingLineAnalyzer analyzer = car.Brain.CreateRacingLineAnalyzer(builder.RacingLine, new RacingLine(), new[] { start, end }, 1);
			car.SetTransform(new Vector3(0f, 0f, -20f), Quaternion.identity, true, true);
			car.StartWritingReplay(ReplayMode.Keyframe, false);
			Inputs(1f, 0f);
			while (analyzer.FarthestCheckpointCrossedIndex < 0 && car.FrameCount < 500f) EngineLoop.Step(1);
			EngineLoop.Step(12);
			Assert.Equal(0, analyzer.PreviousCheckpointIndex);

			car.IsRewinding = true;
			Assert.True(car.TryRewind(-2f));
			car.IsRewinding = false;
			// a snapshot holds the pose its step started from: the recorded one of the frame before
			Assert.True((recorded[(int)car.FrameCount - 1] - car.Position).magnitude < 0.01f);
			Assert.True(car.Position.z < 0f);
			Assert.Equal(-1, analyzer.PreviousCheckpointIndex);
			Assert.Equal(-1, analyzer.FarthestCheckpointCrossedIndex);

			EngineLoop.Step(150);
			Assert.Equal(0, analyzer.FarthestCheckpointCrossedIndex);
		}

		// an empty replay, and one of an unknown mode, are refused: the car has no reader
		[Fact]
		public void EmptyOrUnknownReplayIsRefused()
		{
			Dictionary<int, Vector3> track;
			CarDynamics car = Car(Vector3.zero, out track);
			car.StartReadingReplay(new byte[0], false, false);
			Assert.False(car.HasReplayReader);
			car.StartReadingReplay(new byte[] { 13, 0, 0, 0, 7, 2, 0, 0, 0, 0, 0, 0, 0, 17, 0, 0, 0 }, false, false);
			Assert.False(car.HasReplayReader);
		}

		// a version 1 replay keeps its checkpoint frames as ints: they read back as floats
		[Fact]
		public void Version1CheckpointFramesReadBackAsFloats()
		{
			SerializationWriter writer = Replay.CreateWriterInstance(64);
			writer.Write((byte)ReplayMode.Keyframe);
			writer.Write(1);
			writer.Write(0.5f);
			writer.Write(17);
			writer.Write(2);
			writer.Write(10);
			writer.Write(20);
			Assert.Equal(new[] { 10f, 20f }, BaseReplayReader.ReadCheckpointFrameCounts(((MemoryStream)writer.BaseStream).ToArray()));
		}

		// the ring keeps at most 4 of 5 snapshots, the oldest dropped; rewinding to the first of them and stopping
		// drops those after it
		[Fact]
		public void RewinderRingWrapsAndStopKeepsUpToTheChosenSnapshot()
		{
			Rewinder rewinder = new Rewinder(64, 5, null);
			for (int i = 0; i < 10; i++)
			{
				rewinder.Writer.Write(i);
				rewinder.WriteData();
			}
			Assert.Equal(4, rewinder.DataCount);
			rewinder.StartRewinding();
			byte[] data;
			int offset;
			Assert.True(rewinder.TryRewind(0, out data, out offset));
			Assert.Equal(-3, offset);
			SerializationReader reader = new SerializationReader(new byte[64]);
			reader.Initialize(data);
			Assert.Equal(6, reader.ReadInt32());
			rewinder.StopRewinding();
			Assert.Equal(1, rewinder.DataCount);
		}
	}
}
