// The car of the vehicle jobs as a scene holds it: a flat ground, and a car GameObject laid out as the game's
// car prefabs are (the children CarDynamics finds by name: H_Wheel.., Wheel.., Stator, Rotor, and the Bundle whose
// merged mesh sizes the collider), with a Rigidbody and CarDynamics, tuned from its description and driven by the
// engine's input axes (PlayerInputs). Used by the example jobs and the tests.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using Drasario.Vehicle;

namespace Drasario.Example
{
	public static class CarScene
	{
		// a small car: 2.4 m wheelbase, 1.45 m track, wheels of 0.3 m radius, a body of 1.65 x 1.2 x 3.8 m
		const float WheelBase = 2.4f, Track = 1.45f, WheelRadius = 0.3f;
		static readonly Vector3 BodySize = new Vector3(1.65f, 1.2f, 3.8f);

		/// <summary>The description of the small rear-wheel-drive car, copied beside the program from
		/// 001_DrasarioVehicle/data.</summary>
		public static string DescriptionPath { get { return Path.Combine(AppContext.BaseDirectory, "data", "small-rwd-car.bytes"); } }

		/// <summary>Ground, and the car tuned from the description, started by one frame and set on the ground at
		/// position, heading degrees about up (0 faces +z), as the game puts a car on its grid.</summary>
		public static CarDynamics Build(byte[] description, Vector3 position, float heading = 0f)
		{
			// the game's start-up has used the common part long before a car loads: Utils' static constructor
			// registers the serializer's surrogate for the engine types (curves, vectors, bounds)
			RuntimeHelpers.RunClassConstructor(typeof(Drasario.Common.Utils).TypeHandle);
			BuildGround();
			CarDynamics car = BuildCar();
			bool isOutdated;
			if (!car.TryDeserializeDescription(description, out isOutdated))
				throw new InvalidDataException("the car description can't be read");
			car.Initialize(false);
			car.IsHero = true;
			car.Inputs = new PlayerInputs();
			EngineLoop.Step(1);
			car.SetTransform(position, Quaternion.AngleAxis(heading, Vector3.up), true, true);
			return car;
		}

		/// <summary>A flat ground whose top is y = 0.</summary>
		public static GameObject BuildGround()
		{
			GameObject ground = new GameObject("Ground");
			BoxCollider box = ground.AddComponent<BoxCollider>();
			box.center = new Vector3(0f, -0.5f, 0f);
			box.size = new Vector3(10000f, 1f, 10000f);
			return ground;
		}

		/// <summary>The car's GameObject at the origin, untuned (Awake has built the parts of its CarDynamics).</summary>
		public static CarDynamics BuildCar(string name = "Car")
		{
			GameObject car = new GameObject(name);
			car.AddComponent<Rigidbody>();
			GameObject bundle = Child(car, "Bundle", Vector3.zero);
			AddMesh(Child(bundle, "MergedMesh Car_osp_RES", Vector3.zero), new Bounds(new Vector3(0f, 0.15f + 0.5f * BodySize.y, 0f), BodySize));
			foreach (string wheel in new[] { "FL", "FR", "RL", "RR" })
			{
				Vector3 hotSpot = new Vector3(wheel[1] == 'L' ? -0.5f * Track : 0.5f * Track, WheelRadius, wheel[0] == 'F' ? 0.5f * WheelBase : -0.5f * WheelBase);
				GameObject stator = Child(Child(Child(car, "H_Wheel" + wheel, hotSpot), "Wheel" + wheel, Vector3.zero), "Stator", Vector3.zero);
				AddMesh(Child(stator, "Rotor_RES", Vector3.zero), new Bounds(Vector3.zero, new Vector3(0.2f, 2f * WheelRadius, 2f * WheelRadius)));
			}
			return car.AddComponent<CarDynamics>();
		}

		static GameObject Child(GameObject parent, string name, Vector3 localPosition)
		{
			GameObject child = new GameObject(name);
			child.transform.parent = parent.transform;
			child.transform.localPosition = localPosition;
			return child;
		}

		static void AddMesh(GameObject gameObject, Bounds bounds)
		{
			Mesh mesh = new Mesh();
			mesh.bounds = bounds;
			gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
			gameObject.AddComponent<MeshRenderer>();
		}

		/// <summary>The heading in degrees about up, 0 facing +z, 90 facing +x.</summary>
		public static float Heading(Transform transform)
		{
			Vector3 forward = transform.forward;
			return Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
		}
	}
}
