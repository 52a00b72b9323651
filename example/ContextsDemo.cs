// Driving contexts, collisions and surfaces (V9, V10) with the small car of the vehicle jobs on a track of two
// surfaces (asphalt, then grass, as materials of the scene mapped by MeshColliderToMaterial) with a barrier.
//   example contexts [start|wall|surfaces|air|rolling]   (all five when no run is named)
// start: three launches from a standstill (brake released at the red line, at the limiter, at part throttle):
//   the start context's rating and boost. wall: into the barrier at an angle: the collision events. surfaces: the
//   same turn on asphalt and on grass: the grip each gives. air: off a ledge: the air context takes over and hands
//   back on landing. rolling: a rolling start along the racing line of `example race`'s oval.
using System;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using Drasario.Vehicle;

namespace Drasario.Example
{
	public static class ContextsDemo
	{
		public static int Run(string[] args)
		{
			string run = args.Length > 0 ? args[0] : "all";
			bool all = run == "all";
			if (!all && run != "start" && run != "wall" && run != "surfaces" && run != "air" && run != "rolling")
			{
				Console.WriteLine("usage: example contexts [start|wall|surfaces|air|rolling]");
				return 1;
			}
			if (all || run == "start") Start();
			if (all || run == "wall") Wall();
			if (all || run == "surfaces") Surfaces();
			if (all || run == "air") Air();
			if (all || run == "rolling") Rolling();
			return 0;
		}

		#region Scene

		/// <summary>The track, 1 km wide: asphalt for z up to 150, grass beyond, a barrier 1 m thick and 1.5 m high at
		/// z = 60 for x in [20, 60], and an asphalt platform 1 m high for x in [-20, -12] that ends at z = 30, each
		/// a MeshCollider whose material MeshColliderToMaterial maps.</summary>
		public static MeshColliderToMaterial BuildTrack()
		{
			GameObject track = new GameObject("Track");
			MeshColliderToMaterial materials = track.AddComponent<MeshColliderToMaterial>();
			materials.Add(Surface(track, "Asphalt", -500f, 150f), Material("Asphalt (Instance)", true, 0f, 0f, 0f), true);
			materials.Add(Surface(track, "Grass", 150f, 800f), Material("Grass (Instance)", true, -0.4f, -0.3f, 100f), false);
			materials.Add(Box(track, "Barrier", new Vector3(20f, 0f, 60f), new Vector3(60f, 1.5f, 61f)), Material("Barrier Concrete", false, 0f, 0f, 500f), false);
			materials.Add(Box(track, "Platform", new Vector3(-20f, 0f, -50f), new Vector3(-12f, 1f, 30f)), Material("Asphalt Platform", true, 0f, 0f, 0f), false);
			return materials;
		}

		// a material of the scene, with the float properties MeshColliderToMaterial reads (the rear axle as the front)
		static Material Material(string name, bool isGround, float extraLateral, float extraLongitudinal, float damping)
		{
			Material material = new Material((Shader)null);
			material.name = name;
			material.SetFloat("IsGround", isGround ? 1f : 0f);
			material.SetFloat("DynamicFriction", isGround ? 1f : 0.2f);
			material.SetFloat("StaticFriction", isGround ? 1f : 0.2f);
			material.SetFloat("ExtraLateralFrictionScale", extraLateral);
			material.SetFloat("ExtraLongitudinalFrictionScale", extraLongitudinal);
			material.SetFloat("RearAxleExtraLateralFrictionScale", -1f);
			material.SetFloat("RearAxleExtraLongitudinalFrictionScale", -1f);
			material.SetFloat("DampingCoefficient", damping);
			return material;
		}

		// a flat surface at y = 0, 1 km wide, from z0 to z1, facing up
		static MeshCollider Surface(GameObject track, string name, float z0, float z1)
		{
			return Collider(track, name, new[] { new Vector3(-500f, 0f, z0), new Vector3(-500f, 0f, z1), new Vector3(500f, 0f, z1), new Vector3(500f, 0f, z0) },
				new[] { 0, 1, 2, 0, 2, 3 });
		}

		// a box from min to max (its top face and its faces toward -z and -x, enough for what meets it)
		static MeshCollider Box(GameObject track, string name, Vector3 min, Vector3 max)
		{
			Vector3[] v = new Vector3[8];
			for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z);
			return Collider(track, name, v, new[] { 2, 6, 7, 2, 7, 3, 0, 2, 3, 0, 3, 1, 0, 4, 6, 0, 6, 2 });
		}

		static MeshCollider Collider(GameObject track, string name, Vector3[] vertices, int[] triangles)
		{
			GameObject gameObject = new GameObject(name);
			gameObject.transform.parent = track.transform;
			Mesh mesh = new Mesh();
			mesh.vertices = vertices;
			mesh.triangles = triangles;
			MeshCollider collider = gameObject.AddComponent<MeshCollider>();
			collider.sharedMesh = mesh;
			return collider;
		}

		/// <summary>A fresh scene: the track, and the car of the vehicle jobs on it at position, heading degrees about
		/// up, with the track's surfaces, its contacts accepted (as the game's validation does for the scene's own
		/// colliders) and its start context enabled, as at the start of a race.</summary>
		public static CarDynamics Build(Vector3 position, float heading)
		{
			EngineLoop.Reset();
			// as CarScene.Build: the common part's start-up registers the serializer's surrogates for engine types
			RuntimeHelpers.RunClassConstructor(typeof(Drasario.Common.Utils).TypeHandle);
			MeshColliderToMaterial materials = BuildTrack();
			CarDynamics car = CarScene.BuildCar();
			bool isOutdated;
			if (!car.TryDeserializeDescription(File.ReadAllBytes(CarScene.DescriptionPath), out isOutdated))
				throw new InvalidDataException("the car description can't be read");
			car.MeshColliderToMaterial = materials;
			car.Initialize(false);
			car.IsHero = true;
			car.Inputs = new PlayerInputs();
			car.Collider.CollisionValidationEventHandler += Accept;
			EngineLoop.Step(1);
			car.SetTransform(position, Quaternion.AngleAxis(heading, Vector3.up), true, true);
			car.IsStartContextDisabled = false;
			return car;
		}

		static void Accept(object sender, MaterialData materialData, Collision collision, out bool isCollisionValid) { isCollisionValid = true; }

		static void Drive(float throttle, float brake, float steer)
		{
			Input.SetAxis("Throttle", throttle);
			Input.SetAxis("Brake", brake);
			Input.SetAxis("Steering", steer);
			Input.SetAxis("HandBrake", 0f);
		}

		static string F(string format, params object[] args) { return string.Format(CultureInfo.InvariantCulture, format, args); }

		#endregion

		#region Runs

		// three launches from a standstill, on the brake at full throttle (the engine revs freely, clutch open): released
		// as the rev counter passes the red line, after the engine has been held at its limiter, and at part throttle
		static void Start()
		{
			CarDynamics car = Build(new Vector3(0f, 0f, -400f), 0f);
			StartContext start = car.StartContext;
			Engine engine = car.Engine;
			Console.WriteLine(F("start: launch zone {0:0}-{1:0} rpm, perfect zone {2:0}-{3:0} rpm, red line {4:0} rpm, limiter {5:0} rpm",
				start.MinOptimalZoneEngineRpm, start.MaxOptimalZoneEngineRpm, start.MinPerfectZoneEngineRpm, start.MaxPerfectZoneEngineRpm,
				engine.RedLineInRpm, engine.MaxVelocity * Drasario.Common.Constants.RpsToRpm));
			start.EventHandler += (sender, e) => Console.WriteLine(F("  {0,6:0.00}  event: launch rated {1:0.00} at {2:0} rpm", Time.time, e.SuccessCoefficient, engine.Rpm));
			string[] launches = { "at the red line", "at the limiter", "at part throttle" };
			for (int launch = 0; launch < launches.Length; launch++)
			{
				Drive(launch == 2 ? 0.6f : 1f, 1f, 0f);
				for (int i = 0; i < 240; i++)
				{
					EngineLoop.Step(1);
					if (launch == 0 ? engine.Rpm >= engine.RedLineInRpm : i >= 120 && (launch == 2 || engine.IsAtMaxVelocity && engine.Rpm > start.MaxPerfectZoneEngineRpm)) break;
				}
				Console.WriteLine(F("  {0,6:0.00}  brake released {1}: {2:0} rpm, start context {3}", Time.time, launches[launch], engine.Rpm, start.State));
				Drive(1f, 0f, 0f);
				for (int i = 1; i <= 240; i++)
				{
					EngineLoop.Step(1);
					if (i % 30 == 0)
						Console.WriteLine(F("  {0,6:0.00}  {1,5:0.0} km/h  torque boost {2:0.00}, rear grip boost {3:0.00}, start context {4}",
							Time.time, car.LongitudinalVelocity * Drasario.Common.Constants.MpsToKmph, engine.ExtraTorqueScale, car.FourWheelElement.RearAxle.ExtraLongitudinalFrictionScale, start.State));
				}
				Drive(0f, 1f, 0f);
				for (int i = 0; i < 300 && Mathf.Abs(car.LongitudinalVelocity) > 0.05f; i++) EngineLoop.Step(1);
			}
		}

		// at full throttle toward the barrier, 15 degrees off its normal; the stand-in's physics reports contacts but
		// has no response, so the car goes through the barrier and the contact ends on the far side
		static void Wall()
		{
			CarDynamics car = Build(new Vector3(30f, 0f, 0f), 15f);
			Console.WriteLine("wall: the barrier at z = 60, approached at 15 degrees");
			int frictions = 0;
			car.FxEventHandler += (sender, e) =>
			{
				CollisionEventArgs collision = e as CollisionEventArgs;
				if (collision == null) return;
				if (collision.CollisionType == CollisionType.Friction && frictions++ % 10 != 0) return;
				Console.WriteLine(collision.CollisionType == CollisionType.Exit ? F("  {0,6:0.00}  event: collision Exit, material \"{1}\"", Time.time, collision.MaterialName)
					: F("  {0,6:0.00}  event: collision {1}, material \"{2}\" ({3}), normal {4}, normal speed {5:0.0} km/h, tangential {6:0.0} km/h, at {7}",
						Time.time, collision.CollisionType, collision.MaterialName, collision.MaterialData.MaterialCategory, collision.Normal, collision.NormalVelocityInKmph,
						collision.TangentialVelocityInKmph, collision.Position));
			};
			Drive(1f, 0f, 0f);
			for (int i = 0; i < 900 && car.Position.z < 75f; i++)
			{
				EngineLoop.Step(1);
				if (i % 60 == 0) Console.WriteLine(F("  {0,6:0.00}  {1,5:0.0} km/h at {2}", Time.time, car.LongitudinalVelocity * Drasario.Common.Constants.MpsToKmph, car.Position));
			}
			Console.WriteLine(F("  {0,6:0.00}  {1,5:0.0} km/h at {2}, {3} friction events", Time.time, car.LongitudinalVelocity * Drasario.Common.Constants.MpsToKmph, car.Position, frictions));
		}

		// the same on each surface: up to 50 km/h straight on, then a steady turn of the wheel for two seconds
		static void Surfaces()
		{
			Console.WriteLine("surfaces: asphalt, and grass beyond z = 150 (material data: front/rear extra lateral and longitudinal friction scale, damping)");
			Console.WriteLine("    time   km/h  wheels on  front grip lat/long  rear grip lat/long  yaw deg/s  radius m");
			foreach (float z in new[] { 0f, 300f })
			{
				CarDynamics car = Build(new Vector3(-100f, 0f, z), 0f);
				MaterialData data = Find(car, z < 150f ? "Asphalt" : "Grass");
				Console.WriteLine(F("  {0} ({1}): lateral {2:0.00}/{3:0.00}, longitudinal {4:0.00}/{5:0.00}, damping {6:0}", data.MaterialName, data.MaterialCategory,
					data.FrontAxleExtraLateralFrictionScale, data.RearAxleExtraLateralFrictionScale, data.FrontAxleExtraLongitudinalFrictionScale,
					data.RearAxleExtraLongitudinalFrictionScale, data.DampingCoefficient));
				Axle front = car.FourWheelElement.FrontAxle, rear = car.FourWheelElement.RearAxle;
				float turning = -1f;
				for (int i = 0; i < 1200 && (turning < 0f || Time.time - turning < 2.01f); i++)
				{
					float kmph = car.LongitudinalVelocity * Drasario.Common.Constants.MpsToKmph;
					if (turning < 0f && kmph >= 50f) turning = Time.time;
					if (turning >= 0f && Mathf.RoundToInt((Time.time - turning) * 60f) % 30 == 0)
					{
						MaterialData ground = front.LeftWheel.GroundMaterialData;
						float yaw = car.AngularVelocity.y;
						Console.WriteLine(F("  {0,6:0.00} {1,6:0.0}  {2,-9} {3,9:0.000}/{4:0.000} {5,12:0.000}/{6:0.000} {7,10:0.0} {8,9}  drift context {9}", Time.time, kmph,
							ground != null ? ground.MaterialName : "-", front.LateralFriction, front.LongitudinalFriction, rear.LateralFriction, rear.LongitudinalFriction,
							yaw * Mathf.Rad2Deg, Mathf.Abs(yaw) > 0.01f ? (car.LongitudinalVelocity / Mathf.Abs(yaw)).ToString("0.0", CultureInfo.InvariantCulture) : "-", car.DriftContext.State));
					}
					Drive(kmph < 50f ? 1f : 0.3f, 0f, turning < 0f ? 0f : 0.4f);
					EngineLoop.Step(1);
				}
			}
		}

		static MaterialData Find(CarDynamics car, string name)
		{
			MaterialData data;
			foreach (MeshCollider collider in UnityEngine.Object.FindObjectsOfType<MeshCollider>())
				if (collider.name == name && car.MeshColliderToMaterial.TryGetMaterialDataFromMeshCollider(collider, out data)) return data;
			return null;
		}

		// off the end of the platform at full throttle: the air context takes over from the normal context while the
		// wheels are off the ground (the car is jumping when far from it), and hands back on landing
		static void Air()
		{
			CarDynamics car = Build(new Vector3(-16f, 1f, 0f), 0f);
			Console.WriteLine("air: off the end of the 1 m platform at z = 30, until the car has landed");
			car.EventHandler += (sender, e) =>
			{
				if (e == Drasario.Vehicle.EventType.StartJumping || e == Drasario.Vehicle.EventType.StopJumping || e == Drasario.Vehicle.EventType.StartLanding || e == Drasario.Vehicle.EventType.StopLanding)
					Console.WriteLine(F("  {0,6:0.00}  event: {1}", Time.time, e));
			};
			AirContext air = car.AirContext;
			ContextState airState = air.State, normalState = car.NormalContext.State;
			Drive(1f, 0f, 0f);
			bool flown = false;
			for (int i = 0; i < 600 && !(flown && air.IsDisabled); i++)
			{
				EngineLoop.Step(1);
				if (air.State != airState || car.NormalContext.State != normalState || air.State == ContextState.Activation || air.State == ContextState.Deactivation)
					Console.WriteLine(F("  {0,6:0.00}  {1,5:0.0} km/h, height {2:0.00} m: air context {3} {4:0.00}, normal context {5} {6:0.00}, extra gravity {7:0.00}",
						Time.time, car.LongitudinalVelocity * Drasario.Common.Constants.MpsToKmph, car.Position.y, air.State, air.ActivationCoefficient, car.NormalContext.State, car.NormalContext.ActivationCoefficient, car.ExtraGravityCoefficient));
				flown |= air.IsActive;
				airState = air.State;
				normalState = car.NormalContext.State;
			}
		}

		// the oval of `example race`: a rolling start from 40 to 80 km/h over 2.5 s, ending at the grid; Start (the
		// host's call at the start of the race) puts the car back along the line by the ramp's distance
		static void Rolling()
		{
			RaceDemo.Track track = RaceDemo.ReadTrack(RaceDemo.DefaultTrackPath);
			RacingLine line = RaceDemo.BuildRacingLine(track, false);
			CarDynamics car = Build(track.Grid, track.Heading);
			car.Brain.CreateRacingLineAnalyzer(line, null, track.Checkpoints.ToArray(), 1);
			RollingStartContext rolling = car.SetTransform(track.Grid, Quaternion.AngleAxis(track.Heading, Vector3.up), true, true, default(Vector3), 2.5f, 40f, 80f);
			Console.WriteLine(F("rolling: the oval of `example race`, from 40 to 80 km/h over {0:0.0} m, to the grid at {1}", rolling.Distance, track.Grid));
			rolling.Start();
			Console.WriteLine(F("  {0,6:0.00}  put back at {1}, racing line distance {2:0.0} m", Time.time, car.Position, car.RacingLineDistance));
			for (int i = 0; i < 600 && !(rolling.IsDisabled && i > 60); i++)
			{
				EngineLoop.Step(1);
				if (i % 30 == 0 || rolling.IsDisabled)
					Console.WriteLine(F("  {0,6:0.00}  {1,5:0.0} km/h at {2}, racing line distance {3:0.0} m: rolling start context {4} {5:0.00}",
						Time.time, car.LongitudinalVelocity * Drasario.Common.Constants.MpsToKmph, car.Position, car.RacingLineDistance, rolling.State, rolling.ActivationCoefficient));
			}
		}

		#endregion
	}
}
