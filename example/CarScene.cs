// The car of the vehicle jobs as a scene holds it: a flat ground, and a car GameObject laid out as the game's
// car prefabs are (the children CarDynamics finds by name: H_Wheel.., Wheel.., Stator, Rotor, and the Bundle whose
// merged mesh sizes the collider), with a Rigidbody and CarDynamics, tuned from its description and driven by the
// engine's input axes (PlayerInputs), which an input script sets frame by frame; with the helpers that lay out the
// motorcycle and write the descriptions. Used by the example jobs and the tests.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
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
			return Build(() => BuildCar(), description, position, heading);
		}

		/// <summary>Ground, and the vehicle that build lays out, tuned from the description, the hero driven by the
		/// engine's input axes, started by one frame and set on the ground at position, heading degrees about up.</summary>
		public static T Build<T>(Func<T> build, byte[] description, Vector3 position, float heading) where T : Dynamics
		{
			// the game's start-up has used the common part long before a car loads: Utils' static constructor
			// registers the serializer's surrogate for the engine types (curves, vectors, bounds)
			RuntimeHelpers.RunClassConstructor(typeof(Drasario.Common.Utils).TypeHandle);
			BuildGround();
			T vehicle = build();
			bool isOutdated;
			if (!vehicle.TryDeserializeDescription(description, out isOutdated))
				throw new InvalidDataException("the " + vehicle.name.ToLowerInvariant() + " description can't be read");
			vehicle.Initialize(false);
			vehicle.IsHero = true;
			vehicle.Inputs = new PlayerInputs();
			EngineLoop.Step(1);
			vehicle.SetTransform(position, Quaternion.AngleAxis(heading, Vector3.up), true, true);
			return vehicle;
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

		/// <summary>A child GameObject of parent at the local position.</summary>
		public static GameObject Child(GameObject parent, string name, Vector3 localPosition)
		{
			GameObject child = new GameObject(name);
			child.transform.parent = parent.transform;
			child.transform.localPosition = localPosition;
			return child;
		}

		/// <summary>A mesh of these bounds, filtered and rendered by gameObject (as the merged meshes and rotors).</summary>
		public static void AddMesh(GameObject gameObject, Bounds bounds)
		{
			Mesh mesh = new Mesh();
			mesh.bounds = bounds;
			gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
			gameObject.AddComponent<MeshRenderer>();
		}

		#region Input scripts: "time throttle brake steer [handbrake]" a line, '#' starts a comment

		/// <summary>The steps of an input script, a line each.</summary>
		public static List<float[]> Read(string path)
		{
			List<float[]> steps = new List<float[]>();
			foreach (string line in File.ReadAllLines(path))
			{
				string text = line.Split('#')[0].Trim();
				if (text.Length == 0) continue;
				steps.Add(Array.ConvertAll(text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries), v => float.Parse(v, CultureInfo.InvariantCulture)));
			}
			return steps;
		}

		/// <summary>A step of the script (time, throttle, brake, steer, hand brake if given) on the engine's axes.</summary>
		public static void SetInputs(float[] step)
		{
			Input.SetAxis("Throttle", step[1]);
			Input.SetAxis("Brake", step[2]);
			Input.SetAxis("Steering", step[3]);
			Input.SetAxis("HandBrake", step.Length > 4 ? step[4] : 0f);
		}

		/// <summary>Steps frames for seconds from now, each step of the input script on the engine's axes from its time
		/// on, the script taken up at its time from; with a row, prints each step as it is set and the row of the time
		/// every half second.</summary>
		public static void Drive(List<float[]> steps, float seconds, Func<float, string> row = null, float from = 0f)
		{
			float start = Time.time - from, nextPrint = 0f;
			int next = 0;
			while (Time.time - start <= from + seconds)
			{
				float time = Time.time - start;
				for (; next < steps.Count && steps[next][0] <= time; next++)
				{
					float[] step = steps[next];
					SetInputs(step);
					if (row != null)
						Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  {0,6:0.00}  input: throttle {1} brake {2} steer {3}", time, step[1], step[2], step[3]));
				}
				if (row != null && time >= nextPrint - 1e-4f)
				{
					Console.WriteLine(row(time));
					nextPrint += 0.5f;
				}
				EngineLoop.Step(1);
			}
		}

		/// <summary>The gear as the jobs print it: R, N, 1, 2...</summary>
		public static string Gear(GearBoxRatio ratio)
		{
			return ratio == GearBoxRatio.Reverse ? "R" : ratio == GearBoxRatio.Neutral ? "N" : ((int)ratio - (int)GearBoxRatio.Neutral).ToString();
		}

		#endregion

		#region Descriptions

		/// <summary>Adds the keys, given as (time, value) pairs.</summary>
		public static void Curve(AnimationCurve curve, params float[] keys)
		{
			for (int i = 0; i + 1 < keys.Length; i += 2) curve.AddKey(keys[i], keys[i + 1]);
		}

		/// <summary>Sets a private field of the target, for the tuning arrays that no member sets.</summary>
		public static void SetField(object target, string name, object value)
		{
			target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
		}

		#endregion

		/// <summary>The heading in degrees about up, 0 facing +z, 90 facing +x.</summary>
		public static float Heading(Transform transform)
		{
			Vector3 forward = transform.forward;
			return Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
		}
	}
}
