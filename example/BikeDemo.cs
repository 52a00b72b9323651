// Rides the motorcycle (V2) on a flat ground from an input script, as the car example drives the car, and prints every
// half second the time, speed, engine rpm, gear, lean and heading.
//   example bike [inputs file] [seconds]
//   example bike description [output file]    makes 001_DrasarioVehicle/data/motorcycle.bytes
// The inputs file is read as the car's: "time throttle brake steer" per line, from that time on.
// The motorcycle's GameObject is laid out as MotorCycleDynamics and TwoWheelElement look for it: the hot spots H_WheelF
// and H_WheelR and the wheels WheelF and WheelR (each with a Stator and its Rotor mesh) as children of the body, and
// the Bundle whose merged mesh sizes the collider.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using Drasario.Vehicle;

namespace Drasario.Example
{
	public static class BikeDemo
	{
		// a 600 cc road bike with its rider: 1.4 m wheelbase, wheels of 0.3 m radius, the body's origin 0.5 m above the
		// ground and its box of 0.5 x 0.3 x 1.8 m above that (the collider spans the box and the origin), so the
		// collider stays clear of the ground up to a lean of about 50 degrees
		const float WheelBase = 1.4f, WheelRadius = 0.3f, OriginHeight = 0.5f;
		static readonly Vector3 BodySize = new Vector3(0.5f, 0.3f, 1.8f);

		public static string DescriptionPath { get { return Path.Combine(AppContext.BaseDirectory, "data", "motorcycle.bytes"); } }

		public static int Run(string[] args)
		{
			if (args.Length > 0 && args[0] == "description") return MakeDescription(args.Length > 1 ? args[1] : "motorcycle.bytes");

			string script = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "data", "bike-inputs.txt");
			List<float[]> steps = CarScene.Read(script);
			float seconds = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : steps[steps.Count - 1][0] + 5f;

			MotorCycleDynamics bike = Build(File.ReadAllBytes(DescriptionPath), Vector3.zero);
			Console.WriteLine("motorcycle " + bike.Mass.ToString("0") + " kg, " + steps.Count + " input steps from " + script);
			Console.WriteLine("    time   km/h    rpm  gear  lean deg  heading");

			CarScene.Drive(steps, seconds, time => string.Format(CultureInfo.InvariantCulture, "  {0,6:0.00} {1,6:0.0} {2,6:0} {3,5} {4,9:0.0} {5,8:0.0}",
				time, bike.LongitudinalVelocity * Drasario.Common.Constants.MpsToKmph, bike.Engine.Rpm, CarScene.Gear(bike.GearBox.RatioId), Lean(bike), CarScene.Heading(bike.transform)));
			return 0;
		}

		/// <summary>The lean in degrees, positive to the right: the body's right axis below the horizon.</summary>
		public static float Lean(Dynamics bike)
		{
			return -Mathf.Asin(Mathf.Clamp(bike.transform.right.y, -1f, 1f)) * Mathf.Rad2Deg;
		}

		/// <summary>Ground, and the motorcycle tuned from the description, started by one frame and set on the ground at
		/// position (its origin above it), heading degrees about up, driven by the engine's input axes.</summary>
		public static MotorCycleDynamics Build(byte[] description, Vector3 position, float heading = 0f)
		{
			return CarScene.Build(() => BuildBike(), description, position + OriginHeight * Vector3.up, heading);
		}

		/// <summary>The motorcycle's GameObject at the origin, untuned.</summary>
		public static MotorCycleDynamics BuildBike(string name = "Motorcycle")
		{
			GameObject bike = new GameObject(name);
			bike.AddComponent<Rigidbody>();
			GameObject bundle = CarScene.Child(bike, "Bundle", Vector3.zero);
			CarScene.AddMesh(CarScene.Child(bundle, "MergedMesh Car_osp_Bike_RES", Vector3.zero), new Bounds(new Vector3(0f, 0.5f * BodySize.y, 0f), BodySize));
			foreach (string wheel in new[] { "F", "R" })
			{
				Vector3 hotSpot = new Vector3(0f, WheelRadius - OriginHeight, wheel == "F" ? 0.5f * WheelBase : -0.5f * WheelBase);
				CarScene.Child(bike, "H_Wheel" + wheel, hotSpot);
				GameObject stator = CarScene.Child(CarScene.Child(bike, "Wheel" + wheel, hotSpot), "Stator", Vector3.zero);
				CarScene.AddMesh(CarScene.Child(stator, "Rotor_RES", Vector3.zero), new Bounds(Vector3.zero, new Vector3(0.18f, 2f * WheelRadius, 2f * WheelRadius)));
			}
			return bike.AddComponent<MotorCycleDynamics>();
		}

		#region Description

		static int MakeDescription(string path)
		{
			CarScene.BuildGround();
			MotorCycleDynamics bike = BuildBike();
			bike.Initialize(false);
			byte[] description = Make(bike);
			File.WriteAllBytes(path, description);
			Console.WriteLine("wrote " + path + " (" + description.Length + " bytes)");
			return 0;
		}

		/// <summary>The motorcycle's tuning, given to its parts as the car's is, then written by GetCompressedDescriptionContent.</summary>
		public static byte[] Make(MotorCycleDynamics bike)
		{
			// body: 200 to 190 kg with the rider, top speed 220 to 230 km/h, reverse to -10 km/h
			bike.Mode = DynamicsMode.Dynamic;
			bike.ActivationTime = 0.2f;
			bike.DeactivationTime = 0.2f;
			bike.AntiPitchCoefficient = 0.3f;
			bike.AntiRollCoefficient = 0f;
			bike.StartMass = 200f;
			bike.EndMass = 190f;
			bike.StartInertiaTensorSize = new Vector3(0.5f, 1.2f, 1.8f);
			bike.EndInertiaTensorSize = new Vector3(0.5f, 1.2f, 1.7f);
			bike.MinVelocityInKmph = -10f;
			bike.StartMaxVelocityInKmph = 220f;
			bike.EndMaxVelocityInKmph = 230f;

			// engine: 600 cc, 65 N.m at 9000 rpm, idle 1300, red line 11500, cut at 12000 rpm
			Engine engine = bike.Engine;
			engine.RotorInertia = 0.05f;
			engine.DriveShaftAnchor.Ratio = 1f;
			CarScene.Curve(engine.StarterTorqueCurve, 0f, 30f, 1300f, 0f);
			CarScene.Curve(engine.NoThrottleTorqueCurve, 0f, 0f, 1500f, -6f, 12000f, -20f);
			CarScene.Curve(engine.TorqueCurve, 1500f, 35f, 5000f, 50f, 9000f, 65f, 11000f, 60f, 12000f, 50f);
			CarScene.Curve(engine.LowRpmTorqueCurve, 1500f, 0f, 4000f, 5f, 7000f, 0f);
			engine.StartLowRpmTorqueCurveScale = 0f;
			engine.EndLowRpmTorqueCurveScale = 1f;
			CarScene.Curve(engine.HighRpmTorqueCurve, 8000f, 0f, 10000f, 6f, 12000f, 4f);
			engine.StartHighRpmTorqueCurveScale = 0f;
			engine.EndHighRpmTorqueCurveScale = 1f;
			engine.DecelerationInRpmPerSecond = -6000f;
			engine.AccelerationInRpmPerSecond = 10000f;
			engine.IdleRpm = 1300f;
			engine.RedLineInRpm = 11500f;
			engine.MaxRpm = 12000f;
			engine.StartRpmOffset = 0f;
			engine.EndRpmOffset = 500f;
			engine.StartingTime = 0.5f;
			engine.StallingTime = 1f;
			engine.LimiterTime = 0.1f;

			// automatic clutch and five-speed automatic gearbox, the final ratio holding the primary and chain drives
			Clutch clutch = bike.Clutch;
			clutch.IsAutomatic = true;
			CarScene.SetField(clutch, "_inertiaArray", new float[] { 0.01f, 0.01f });
			clutch.EngagingTime = 0.3f;
			clutch.DisengagingTime = 0.1f;
			GearBox gearBox = bike.GearBox;
			CarScene.SetField(gearBox, "_type", GearBoxType.Automatic);
			CarScene.SetField(gearBox, "_gearInertiaArray", new float[] { 0.005f, 0.005f, 0.005f });
			gearBox.StartEfficiency = 0.9f;
			gearBox.EndEfficiency = 0.95f;
			gearBox.ReverseRatio = -3f;
			gearBox.FirstRatio = 2.6f;
			gearBox.SecondRatio = 1.9f;
			gearBox.ThirdRatio = 1.5f;
			gearBox.FourthRatio = 1.25f;
			gearBox.FifthRatio = 1.05f;
			gearBox.FinalRatio = 5f;
			gearBox.StartShiftTimeDown = 0.2f;
			gearBox.EndShiftTimeDown = 0.15f;
			gearBox.StartShiftTimeUp = 0.2f;
			gearBox.EndShiftTimeUp = 0.15f;
			gearBox.ReverseTime = 1f;
			gearBox.AutoShiftDownCoefficient = 0.8f;
			gearBox.AutoShiftUpCoefficient = 0.8f;
			gearBox.MinRatioId = GearBoxRatio.Reverse;
			gearBox.MaxRatioId = GearBoxRatio.Fifth;

			// wheels: the rear one driven by the drive train, the front one free, both braking
			foreach (Wheel wheel in bike.GetWheels())
			{
				wheel.SetDirection(true);
				wheel.AxleShaftAnchor.Ratio = 1f;
				wheel.DrivenCoefficient = wheel.IsDriven ? 1f : 0f;
				wheel.Mass = 12f;
				wheel.IsBrakingControlEnabled = true;
				wheel.BrakingSlipRatio = -0.15f;
				wheel.FrictionImpulsesCombination = 1f;
				wheel.SpringStiffnessAtRest = 9000f;
				wheel.SpringStiffnessBias = 0f;
				wheel.BumpDamping = 1000f;
				wheel.ReboundDamping = 1200f;
				wheel.MaxDamperVelocity = 1.5f;
				wheel.MaxDamperForce = 3000f;
				wheel.LowerStop = -0.15f;
				wheel.UpperStop = 0.1f;
			}

			// braking aids and steering: 30 degrees at rest down to 3 at 200 km/h
			BrakingControl brakingControl = bike.BrakingControl;
			brakingControl.IsAbsControlEnabled = true;
			brakingControl.AbsControlVelocityActivationInKmph = 10f;
			CarScene.Curve(brakingControl.AbsControlSlipRatioCurve, 0f, -0.12f, 200f, -0.08f);
			CarScene.Curve(brakingControl.HandBrakeSlipRatioCurve, 0f, -1f, 200f, -1f);
			CarScene.Curve(brakingControl.TractionControlSlipRatioCurve, 0f, 0.15f, 200f, 0.1f);
			CarScene.Curve(bike.SteeringControl.MaxAngleInDegCurve, 0f, 30f, 50f, 10f, 100f, 5f, 200f, 3f);

			bike.NormalContext.ActivationTime = 0.1f;
			bike.NormalContext.DeactivationTime = 0.1f;
			bike.AirContext.AngularDamping = 500f;
			CarScene.Curve(bike.AirContext.ExtraGravityCoefficientCurve, 0f, 0.2f, 200f, 0.5f);
			bike.CollisionInvolvingHeroContext.AngularDamping = 500f;

			return bike.GetCompressedDescriptionContent();
		}

		#endregion
	}
}
