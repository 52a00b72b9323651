// Measures the small rear-wheel-drive car (V12): its telemetry (0-100 km/h and other times, braking distances);
// then (V11) runs the leveling data extractor over settings combinations of the car, which trains the max-velocity
// leveling model on what it measured, and prints the model's answers at three levels; then (V12) the motion data
// extractor's straight-line, curve and slope data at level 0 and 1.
//   example telemetry [random combinations, 8 if not given]
using System;
using System.Globalization;
using System.IO;
using UnityEngine;
using Drasario.Vehicle;

namespace Drasario.Example
{
	/// <summary>
	/// Run builds one car at the origin and takes three measurements of it in turn. Each extractor
	/// is set up through its properties, then started, then run to its end by Pump. Pump steps
	/// engine frames until IsStarted is false, and only after that are the results read. The
	/// leveling run also hands back the trained max-velocity model. RunMotion reads its level 0 and
	/// level 1 results back from the car's Start and End properties. Only a failed telemetry run
	/// ends Run (exit code 1); the other two runs print their success flag and carry on.
	/// </summary>
	public static class TelemetryDemo
	{
		public static int Run(string[] args)
		{
			// The default is eight random combinations. The argument is parsed with the invariant
			// culture, and an argument that is not a number throws.
			int randomCombinations = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 8;

			// The description is read from disk here, so a missing file throws before anything is
			// measured.
			CarDynamics car = CarScene.Build(File.ReadAllBytes(CarScene.DescriptionPath), Vector3.zero);
			Console.WriteLine("car " + car.Mass.ToString("0") + " kg, " + car.DriveMode + ", level coefficient " + F(car.LevelCoefficient)
				+ ", speed cap " + F(car.StartMaxVelocityInKmph) + "-" + F(car.EndMaxVelocityInKmph) + " km/h");

			// telemetry: full throttle from rest until the speed holds, then full braking to a stop
			TelemetryDataExtractor telemetry = new TelemetryDataExtractor(car, true);
			// The 60 s limit is also named in the max-velocity line printed below, so changing one
			// means changing the other.
			telemetry.MaxMeasureTime = 60f;
			DateTime start = DateTime.Now;
			// This is taken before the measure so that a later line can tell whether the car was
			// put back where it started.
			Vector3 position = car.Position;
			// The measure runs over the frames that Pump steps. AccelerationData and BrakingData
			// are read only once IsStarted has gone false.
			telemetry.Start(true);
			Pump(() => telemetry.IsStarted);
			if (!telemetry.IsSuccess)
			{
				Console.WriteLine("telemetry failed");
				return 1;
			}
			TelemetryAccelerationData acceleration = telemetry.AccelerationData;
			TelemetryBrakingData braking = telemetry.BrakingData;
			// This is wall-clock time, and it includes the 1 ms sleep that Pump adds after every
			// frame.
			Console.WriteLine("telemetry (" + F((float)(DateTime.Now - start).TotalSeconds) + " s of computing)");
			Console.WriteLine("  0-100 km/h " + F(acceleration.TimeTo100Kmph) + " s, 0-60 mph " + F(acceleration.TimeTo60Mph) + " s, 0-200 km/h " + F(acceleration.TimeTo200Kmph) + " s");
			Console.WriteLine("  250 m " + F(acceleration.TimeTo250m) + " s, 400 m " + F(acceleration.TimeTo400m) + " s, quarter mile " + F(acceleration.TimeToQuarterMile) + " s, 1 km " + F(acceleration.TimeTo1Km) + " s");
			Console.WriteLine("  max velocity within the 60 s of the measure " + F(acceleration.MaxVelocityInKmph) + " km/h");
			Console.WriteLine("  braking from 200 km/h " + F(braking.DistanceFrom200Kmph) + " m, from 100 km/h " + F(braking.DistanceFrom100Kmph) + " m, from 60 mph " + F(braking.DistanceFrom60Mph) + " m, from 50 km/h " + F(braking.DistanceFrom50Kmph) + " m");
			Console.WriteLine("  then the car is put back: " + (car.Position == position ? "at its starting point" : "moved to " + car.Position) + ", level coefficient " + F(car.LevelCoefficient));

			// leveling: the uniform levels, each level alone, then random combinations; the max-velocity model learns from them
			LevelingDataExtractor leveling = new LevelingDataExtractor(car);
			// Every setting is given before Start. The 60 s limit is set again here, on the
			// telemetry extractor that the leveling extractor exposes.
			leveling.MaxRandomCombinationCount = randomCombinations;
			leveling.TelemetryDataExtractor.MaxMeasureTime = 60f;
			leveling.ModelComputationMinIterationCount = 1000;
			leveling.ModelComputationMaxIterationCount = 20000;
			start = DateTime.Now;
			leveling.Start(true);
			Pump(() => leveling.IsStarted);
			LevelingData[] data = leveling.LevelingData;
			Console.WriteLine("leveling: " + data.Length + " combinations measured (" + F((float)(DateTime.Now - start).TotalSeconds) + " s of computing), success " + leveling.IsSuccess);
			// At most the first four entries are printed, and only those that exist: with 2
			// combinations measured, only data[0] and data[1] appear.
			foreach (int i in new[] { 0, 1, 2, 3 })
			{
				if (i < data.Length)
					Console.WriteLine("  all levels " + F(data[i].DynamicSettings.Level) + ": max " + F(data[i].MaxVelocityInKmph) + " km/h, 0-100 km/h " + F(data[i].TimeTo100Kmph) + " s, braking from 100 km/h " + F(data[i].BrakingDistanceFrom100Kmph) + " m");
			}
			LevelingMaxVelocityModel model = leveling.LevelingMaxVelocityModel;
			Console.WriteLine("max-velocity model: error " + model.Error.ToString("0.######", CultureInfo.InvariantCulture) + " after " + model.IterationCount + " epochs");
			// Level is set before MaxVelocityInKmph is read, so each line shows the model's answer
			// for that level. The loop leaves the model at level 1.
			foreach (float level in new[] { 0f, 0.5f, 1f })
			{
				model.Level = level;
				Console.WriteLine("  level " + F(level) + ": " + F(model.MaxVelocityInKmph) + " km/h");
			}
			// Both extractors are destroyed before the motion run, which uses the same car.
			leveling.Destroy();
			telemetry.Destroy();

			RunMotion(car);
			return 0;
		}

		static void RunMotion(CarDynamics car)
		{
			MotionDataExtractor extractor = new MotionDataExtractor(car);
			extractor.VelocityStepCount = 4;
			extractor.SteeringAngleStepCount = 3;
			extractor.SlopeStepCount = 4;
			extractor.MaxVelocityVariationToMeasure = 0.005f;
			DateTime start = DateTime.Now;
			extractor.Start(true);
			// level 0, then level 1
			Pump(() => extractor.IsStarted);
			Console.WriteLine("motion data (" + F((float)(DateTime.Now - start).TotalSeconds) + " s of computing), success " + extractor.IsSuccess);
			// The figures are read from the car, not from the extractor, once Pump has returned.
			Print("level 0", car.StartStraightLineMotionData, car.StartCurveMaxVelocityData, car.StartSlopeMaxVelocityData);
			Print("level 1", car.EndStraightLineMotionData, car.EndCurveMaxVelocityData, car.EndSlopeMaxVelocityData);
			extractor.Destroy();
		}

		static void Print(string level, LinearMotionData[] straight, AnimationCurve curve, AnimationCurve slope)
		{
			// If any piece is missing, the whole level is skipped without a message, so a failed
			// run shows only the success flag printed above.
			if (straight == null || curve == null || slope == null)
				return;
			Console.WriteLine("  " + level + ", straight line:");
			foreach (LinearMotionData data in straight)
				Console.WriteLine("    at " + F(data.LongitudinalVelocity * Drasario.Common.Constants.MpsToKmph) + " km/h: engine " + F(data.LoadedEngineMeasure.LongitudinalAcceleration) + " m/s2, braking " + F(data.MaxBrakingMeasure.LongitudinalAcceleration) + " m/s2, coasting " + F(data.UnloadedEngineDeceleration) + " m/s2");
			string curves = "";
			for (int i = 0; i < curve.length; i++)
				curves += (i > 0 ? ", " : "") + "radius " + F(1f / curve[i].time) + " m " + F(curve[i].value * Drasario.Common.Constants.MpsToKmph) + " km/h";
			Console.WriteLine("    max velocity in curves: " + curves);
			// Only the first and last slope keys are printed, with the key count in brackets.
			Console.WriteLine("    max velocity on slopes: " + F(slope[0].value * Drasario.Common.Constants.MpsToKmph) + " km/h at slope " + slope[0].time.ToString("0.###", CultureInfo.InvariantCulture)
				+ " .. " + F(slope[slope.length - 1].value * Drasario.Common.Constants.MpsToKmph) + " km/h at slope " + slope[slope.length - 1].time.ToString("0.###", CultureInfo.InvariantCulture) + " (" + slope.length + " keys)");
		}

		// the engine's frames, whose Update event lets the extractors apply settings and stop
		static void Pump(Func<bool> isRunning)
		{
			// The condition is tested before each frame, so a run that has already finished steps
			// no frames. There is no frame limit: the loop lasts as long as the extractor stays
			// started.
			while (isRunning())
			{
				EngineLoop.Step(1);
				System.Threading.Thread.Sleep(1);
			}
		}

		static string F(float value)
		{
			// At most two decimals in the invariant culture: 3.14159 gives "3.14", 12.5 gives
			// "12.5" and 5 gives "5".
			return value.ToString("0.##", CultureInfo.InvariantCulture);
		}
	}
}
