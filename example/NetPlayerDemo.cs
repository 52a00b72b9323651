// Two cars, the second following the first through the network player (V13): each car has a NetworkPlayer of
// player 1 on its own NetworkClient (the engine stand-in relays the bytes a client sends to the other clients). The
// leader is driven from the car's input script; its player sends its motion after each physics step. The follower
// is a remote car as the game shows one: set on the ground but not started (no initial motion), so it simulates and
// sends nothing, and the motion its player receives is applied to it and to its physics body.
// Prints every half second both positions, the follower's speed and the packets relayed each way.
//   example netplayer [inputs file] [seconds]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using Drasario.Vehicle;

namespace Drasario.Example
{
	public static class NetPlayerDemo
	{
		public static int Run(string[] args)
		{
			string script = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "data", "car-inputs.txt");
			float seconds = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 10f;
			List<float[]> steps = new List<float[]>();
			foreach (string line in File.ReadAllLines(script))
			{
				string text = line.Split('#')[0].Trim();
				if (text.Length > 0) steps.Add(Array.ConvertAll(text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries), v => float.Parse(v, CultureInfo.InvariantCulture)));
			}

			byte[] description = File.ReadAllBytes(CarScene.DescriptionPath);
			CarDynamics leader = CarScene.Build(description, Vector3.zero);
			CarDynamics follower = BuildRemote(description, new Vector3(4f, 0f, -10f));
			// the two cars stand at the same place: their bodies don't meet (as the game keeps remote cars off the hero)
			Physics.IgnoreLayerCollision(leader.gameObject.layer, follower.gameObject.layer, true);

			NetworkClient leaderClient = new NetworkClient(), followerClient = new NetworkClient();
			int toFollower = 0, toLeader = 0;
			followerClient.BytesReceived += bytes => toFollower++;
			leaderClient.BytesReceived += bytes => toLeader++;
			using (NetworkPlayer leaderPlayer = new NetworkPlayer(leaderClient, 1, leader))
			using (NetworkPlayer followerPlayer = new NetworkPlayer(followerClient, 1, follower))
			{
				Console.WriteLine("leader and follower: player 1 on two clients; follower starts at " + Format(follower.transform.position));
				Console.WriteLine("    time  leader position          follower position         km/h  packets to follower / to leader");
				float start = Time.time, nextPrint = 0f;
				int next = 0;
				while (Time.time - start <= seconds)
				{
					float time = Time.time - start;
					for (; next < steps.Count && steps[next][0] <= time; next++)
					{
						Input.SetAxis("Throttle", steps[next][1]);
						Input.SetAxis("Brake", steps[next][2]);
						Input.SetAxis("Steering", steps[next][3]);
					}
					if (time >= nextPrint - 1e-4f)
					{
						Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  {0,6:0.00}  {1}  {2}  {3,5:0.0}  {4} / {5}",
							time, Format(leader.transform.position), Format(follower.transform.position), follower.LongitudinalVelocity * Drasario.Common.Constants.MpsToKmph, toFollower, toLeader));
						nextPrint += 0.5f;
					}
					EngineLoop.Step(1);
				}
			}
			NetworkClient.ShutdownAll();
			return 0;
		}

		/// <summary>A car as the game shows a remote player: tuned and set on the ground at position, its motion applied
		/// to its physics body, but not started.</summary>
		public static CarDynamics BuildRemote(byte[] description, Vector3 position)
		{
			CarDynamics car = CarScene.BuildCar("Remote");
			bool isOutdated;
			if (!car.TryDeserializeDescription(description, out isOutdated))
				throw new InvalidDataException("the car description can't be read");
			car.Initialize(false);
			EngineLoop.Step(1);
			car.SetTransform(position, Quaternion.identity, true, false);
			car.IsMotionAppliedToPhysX = true;
			return car;
		}

		static string Format(Vector3 v)
		{
			return string.Format(CultureInfo.InvariantCulture, "({0,6:0.0} {1,5:0.00} {2,6:0.0})", v.x, v.y, v.z);
		}
	}
}
