using System.Collections.Generic;
using System.IO;
using Drasario.Example;
using Drasario.Vehicle;
using UnityEngine;
using Xunit;

namespace Drasario.Tests.Vehicle
{
	public class ContextTests
	{
		static CarDynamics BuildCar()
		{
			EngineLoop.Reset();
			Drive(0f, 0f);
			return CarScene.Build(File.ReadAllBytes(CarScene.DescriptionPath), Vector3.zero);
		}

		static void Drive(float throttle, float brake)
		{
			Input.SetAxis("Throttle", throttle);
			Input.SetAxis("Brake", brake);
			Input.SetAxis("Steering", 0f);
			Input.SetAxis("HandBrake", 0f);
		}

		// a MeshCollider of the scene from min to max (with its top face when flat), its material mapped by the
		// scene's MeshColliderToMaterial as the game's track does
		static MeshCollider Surface(CarDynamics car, string material, bool isGround, Vector3 min, Vector3 max, bool isDefault = false)
		{
			if (car.MeshColliderToMaterial == null) car.MeshColliderToMaterial = new GameObject("Track").AddComponent<MeshColliderToMaterial>();
			Mesh mesh = new Mesh();
			mesh.vertices = new[] { min, new Vector3(min.x, max.y, max.z), max, new Vector3(max.x, max.y, min.z) };
			if (min.y == max.y) mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
			MeshCollider collider = new GameObject(material).AddComponent<MeshCollider>();
			collider.sharedMesh = mesh;
			Material data = new Material((Shader)null) { name = material };
			data.SetFloat("IsGround", isGround ? 1f : 0f);
			data.SetFloat("ExtraLateralFrictionScale", -0.4f);
			data.SetFloat("ExtraLongitudinalFrictionScale", -0.3f);
			data.SetFloat("RearAxleExtraLateralFrictionScale", -1f);
			data.SetFloat("RearAxleExtraLongitudinalFrictionScale", -1f);
			car.MeshColliderToMaterial.Add(collider, data, isDefault);
			return collider;
		}

		static void Accept(object sender, MaterialData materialData, Collision collision, out bool isCollisionValid) { isCollisionValid = true; }

		// V9: the start context rates a launch from the engine speed when the brake is released: 1 at the red line,
		// less bouncing off the limiter; the rating boosts the torque and the driven (rear) axle's grip
		[Fact]
		public void LaunchAtTheRedLineRatesHigherThanAtTheLimiter()
		{
			CarDynamics car = BuildCar();
			car.IsStartContextDisabled = false;
			List<float> ratings = new List<float>();
			car.StartContext.EventHandler += (sender, e) => ratings.Add(e.SuccessCoefficient);
			for (int launch = 0; launch < 2; launch++)
			{
				Drive(1f, 1f);
				for (int i = 0; i < 240; i++)
				{
					EngineLoop.Step(1);
					if (launch == 0 ? car.Engine.Rpm >= car.Engine.RedLineInRpm : i > 120 && car.Engine.Rpm > car.StartContext.MaxPerfectZoneEngineRpm) break;
				}
				Drive(1f, 0f);
				EngineLoop.Step(3);
				Assert.Equal(launch + 1, ratings.Count);
				Assert.Equal(0.5f * ratings[launch], car.Engine.ExtraTorqueScale, 4);
				Assert.Equal(0.5f * ratings[launch], car.FourWheelElement.RearAxle.ExtraLongitudinalFrictionScale, 4);
				Assert.Equal(0f, car.FourWheelElement.FrontAxle.ExtraLongitudinalFrictionScale);
				Drive(0f, 1f);
				EngineLoop.Step(60);
			}
			Assert.Equal(1f, ratings[0]);
			Assert.InRange(ratings[1], 0f, 0.95f);
		}

		// V10: driven square on into a barrier (a MeshCollider of a wall material), the car raises an impact event
		// with the wall's normal and material, all its speed along the normal and none along the wall
		[Fact]
		public void CarDrivenIntoAWallRaisesAnImpactWithTheWallsNormal()
		{
			CarDynamics car = BuildCar();
			Surface(car, "Barrier Concrete", false, new Vector3(-10f, 0f, 20f), new Vector3(10f, 1.5f, 21f));
			car.Collider.CollisionValidationEventHandler += Accept;
			List<string> impacts = new List<string>();
			float speed = 0f, normalSpeed = 0f, tangentialSpeed = 0f;
			car.FxEventHandler += (sender, e) =>
			{
				CollisionEventArgs collision = e as CollisionEventArgs;
				if (collision == null || collision.CollisionType != CollisionType.Impact) return;
				impacts.Add(collision.MaterialName + " " + collision.MaterialData.MaterialCategory + " " + collision.Normal);
				speed = car.LongitudinalVelocity * 3.6f;
				normalSpeed = collision.NormalVelocityInKmph;
				tangentialSpeed = collision.TangentialVelocityInKmph;
			};
			Drive(1f, 0f);
			for (int i = 0; i < 600 && impacts.Count == 0; i++) EngineLoop.Step(1);

			Assert.Equal(new[] { "Barrier Wall (0.0, 0.0, -1.0)" }, impacts);
			Assert.True(car.Collider.IsCollidingWall);
			Assert.InRange(normalSpeed, 0.9f * speed, 1.1f * speed);
			Assert.InRange(tangentialSpeed, 0f, 3f);
		}

		// a surface's material data (named by the material's base name) reaches the wheels standing on it, and
		// its friction scales, the rear's given as the front's, reach both axles
		[Fact]
		public void SurfaceMaterialDataReachesTheWheels()
		{
			CarDynamics car = BuildCar();
			MeshCollider grass = Surface(car, "Grass (Instance)", true, new Vector3(-20f, 0.01f, -20f), new Vector3(20f, 0.01f, 20f));
			Drive(0.3f, 0f);
			EngineLoop.Step(30);

			Assert.Equal("Grass", grass.sharedMaterial.name);
			MaterialData ground = car.FourWheelElement.RearAxle.RightWheel.GroundMaterialData;
			Assert.Equal("Grass", ground.MaterialName);
			Assert.Equal(MaterialCategory.RoadSide, ground.MaterialCategory);
			Assert.True(car.FourWheelElement.IsOnRoadSide);
			foreach (Axle axle in new[] { car.FourWheelElement.FrontAxle, car.FourWheelElement.RearAxle })
			{
				Assert.Equal(-0.4f, axle.ExtraLateralFrictionScale, 4);
				Assert.Equal(-0.3f, axle.ExtraLongitudinalFrictionScale, 4);
			}
		}

		// contacts are sorted by material: none is kept until the game's validation accepts it, a mesh of an unknown
		// material counts as the default material (a ground here), a wall material as a wall
		[Fact]
		public void ContactsAreSortedIntoGroundAndWallAndUnknownSurfacesFallBackToTheDefault()
		{
			CarDynamics car = BuildCar();
			Surface(car, "Asphalt", true, new Vector3(50f, 0f, 50f), new Vector3(60f, 0f, 60f), true);
			MaterialData asphalt = car.MeshColliderToMaterial.DefaultMaterialData;
			Surface(car, "Kerb", true, new Vector3(0.8f, 0f, -1f), new Vector3(2f, 0.5f, 1f)).sharedMaterial = new PhysicMaterial("Kerb2");
			EngineLoop.Step(2);
			Assert.False(car.Collider.IsColliding);

			car.Collider.CollisionValidationEventHandler += Accept;
			EngineLoop.Step(1);
			Assert.True(car.Collider.IsCollidingGround);
			Assert.False(car.Collider.IsCollidingWall);
			Assert.Same(asphalt, car.Collider.GroundMaterialData);

			Surface(car, "Barrier", false, new Vector3(-2f, 0f, -1f), new Vector3(-0.8f, 1.5f, 1f));
			EngineLoop.Step(1);
			Assert.True(car.Collider.IsCollidingWall);
			Assert.Equal("Barrier", car.Collider.WallMaterialData.MaterialName);
		}

		// an exit event carries no contact data: after touching an obstacle that is not part of the track (no mesh),
		// whose material is the default one, the exit names no material
		[Fact]
		public void ExitAfterTouchingAnObstacleNamesNoMaterial()
		{
			CarDynamics car = BuildCar();
			Surface(car, "Asphalt", true, new Vector3(50f, 0f, 50f), new Vector3(60f, 0f, 60f), true);
			List<string> events = new List<string>();
			car.FxEventHandler += (sender, e) =>
			{
				CollisionEventArgs collision = e as CollisionEventArgs;
				if (collision != null && collision.CollisionType != CollisionType.Friction) events.Add(collision.CollisionType + " " + collision.MaterialName);
			};
			for (int i = 0; i < 300 && !car.IsActivated; i++) EngineLoop.Step(1);
			GameObject cone = new GameObject("Cone");
			cone.transform.position = new Vector3(1f, 0.7f, 0f);
			cone.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.5f, 0.5f);
			EngineLoop.Step(2);
			Object.Destroy(cone);
			EngineLoop.Step(30);

			Assert.Equal(new[] { "Impact Asphalt", "Exit " }, events);
		}

		// a wall contact rectifies the hero's motion from the physics: the roll spin is cleared only when the car is
		// nearly level, so a car rolled 30 degrees to either side keeps it
		[Fact]
		public void WallContactKeepsTheSpinOfACarRolledOverOnEitherSide()
		{
			foreach (float roll in new[] { 30f, -30f })
			{
				CarDynamics car = BuildCar();
				for (int i = 0; i < 300 && !car.IsActivated; i++) EngineLoop.Step(1);
				Surface(car, "Barrier", false, new Vector3(-3f, 0f, 0f), new Vector3(3f, 3f, 1f));
				car.Collider.CollisionValidationEventHandler += Accept;
				Vector3 forward = car.transform.forward;
				car.SetTransform(car.Position + Vector3.up, Quaternion.AngleAxis(roll, forward) * car.Rotation);
				car.AngularVelocity = forward * 2f;
				car.UpdatePhysXMotion(true);
				EngineLoop.Step(1);
				Assert.True(car.Collider.IsCollidingWall);
				Assert.Equal(2f, car.RollVelocity, 1);
			}
		}

		// a car side by side against the hero: its contact is an opponent's, the hero's, and its collision-with-hero
		// context takes over
		[Fact]
		public void CarTouchingTheHeroRunsItsCollisionWithHeroContext()
		{
			CarDynamics hero = BuildCar();
			CarDynamics other = CarScene.Build(File.ReadAllBytes(CarScene.DescriptionPath), new Vector3(1.5f, 0f, 0f));
			other.IsHero = false;
			hero.IsHero = true;
			for (int i = 0; i < 300 && !(hero.IsActivated && other.IsActivated); i++) EngineLoop.Step(1);
			EngineLoop.Step(2);
			Assert.True(other.Collider.IsCollidingHero);
			Assert.Equal(ContextState.Activated, other.CollisionInvolvingHeroContext.State);
			Assert.False(hero.Collider.IsCollidingHero);
		}

		class RampContext : BaseContext
		{
			internal bool IsOff;
			internal RampContext(Dynamics dynamics) : base(dynamics) { }
			internal override bool IsDeactivatable() { return base.IsDeactivatable() && IsOff; }
			internal override void ClearVelocity() { }
			protected override void SimulateActivationState(float deltaTime) { }
			protected override void SimulateActivatedState(float deltaTime) { }
			protected override void SimulateDeactivationState(float deltaTime) { }
		}

		// every context ramps in over its activation time and out over its deactivation time, and only a disabled
		// context can be activated
		[Fact]
		public void ContextRampsInAndOut()
		{
			RampContext context = new RampContext(BuildCar()) { ActivationTime = 0.125f, DeactivationTime = 0.0625f };
			context.Start();
			Assert.True(context.TryActivate());
			List<float> ramp = new List<float>();
			for (int i = 0; i < 4; i++)
			{
				context.Simulate(0.03125f);
				ramp.Add(context.ActivationCoefficient);
			}
			Assert.Equal(ContextState.Activated, context.State);
			Assert.False(context.TryActivate());
			context.IsOff = true;
			for (int i = 0; i < 3; i++)
			{
				context.Simulate(0.03125f);
				ramp.Add(context.ActivationCoefficient);
			}
			Assert.Equal(new[] { 0.25f, 0.5f, 0.75f, 1f, 1f, 0.5f, 0f }, ramp);
			Assert.True(context.IsDisabled);
		}
	}
}
