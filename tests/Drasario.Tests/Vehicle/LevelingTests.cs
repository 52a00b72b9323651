using System.IO;
using Drasario.Example;
using Drasario.Serialization;
using Drasario.Vehicle;
using UnityEngine;
using Xunit;

namespace Drasario.Tests.Vehicle
{
	public class LevelingTests
	{
		static float[] Levels(float level)
		{
			float[] levels = new float[17];
			for (int i = 0; i < levels.Length; i++) levels[i] = level;
			return levels;
		}

		// V11: a max-velocity model learns 100 + 200 level km/h from 6 samples, and answers the same once saved and loaded
		[Fact]
		public void MaxVelocityModelLearnsAndIsSavedAndLoaded()
		{
			var model = new LevelingMaxVelocityModel(new[] { 100f }, new[] { 300f });
			for (int i = 0; i <= 5; i++)
				Assert.True(model.TryAddData(Levels(i / 5f), new[] { 100f + 40f * i }));
			// a second sample at all levels 1 is refused
			Assert.False(model.TryAddData(Levels(1f), new[] { 250f }));
			model.Compute(1e-4f, 100, 20000);

			model.Level = 0f;
			Assert.Equal(100f, model.MaxVelocityInKmph);
			model.Level = 1f;
			Assert.Equal(300f, model.MaxVelocityInKmph);
			model.Level = 0.5f;
			Assert.InRange(model.MaxVelocityInKmph, 190f, 210f);

			var stream = new MemoryStream();
			var writer = new SerializationWriter(stream);
			model.Serialize(writer);
			writer.UpdateHeader();
			var loaded = new LevelingMaxVelocityModel(new SerializationReader(new MemoryStream(stream.ToArray())));
			loaded.Level = 0.5f;
			Assert.Equal(model.MaxVelocityInKmph, loaded.MaxVelocityInKmph);
			Assert.Equal(model.Error, loaded.Error);
		}
			static CarDynamics BuildCar()
		{
			EngineLoop.Reset();
			foreach (string axis in new[] { "Throttle", "Brake", "Steering", "HandBrake" }) Input.SetAxis(axis, 0f);
			return CarScene.Build(File.ReadAllBytes(CarScene.DescriptionPath), Vector3.zero);
		}

		// the engine's frames, paced as the example host paces them: the car's Update event lets the extractor
		// apply its settings and stop
		static void Run(BaseDataExtractor extractor)
		{
			extractor.Start(true);
			for (int frame = 0; extractor.IsStarted && frame < 200000; frame++)
			{
				EngineLoop.Step(1);
				System.Threading.Thread.Sleep(1);
			}
		}

		// V12: the car's telemetry from rest to 100 km/h and braking to a stop; the car is then put back
		[Fact]
		public void TelemetryTimesTheCarAndPutsItBack()
		{
			CarDynamics car = BuildCar();
			Vector3 position = car.Position;
			var telemetry = new TelemetryDataExtractor(car, false);
			Run(telemetry);
			Assert.True(telemetry.IsSuccess);
			Assert.InRange(telemetry.AccelerationData.TimeTo100Kmph, 5f, 30f);
			Assert.InRange(telemetry.AccelerationData.TimeTo60Mph, 3f, telemetry.AccelerationData.TimeTo100Kmph);
			Assert.InRange(telemetry.BrakingData.DistanceFrom100Kmph, 10f, 100f);
			Assert.Equal(position, car.Position);
		}

		// too few samples: without the uniform runs at levels 0 and 1, which bound its range, no model is trained;
		// Stop puts the car's settings back and Destroy leaves the shared LevelingData.Default whole
		[Fact]
		public void LevelingWithoutUniformRunsTrainsNoModel()
		{
			CarDynamics car = BuildCar();
			DynamicSettings settings = car.DynamicSettings;
			var leveling = new LevelingDataExtractor(car) { ExtractSequentialLevelingData = false, MaxRandomCombinationCount = 2 };
			leveling.TelemetryDataExtractor.MeasureOver100Kmph = false;
			Run(leveling);
			Assert.True(leveling.IsSuccess);
			Assert.Equal(2, leveling.LevelingData.Length);
			Assert.Equal(-1f, leveling.ModelComputationPercentage);
			Assert.Same(settings, car.DynamicSettings);
			leveling.Destroy();
			Assert.NotNull(LevelingData.Default.DynamicSettings);
		}

		// a braking distance from a made-up series of speeds and distances
		[Fact]
		public void BrakingDistanceIsTakenFromTheSpeedMarkToTheStop()
		{
			var braking = new TelemetryBrakingData();
			braking.Add(0f, 0f, 110f, 0f, 0f);
			braking.Add(0.5f, 0f, 90f, 0f, 10f);
			braking.Add(2f, 0f, 0f, 0f, 50f);
			Assert.Equal(45f, braking.DistanceFrom100Kmph, 4);
			Assert.Equal(-1f, braking.DistanceFrom200Kmph);
		}

		// LevelingDataRange: a record in another layout is reported outdated; the fallback reads it again from its start
		[Fact]
		public void OutdatedRangeIsReadAgainFromItsStart()
		{
			System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Drasario.Common.Utils).TypeHandle);
			var stream = new MemoryStream();
			var writer = new SerializationWriter(stream);
			new LevelingDataRange { StartMass = 1000f, EndMass = 1200f, StartInertiaTensorSize = new Vector3(1f, 2f, 3f) }.Serialize(writer);
			writer.UpdateHeader();
			var range = new LevelingDataRange();
			bool isOutdated;
			Assert.True(range.TryDeserialize(new SerializationReader(new MemoryStream(stream.ToArray())), out isOutdated));
			Assert.False(isOutdated);
			Assert.Equal(new Vector3(1f, 2f, 3f), range.StartInertiaTensorSize);

			// an older record of plain floats, without the inertia vectors
			stream = new MemoryStream();
			writer = new SerializationWriter(stream);
			for (int i = 0; i < 37; i++) writer.Write(1000f + 200f * i);
			writer.UpdateHeader();
			range = new LevelingDataRange();
			Assert.False(range.TryDeserialize(new SerializationReader(new MemoryStream(stream.ToArray())), out isOutdated));
			Assert.True(isOutdated);
			Assert.Equal(new[] { 1000f, 1200f }, new[] { range.StartMass, range.EndMass });
		}

		// MotionData: a saved sample loads into an instance made without measures
		[Fact]
		public void MotionDataLoadsIntoANewInstance()
		{
			var stream = new MemoryStream();
			var writer = new SerializationWriter(stream);
			new MotionData(new MotionMeasure(2f), new MotionMeasure(3f), 4f, 0.5f, 6f).Serialize(writer);
			writer.UpdateHeader();
			var data = new MotionData();
			data.Deserialize(new SerializationReader(new MemoryStream(stream.ToArray())));
			Assert.Equal((2f, 3f, 6f), (data.LoadedEngineMeasure.ElapsedTime, data.MaxBrakingMeasure.ElapsedTime, data.MaxLateralAcceleration));
		}

		// MotionInterpolator: the path integrates the previous velocity and ends on the next motion
		[Fact]
		public void InterpolatorEndsOnItsTarget()
		{
			var previous = new CarMotion { Position = Vector3.zero, Rotation = Quaternion.identity, Velocity = new Vector3(0f, 0f, 1f) };
			var next = new CarMotion { Position = new Vector3(0f, 0f, 1.2f), Rotation = Quaternion.AngleAxis(90f, Vector3.up), Velocity = new Vector3(0f, 0f, 1f) };
			var interpolator = new MotionInterpolator(8, 0.25f);
			interpolator.Initialize(4, previous, next);
			BaseMotion motion = new CarMotion();
			interpolator.Lerp(0f, ref motion);
			Assert.Equal(0.3f, motion.Position.z, 4);
			interpolator.Lerp(0.5f, ref motion);
			Assert.Equal(0.75f, motion.Position.z, 4);
			interpolator.Lerp(1f, ref motion);
			Assert.Equal(1.2f, motion.Position.z, 4);
			Quaternion a = next.Rotation, b = motion.Rotation;
			Assert.Equal(1f, System.Math.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w), 4);
		}
	}
}
