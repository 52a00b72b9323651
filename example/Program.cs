// The example host: plays the engine's part, builds a scene from the project's scripts, steps frames and prints.
using System;

namespace Drasario.Example
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			// With no arguments the job is "help", which falls to the usage text below and returns
			// 0.
			string job = args.Length > 0 ? args[0] : "help";
			// The range copies the arguments after the job name, so each demo reads its own
			// arguments from index 0; a lone job name gives an empty array, not null.
			string[] rest = args.Length > 1 ? args[1..] : new string[0];
			switch (job)
			{
				case "scene": return SceneDemo.Run(rest);
				case "network": return NetworkDemo.Run(rest);
				case "common": return CommonDemo.Run(rest);
				case "graphics": return GraphicsDemo.Run(rest);
				case "telemetry": return TelemetryDemo.Run(rest);
				case "race": return RaceDemo.Run(rest);
				case "car": return CarDemo.Run(rest);
				case "replay": return ReplayDemo.Run(rest);
				case "bike": return BikeDemo.Run(rest);
				case "netplayer": return NetPlayerDemo.Run(rest);
				case "car-description": return CarDescription.Run(rest);
				case "contexts": return ContextsDemo.Run(rest);
				case "dtd": return DtdDemo.Run(rest);
				default:
					Console.WriteLine("usage: example <job> [arguments]  (see README.md)\njobs: scene common network graphics car car-description bike replay race contexts netplayer telemetry dtd");
					// An unknown job prints the same usage but exits with 1; only "help" exits
					// with 0.
					return job == "help" ? 0 : 1;
			}
		}
	}
}
