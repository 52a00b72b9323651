// Makes the description of the small rear-wheel-drive car (001_DrasarioVehicle/data/small-rwd-car.bytes) the way
// the game makes one: the car's parts are given their tuning, its motion data is measured (MotionDataExtractor), then
// GetCompressedDescriptionContent writes them.
//   example car-description [output file]
// The few tuning arrays that no member of the parts sets are set through their fields.
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using UnityEngine;
using Drasario.Vehicle;

namespace Drasario.Example
{
	public static class CarDescription
	{
		public static int Run(string[] args)
		{
			string path = args.Length > 0 ? args[0] : "small-rwd-car.bytes";
			CarDynamics car = CarScene.BuildCar("Tuning");
			// wheelbase, track, wheel radius, axle positions and the body's box come from the car's GameObjects
			car.Initialize(false);
			byte[] tuning = Make(car);
			UnityEngine.Object.Destroy(car.gameObject);
			// loaded by a car on the ground as the game loads one, which derives what the parts compute from the tuning
			// (the shafts' inertias and ratios along the drive train); then the game's tools measure its motion data
			// once, which the description keeps for the AI driver
			CarDynamics measured = CarScene.Build(tuning, Vector3.zero);
			if (!MeasureMotionData(measured))
			{
				Console.WriteLine("the motion data could not be measured");
				return 1;
			}
			// read back by a car that has not run, and written again: the file loads back the same
			CarDynamics copy = CarScene.BuildCar("Copy");
			bool isOutdated;
			copy.TryDeserializeDescription(measured.GetCompressedDescriptionContent(), out isOutdated);
			byte[] description = copy.GetCompressedDescriptionContent();
			File.WriteAllBytes(path, description);
			Console.WriteLine("wrote " + path + " (" + description.Length + " bytes)");
			return 0;
		}

		/// <summary>The motion data the Brain drives from (accelerations against speed, the top speed in a turn against
		/// its curvature, on a slope against the slope), measured by MotionDataExtractor at level 0, then at level 1,
		/// with its own step counts; it drives the car alone on its worker, Update moves it on.</summary>
		static bool MeasureMotionData(CarDynamics car)
		{
			Console.WriteLine("measuring the motion data with MotionDataExtractor (level 0, then level 1)");
			MotionDataExtractor extractor = new MotionDataExtractor(car);
			extractor.Start(true);
			while (extractor.IsStarted)
			{
				Thread.Sleep(50);
				extractor.Update();
			}
			bool isSuccess = extractor.IsSuccess;
			extractor.Destroy();
			if (!isSuccess)
				return false;
			LinearMotionData[] start = car.StartStraightLineMotionData, end = car.EndStraightLineMotionData;
			Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  top speed {0:0.0} km/h at level 0, {1:0.0} km/h at level 1; {2} straight-line steps, {3} curve keys, {4} slope keys",
				start[start.Length - 1].LongitudinalVelocity * Drasario.Common.Constants.MpsToKmph, end[end.Length - 1].LongitudinalVelocity * Drasario.Common.Constants.MpsToKmph, start.Length,
				car.StartCurveMaxVelocityData.length, car.StartSlopeMaxVelocityData.length));
			return true;
		}

		static byte[] Make(CarDynamics car)
		{
			// body: 1000 to 950 kg along the mass level; speed capped at 250 to 260 km/h, above the car's own top speed
			// (about 210 km/h, 235 km/h at level 1, where drag meets the engine's power below its cut); reverse to -30 km/h
			car.Mode = DynamicsMode.Dynamic;
			car.ActivationTime = 0.2f;
			car.DeactivationTime = 0.2f;
			car.AntiPitchCoefficient = 0.3f;
			car.AntiRollCoefficient = 0.3f;
			car.StartMass = 1000f;
			car.EndMass = 950f;
			car.StartInertiaTensorSize = new Vector3(1.65f, 1.1f, 3.8f);
			car.EndInertiaTensorSize = new Vector3(1.65f, 1.1f, 3.7f);
			car.MinVelocityInKmph = -30f;
			car.StartMaxVelocityInKmph = 250f;
			car.EndMaxVelocityInKmph = 260f;

			// engine: 1.6 l, 150 N.m at 4500 rpm, idle 900, red line 6500, cut at 7000 rpm
			Engine engine = car.Engine;
			engine.RotorInertia = 0.15f;
			engine.DriveShaftAnchor.Ratio = 1f;
			CarScene.Curve(engine.StarterTorqueCurve, 0f, 60f, 900f, 0f);
			CarScene.Curve(engine.NoThrottleTorqueCurve, 0f, 0f, 1000f, -12f, 7000f, -45f);
			CarScene.Curve(engine.TorqueCurve, 1000f, 110f, 2500f, 135f, 4500f, 150f, 6000f, 140f, 7000f, 115f);
			CarScene.Curve(engine.LowRpmTorqueCurve, 1000f, 0f, 3000f, 10f, 5000f, 0f);
			engine.StartLowRpmTorqueCurveScale = 0f;
			engine.EndLowRpmTorqueCurveScale = 1f;
			CarScene.Curve(engine.HighRpmTorqueCurve, 4000f, 0f, 6000f, 12f, 7000f, 8f);
			engine.StartHighRpmTorqueCurveScale = 0f;
			engine.EndHighRpmTorqueCurveScale = 1f;
			engine.DecelerationInRpmPerSecond = -4000f;
			engine.AccelerationInRpmPerSecond = 6000f;
			engine.IdleRpm = 900f;
			engine.RedLineInRpm = 6500f;
			engine.MaxRpm = 7000f;
			engine.StartRpmOffset = 0f;
			engine.EndRpmOffset = 500f;
			engine.StartingTime = 0.5f;
			engine.StallingTime = 1f;
			engine.LimiterTime = 0.1f;

			// automatic clutch and five-speed automatic gearbox
			Clutch clutch = car.Clutch;
			clutch.IsAutomatic = true;
			CarScene.SetField(clutch, "_inertiaArray", new float[] { 0.02f, 0.02f });
			clutch.EngagingTime = 0.3f;
			clutch.DisengagingTime = 0.1f;
			GearBox gearBox = car.GearBox;
			CarScene.SetField(gearBox, "_type", GearBoxType.Automatic);
			CarScene.SetField(gearBox, "_gearInertiaArray", new float[] { 0.01f, 0.01f, 0.01f });
			gearBox.StartEfficiency = 0.9f;
			gearBox.EndEfficiency = 0.95f;
			gearBox.ReverseRatio = -3.5f;
			gearBox.FirstRatio = 3.6f;
			gearBox.SecondRatio = 2.1f;
			gearBox.ThirdRatio = 1.4f;
			gearBox.FourthRatio = 1f;
			gearBox.FifthRatio = 0.8f;
			gearBox.FinalRatio = 4.1f;
			gearBox.StartShiftTimeDown = 0.4f;
			gearBox.EndShiftTimeDown = 0.25f;
			gearBox.StartShiftTimeUp = 0.4f;
			gearBox.EndShiftTimeUp = 0.25f;
			gearBox.ReverseTime = 1f;
			gearBox.AutoShiftDownCoefficient = 0.8f;
			gearBox.AutoShiftUpCoefficient = 0.8f;
			gearBox.MinRatioId = GearBoxRatio.Reverse;
			gearBox.MaxRatioId = GearBoxRatio.Fifth;

			// axles and wheels: 52 % of the weight on the front, hand brake on the rear
			FourWheelElement element = car.FourWheelElement;
			element.LoadDistribution = 0.52f;
			element.CenterOfMassLocalOffsetY = 0.5f;
			CarScene.SetField(element, "_frontWheelSteeringAngleArray", new float[2]);
			CarScene.SetField(element, "_frontWheelSteeringAngleOffsetArray", new float[2]);
			element.FrontAxleMass = 40f;
			element.RearAxleMass = 40f;
			element.FrontAxleSpringStiffnessAtRest = 30000f;
			element.RearAxleSpringStiffnessAtRest = 28000f;
			element.FrontAxleSpringStiffnessBias = 0.5f;
			element.RearAxleSpringStiffnessBias = 0.5f;
			element.FrontWheelBumpDamping = 2500f;
			element.FrontWheelReboundDamping = 3000f;
			element.RearWheelBumpDamping = 2300f;
			element.RearWheelReboundDamping = 2800f;
			element.FrontAxleLowerStop = -0.12f;
			element.FrontAxleUpperStop = 0.1f;
			element.RearAxleLowerStop = -0.12f;
			element.RearAxleUpperStop = 0.1f;
			foreach (Axle axle in new[] { element.FrontAxle, element.RearAxle })
			{
				axle.IsBrakingControlEnabled = true;
				axle.IsAbsControlEnabled = true;
				axle.IsHandBrakeEnabled = axle == element.RearAxle;
				foreach (Hub hub in new Hub[] { axle, axle.LeftWheel, axle.RightWheel })
				{
					hub.SetDirection(true);
					hub.AxleShaftAnchor.Ratio = 1f;
				}
				axle.FrictionImpulsesCombination = 1f;
				axle.MaxDamperVelocity = 1.5f;
				axle.MaxDamperForce = 6000f;
				// friction coefficient against slip angle in degrees, and against slip ratio
				CarScene.Curve(axle.LateralFrictionCurve, 0f, 1f, 6f, 1.15f, 20f, 1f, 90f, 0.8f);
				CarScene.Curve(axle.LongitudinalFrictionCurve, 0f, 1f, 0.1f, 1.15f, 0.3f, 1f, 1f, 0.8f);
				axle.StartLateralFrictionScale = 1f;
				axle.EndLateralFrictionScale = 1.1f;
				axle.StartLongitudinalFrictionScale = 1f;
				axle.EndLongitudinalFrictionScale = 1.1f;
				// braking slip ratio against km/h
				CarScene.Curve(axle.BrakingSlipRatioCurve, 15f, -0.15f, 200f, -0.1f);
				axle.StartBrakingSlipRatioScale = 1f;
				axle.EndBrakingSlipRatioScale = 1.2f;
			}

			// aero: drag, side drag, down force and ground effect in kg against km/h, growing with the square of the speed
			// up to 300 km/h, past the cap: the drag sets the car's top speed
			CarScene.Curve(element.AeroDampingInKgCurve, 0f, 0f, 100f, 30f, 200f, 120f, 300f, 270f);
			element.StartAeroDampingScale = 1f;
			element.EndAeroDampingScale = 0.9f;
			CarScene.Curve(element.AeroLateralDampingInKgCurve, 0f, 0f, 100f, 100f, 200f, 400f, 300f, 900f);
			CarScene.Curve(element.AeroLoadInKgCurve, 0f, 0f, 200f, 20f, 300f, 45f);
			element.StartAeroLoadScale = 1f;
			element.EndAeroLoadScale = 1.5f;
			element.AeroLoadBalance = 0.45f;
			CarScene.Curve(element.AeroGroundLoadInKgCurve, 0f, 0f, 200f, 10f, 300f, 22.5f);

			// braking aids and steering: 35 degrees at rest down to 5 at 250 km/h
			BrakingControl brakingControl = car.BrakingControl;
			brakingControl.IsAbsControlEnabled = true;
			brakingControl.AbsControlVelocityActivationInKmph = 10f;
			CarScene.Curve(brakingControl.AbsControlSlipRatioCurve, 0f, -0.12f, 200f, -0.08f);
			CarScene.Curve(brakingControl.HandBrakeSlipRatioCurve, 0f, -1f, 200f, -1f);
			CarScene.Curve(brakingControl.TractionControlSlipRatioCurve, 0f, 0.15f, 200f, 0.1f);
			CarScene.Curve(car.SteeringControl.MaxAngleInDegCurve, 0f, 35f, 50f, 20f, 150f, 8f, 250f, 5f);

			// contexts: drift from 10 % of a quarter turn of rear slip, air with extra gravity
			car.NormalContext.ActivationTime = 0.1f;
			car.NormalContext.DeactivationTime = 0.1f;
			CarScene.Curve(car.NormalContext.StabilityAssistanceCoefficientAgainstVelocityInKmphCurve, 0f, 0f, 100f, 1f);
			CarScene.Curve(car.NormalContext.StabilityAssistanceCoefficientAgainstAbsSteeringControlPositionCurve, 0f, 1f, 1f, 0.5f);
			car.AirContext.AngularDamping = 2000f;
			CarScene.Curve(car.AirContext.ExtraGravityCoefficientCurve, 0f, 0.2f, 200f, 0.5f);
			car.CollisionInvolvingHeroContext.AngularDamping = 2000f;
			car.DriftContext.ActivationTime = 0.2f;
			car.DriftContext.DeactivationTime = 0.2f;
			car.DriftContext.MinDriftCoefficient = 0.1f;
			CarScene.Curve(car.DriftContext.ResistantTorqueCoefficientAgainstAbsSlipAngleInDegCurve, 0f, 1f, 45f, 0.6f);
			CarScene.Curve(car.DriftContext.CounterSteeringAssistanceCoefficientAgainstVelocityInKmphCurve, 0f, 0f, 100f, 60f);
			CarScene.Curve(car.DriftContext.CounterSteeringAssistanceCoefficientAgainstAbsSteeringControlPositionCurve, 0f, 1f, 1f, 0.5f);

			return car.GetCompressedDescriptionContent();
		}

	}
}
