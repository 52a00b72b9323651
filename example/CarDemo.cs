// Drives the small rear-wheel-drive car (V1) on a flat ground from an input script, and prints every half second
// the time, speed, engine rpm, gear and heading, with the events the car raises (gearbox and engine states).
//   example car [inputs file] [seconds]
// Each line of the inputs file is "time throttle brake steer [handbrake]": from that time on the engine's input
// axes hold these values (throttle, brake and hand brake in 0..1, steer in -1..1). '#' starts a comment.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using Drasario.Vehicle;

namespace Drasario.Example
{
	public static class CarDemo
	{
		static float s_Start;

		public static int Run(string[] args)
		{
			string script = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "data", "car-inputs.txt");
			List<float[]> steps = CarScene.Read(script);
			float seconds = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : steps[steps.Count - 1][0] + 5f;

			CarDynamics car = CarScene.Build(File.ReadAllBytes(CarScene.DescriptionPath), Vector3.zero);
			car.FxEventHandler += Print;
			Console.WriteLine("car " + car.Mass.ToString("0") + " kg, " + car.DriveMode + ", " + steps.Count + " input steps from " + script);
			Console.WriteLine("    time   km/h    rpm  gear  heading");

			s_Start = Time.time;
			CarScene.Drive(steps, seconds, time => string.Format(CultureInfo.InvariantCulture, "  {0,6:0.00} {1,6:0.0} {2,6:0} {3,5} {4,8:0.0}",
				time, car.LongitudinalVelocity * Drasario.Common.Constants.MpsToKmph, car.Engine.Rpm, CarScene.Gear(car.GearBox.RatioId), CarScene.Heading(car.transform)));
			return 0;
		}

		static void Print(object sender, BaseEventArgs e)
		{
			GearBoxEventArgs gearBox = e as GearBoxEventArgs;
			if (gearBox != null && gearBox.HasStateChanged)
				Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  {0,6:0.00}  event: gearbox {1}, gear {2}", Time.time - s_Start, gearBox.State, CarScene.Gear(((Dynamics)sender).GearBox.RatioId)));
			EngineEventArgs engine = e as EngineEventArgs;
			if (engine != null && engine.HasStateChanged)
				Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  {0,6:0.00}  event: engine {1}", Time.time - s_Start, engine.State));
		}
	}
}
