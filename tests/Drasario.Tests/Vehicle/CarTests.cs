using System.IO;
using Drasario.Example;
using Drasario.Vehicle;
using UnityEngine;
using Xunit;

namespace Drasario.Tests.Vehicle
{
	public class CarTests
	{
		static CarDynamics BuildCar()
		{
			EngineLoop.Reset();
			Drive(0f, 0f, 0f);
			return CarScene.Build(File.ReadAllBytes(CarScene.DescriptionPath), Vector3.zero);
		}

		static void Drive(float throttle, float brake, float steer)
		{
			Input.SetAxis("Throttle", throttle);
			Input.SetAxis("Brake", brake);
			Input.SetAxis("Steering", steer);
			Input.SetAxis("HandBrake", 0f);
		}

		// V1: full throttle from rest speeds up through the gears, the engine turning with the driven wheels
		// through gear and final ratios; the brake then stops the car
		[Fact]
		public void CarSpeedsUpShiftsUpAndBrakesToAStop()
		{
			CarDynamics car = BuildCar();
			Drive(1f, 0f, 0f);
			EngineLoop.Step(60 * 7);
			Assert.True(car.LongitudinalVelocity * 3.6f > 60f);
			Assert.Equal(GearBoxRatio.Second, car.GearBox.RatioId);
			Assert.Equal(car.FourWheelElement.RearAxle.Rpm * 2.1f * 4.1f, car.Engine.Rpm, 0);

			Drive(0f, 1f, 0f);
			int frames = 0;
			while (car.LongitudinalVelocity > 0.1f && frames++ < 60 * 4) EngineLoop.Step(1);
			Assert.True(frames < 60 * 3);
		}

		// a shift taken back to the gear in use before it is applied ends the shift: the box drives on in that gear
		[Fact]
		public void ShiftTakenBackEndsTheShift()
		{
			CarDynamics car = BuildCar();
			Drive(1f, 0f, 0f);
			for (int frame = 0; car.GearBox.State != GearBoxState.ShiftingUp && frame < 60 * 10; frame++) EngineLoop.Step(1);
			car.GearBox.ShiftedRatioId = car.GearBox.RatioId;
			Drive(0f, 0f, 0f);
			EngineLoop.Step(60);
			Assert.Equal((GearBoxState.Drive, GearBoxRatio.First), (car.GearBox.State, car.GearBox.RatioId));
		}

		// a refresh of the part-engaged clutch while moving slowly takes each side from the inertia-weighted mean
		// toward its own velocity by the position, once
		[Fact]
		public void ClutchRefreshBlendsEachSideOnceByThePosition()
		{
			CarDynamics car = BuildCar();
			Clutch clutch = car.Clutch;
			Drive(1f, 0f, 0f);
			EngineLoop.Step(9);
			Assert.True(car.IsMovingSlowly && clutch.Position > 0.3f && clutch.Position < 0.7f);
			float input = clutch.InputShaftAnchor.Velocity, output = clutch.OutputShaftAnchor.Velocity;
			float mean = (clutch.InputInertia * input + clutch.OutputInertia * output) / (clutch.InputInertia + clutch.OutputInertia);
			clutch.HasSettingsOutdated = true;
			clutch.UpdateDataRec();
			Assert.Equal(Mathf.Lerp(mean, input, clutch.Position), clutch.InputShaftAnchor.Velocity, 3);
			Assert.Equal(Mathf.Lerp(mean, output, clutch.Position), clutch.OutputShaftAnchor.Velocity, 3);
		}

		// V3: the description loads back the same, levels move the tuning within the description's ranges, and
		// an empty or cut description is refused
		[Fact]
		public void DescriptionLoadsBackTheSameAndLevelsMoveTheTuning()
		{
			CarDynamics car = BuildCar();
			byte[] description = File.ReadAllBytes(CarScene.DescriptionPath);
			CarDynamics copy = CarScene.BuildCar("Copy");
			bool isOutdated;
			Assert.True(copy.TryDeserializeDescription(description, out isOutdated));
			Assert.False(isOutdated);
			Assert.Equal(description, copy.GetCompressedDescriptionContent());

			car.AddDynamicSettingsLevel(1f);
			Assert.Equal(950f, car.Mass);
			Assert.Equal(7500f, car.Engine.MaxRpm, 1);
			LevelingDataRange range = car.GetLevelingDataRange();
			Assert.Equal(1000f, range.StartMass);
			Assert.Equal(7000f, range.StartEngineMaxRpm, 1);
			Assert.Equal(7500f, range.EndEngineMaxRpm, 1);

			Assert.False(copy.TryDeserializeDescription(new byte[0], out isOutdated));
			Assert.True(isOutdated);
			Assert.False(copy.TryDeserializeDescription(description[..1000], out isOutdated));
		}

		// two shafts' ends coupled: the inertia-weighted velocity, ratios multiplied
		[Fact]
		public void ShaftCouplesInertiasAndRatios()
		{
			Shaft shaft = new Shaft(null);
			ShaftAnchor output = new ShaftAnchor(null) { Shaft = shaft };
			shaft.InputShaftAnchor.Inertia = 1f;
			shaft.InputShaftAnchor.Ratio = 3f;
			shaft.InputShaftAnchor.SetVelocity(10f);
			output.Inertia = 3f;
			output.Ratio = 0.5f;
			output.SetVelocity(2f);
			shaft._UpdateData();
			Assert.Equal(4f, shaft.Velocity);
			Assert.Equal(1.5f, shaft.Ratio);
		}

		// the steering angle follows the position scaled by the maximum angle at the speed, and a turning radius
		// gives back the angle it came from, on both sides
		[Fact]
		public void SteeringAngleFromPositionAndRadius()
		{
			CarDynamics car = BuildCar();
			Drive(0f, 0f, 0.5f);
			EngineLoop.Step(2);
			SteeringControl steering = car.SteeringControl;
			Assert.Equal(35f * Mathf.Deg2Rad, steering.MaxAngle, 4);
			Assert.Equal(0.5f * steering.MaxAngle, steering.Angle, 3);
			Assert.Equal(0.5f, steering.GetPositionFromAngle(0.5f * steering.MaxAngle), 4);
			Assert.Equal(1f, steering.GetPositionFromAngle(2f * steering.MaxAngle));
			foreach (float angle in new[] { 0.1f, -0.1f })
				Assert.Equal(angle, car.GetSteeringAngleFromCurvatureRadius(car.GetCurvatureRadiusFromSteeringAngle(angle)), 5);

			// a rolled body: the wheel steers about the body's up axis
			Quaternion roll = Quaternion.AngleAxis(20f, Vector3.forward);
			car.SetRotation(roll);
			Wheel wheel = car.FourWheelElement.FrontLeftWheel;
			wheel.SetSteeringAngle(0.3f);
			Assert.True((roll * Quaternion.AngleAxis(0.3f * Mathf.Rad2Deg, Vector3.up) * Vector3.right - wheel.Lateral).magnitude < 1e-4f);
		}

		// a pressed or released edge lasts until the pedal is set again
		[Fact]
		public void BrakePedalEdges()
		{
			BrakingControl braking = new BrakingControl(null);
			braking.PedalPosition = 0.5f;
			Assert.True(braking.HasPedalBeenPressed);
			braking.PedalPosition = 0.5f;
			Assert.False(braking.HasPedalBeenPressed);
			braking.PedalPosition = 0f;
			Assert.True(braking.HasPedalBeenReleased);
		}

		// the spring gives its rest force at rest (stiffening with compression), the damper's velocity and force
		// are capped
		[Fact]
		public void SpringAndDamperForces()
		{
			CarDynamics car = BuildCar();
			EngineLoop.Step(30);
			Wheel wheel = car.FourWheelElement.FrontLeftWheel;
			wheel.SetContactNormalOffset(0f);
			Assert.Equal(wheel.SpringForceAtRest, wheel.SpringForce, 0);
			wheel.SetContactNormalOffset(0.05f);
			Assert.True(wheel.SpringStiffness > wheel.SpringStiffnessAtRest);

			car.Velocity = new Vector3(0f, 2f, 0f);
			car.Simulate();
			Assert.Equal(wheel.MaxDamperVelocity, wheel.ClampedDamperVelocity);
			Assert.Equal(-wheel.ReboundDamping * wheel.MaxDamperVelocity, wheel.ClampedDamperForce, 1);
		}

		// the front and rear lateral constraints solved together: each anchor reaches its own velocity offset
		[Fact]
		public void CoupledConstraintsReachBothVelocities()
		{
			CarDynamics car = BuildCar();
			car.Velocity = Vector3.zero;
			car.AngularVelocity = Vector3.zero;
			JointConstraint front = new JointConstraint { FirstAnchor = new Vector3(1f, 0f, 0f), Vector = Vector3.forward, VelocityOffset = 1f, MaxImpulse = float.MaxValue };
			JointConstraint rear = new JointConstraint { FirstAnchor = new Vector3(-1f, 0f, 0f), Vector = Vector3.forward, VelocityOffset = 0f, MaxImpulse = float.MaxValue };
			car.ComputeConstraints(front, rear);
			car.ApplyConstraint(front, false);
			car.ApplyConstraint(rear, false);
			Assert.Equal(1f, car.GetVelocityAtAnchor(front.FirstAnchor).z, 4);
			Assert.Equal(0f, car.GetVelocityAtAnchor(rear.FirstAnchor).z, 4);
		}
	}
}
