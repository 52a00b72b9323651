// The engine stand-in on its own: two GameObjects carry a small script that counts the messages the engine
// sends it; the frames are stepped, the second object is disabled half way and both are destroyed at the end.
//   example scene [frames]
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Example
{
	/// <summary>
	/// MessageCounter adds one to a tally for every engine message it receives. Order keeps the
	/// messages in the order they first arrived and Counts keeps their totals; ToString joins the
	/// two as "Awake x1, Update x5". SceneDemo.Run gives the parent and its child one counter each
	/// and steps EngineLoop in two runs, turning the child's counter off between them. It then
	/// prints the clock, both tallies and the child's world position, and prints again after
	/// destroying the parent.
	/// </summary>
	public class MessageCounter : MonoBehaviour
	{
		public readonly List<string> Order = new List<string>();
		public readonly Dictionary<string, int> Counts = new Dictionary<string, int>();

		/// <summary>
		/// A message seen for the first time is set to 0 in Counts and appended to Order, and the
		/// shared increment then raises it to 1, so Order holds each name once.
		/// </summary>
		void Count(string message)
		{
			if (!Counts.ContainsKey(message))
			{
				Counts[message] = 0;
				Order.Add(message);
			}
			Counts[message]++;
		}

		void Awake() { Count("Awake"); }
		void OnEnable() { Count("OnEnable"); }
		void Start() { Count("Start"); }
		void FixedUpdate() { Count("FixedUpdate"); }
		void Update() { Count("Update"); }
		void LateUpdate() { Count("LateUpdate"); }
		void OnDisable() { Count("OnDisable"); }
		void OnDestroy() { Count("OnDestroy"); }

		public override string ToString()
		{
			List<string> parts = new List<string>();
			foreach (string message in Order) parts.Add(message + " x" + Counts[message]);
			return string.Join(", ", parts);
		}
	}

	public static class SceneDemo
	{
		public static int Run(string[] args)
		{
			// With no argument this is ten frames; an argument that is not a number makes
			// int.Parse throw.
			int frames = args.Length > 0 ? int.Parse(args[0]) : 10;

			GameObject car = new GameObject("Car");
			GameObject wheel = new GameObject("Wheel", typeof(MessageCounter));
			wheel.transform.parent = car.transform;
			wheel.transform.localPosition = new Vector3(1f, 0f, 2f);
			car.transform.position = new Vector3(0f, 0f, 10f);
			MessageCounter carCounter = car.AddComponent<MessageCounter>();
			MessageCounter wheelCounter = wheel.GetComponent<MessageCounter>();

			// These are integer halves. With 7 frames the first call steps 3 frames and the second
			// steps 7 - 3 = 4, so the two calls always add up to frames.
			EngineLoop.Step(frames / 2);
			wheelCounter.enabled = false;
			EngineLoop.Step(frames - frames / 2);
			Console.WriteLine(frames + " frames of " + EngineLoop.FrameDeltaTime.ToString("0.#####") + " s: Time.time " +
				Time.time.ToString("0.####") + " s, frameCount " + Time.frameCount + ", fixedDeltaTime " + Time.fixedDeltaTime);
			Console.WriteLine("Car   : " + carCounter);
			Console.WriteLine("Wheel : " + wheelCounter + " (disabled after frame " + frames / 2 + ")");
			Console.WriteLine("Wheel at " + wheel.transform.position + " under " + wheel.transform.parent.name);

			UnityEngine.Object.Destroy(car);
			// The counters are held references, so their tallies can still be printed after
			// Destroy to show what destroying the parent sent to each one.
			Console.WriteLine("after Destroy(Car): Car: " + carCounter + "; Wheel: " + wheelCounter);
			Console.WriteLine("car == null: " + (car == null) + ", wheel == null: " + (wheel == null) +
				", FindObjectOfType<MessageCounter>(): " + (UnityEngine.Object.FindObjectOfType<MessageCounter>() == null ? "null" : "found"));
			return 0;
		}
	}
}
