using System.IO;
using Drasario.Example;
using Drasario.Vehicle;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace Drasario.Tests.Vehicle
{
	public class BikeTests
	{
		static void Drive(float throttle, float steer)
		{
			Input.SetAxis("Throttle", throttle);
			Input.SetAxis("Brake", 0f);
			Input.SetAxis("Steering", steer);
		}

		// the motorcycle of the example (BikeDemo), tuned by 001_DrasarioVehicle/data/motorcycle.bytes
		static MotorCycleDynamics BuildBike()
		{
			EngineLoop.Reset();
			Drive(0f, 0f);
			return BikeDemo.Build(File.ReadAllBytes(BikeDemo.DescriptionPath), Vector3.zero);
		}

		// V2: under throttle the rear wheel, driven through clutch and gearbox, speeds the motorcycle up; steering
		// right then leans it to the right, into the turn it takes
		[Fact]
		public void MotorcycleSpeedsUpAndLeansIntoATurn()
		{
			MotorCycleDynamics bike = BuildBike();
			Drive(1f, 0f);
			EngineLoop.Step(60 * 4);
			Assert.True(bike.LongitudinalVelocity * 3.6f > 40f);
			Assert.True(bike.GetWheels()[(int)TwoWheel.Rear].IsDriven);

			Drive(0.3f, 0.3f);
			Vector3 forward = bike.transform.forward;
			EngineLoop.Step(60);
			float lean = BikeDemo.Lean(bike);
			Assert.True(lean > 8f, "lean " + lean);
			Assert.True(Vector3.Cross(forward, bike.transform.forward).y > 0.2f);
		}

		// a wheel's size comes from its rotor mesh alone, wherever the motorcycle stands
		[Fact]
		public void WheelSizeComesFromTheRotorMeshAlone()
		{
			MotorCycleDynamics bike = BuildBike();
			bike.transform.position = new Vector3(0f, 5f, 20f);
			Wheel wheel = bike.GetWheels()[(int)TwoWheel.Front];
			Assert.True(wheel.TryUpdateSize());
			Assert.Equal(0.3f, wheel.Radius, 3);
			Assert.Equal(0.18f, wheel.Width, 3);
		}

		// the leader's motion goes through its player and the stand-in client to the follower's player of the same id
		static (CarDynamics leader, CarDynamics follower, NetworkPlayer leaderPlayer, NetworkPlayer followerPlayer) BuildCars(byte followerId)
		{
			EngineLoop.Reset();
			NetworkClient.ShutdownAll();
			Input.SetAxis("Throttle", 1f);
			byte[] description = File.ReadAllBytes(CarScene.DescriptionPath);
			CarDynamics leader = CarScene.Build(description, Vector3.zero);
			CarDynamics follower = NetPlayerDemo.BuildRemote(description, new Vector3(4f, 0f, -10f));
			Physics.IgnoreLayerCollision(leader.gameObject.layer, follower.gameObject.layer, true);
			return (leader, follower, new NetworkPlayer(new NetworkClient(), 1, leader), new NetworkPlayer(new NetworkClient(), followerId, follower));
		}

		// V13: each physics step of the leader sends its motion, which the follower's player applies to its car
		[Fact]
		public void MotionSentByOnePlayerIsAppliedToTheOthersCar()
		{
			var (leader, follower, _, _) = BuildCars(1);
			EngineLoop.Step(120);
			Assert.True(leader.Position.z > 1f);
			Assert.True((leader.Position - follower.Position).magnitude < 0.01f);
			Assert.True((leader.Velocity - follower.Velocity).magnitude < 0.01f);
			Assert.True((leader.Position - follower.transform.position).magnitude < 0.01f);
		}

		[Fact]
		public void PacketForAnotherIdIsLeftAlone()
		{
			var (leader, follower, _, _) = BuildCars(2);
			Vector3 start = follower.Position;
			EngineLoop.Step(120);
			Assert.True(leader.Position.z > 1f);
			Assert.Equal(start, follower.Position);
		}

		// a player destroyed mid-run leaves its dynamics' events and its client: the follower keeps its last motion
		[Fact]
		public void PlayerDestroyedMidRunStopsTheRelay()
		{
			var (leader, follower, leaderPlayer, followerPlayer) = BuildCars(1);
			EngineLoop.Step(60);
			followerPlayer.Dispose();
			Assert.Null(followerPlayer.Dynamics);
			Vector3 last = follower.Position;
			EngineLoop.Step(30);
			Assert.Equal(last, follower.Position);
			Assert.NotEqual(last, leader.Position);

			leaderPlayer.Destroy();
			EngineLoop.Step(30);
			Assert.True(leader.Position.z > last.z + 1f);
		}
	}
}
