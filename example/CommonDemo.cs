// The common part's start-up as a scene runs it: a scene script that is an auto-created singleton
// (BaseSceneSingleton) reaches StaticConstructorAttribute.Initialize, which builds the UpdateManager; the
// frames are stepped and it pumps a coroutine and a queued group of async operations to their end.
//   example common [count] [operation:frames ...]
// The coroutine counts to count, waiting one frame after odd numbers and two after even ones; each
// operation of the queued group works for its number of frames.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Example
{
	public class CommonDemoLoader : BaseSceneSingleton<CommonDemoLoader, SingletonAutoCreatable>
	{
		protected override void Initialize()
		{
			Console.WriteLine("frame " + Time.frameCount + ": " + name + ".Initialize");
		}
	}

	public static class CommonDemo
	{
		public static int Run(string[] args)
		{
			int count = args.Length > 0 ? int.Parse(args[0]) : 4;
			List<string> operations = new List<string>(args.Length > 1 ? args[1..] : new[] { "LoadTrack:3", "LoadCar:2" });

			CommonDemoLoader loader = CommonDemoLoader.Instance;
			SceneUpdateManager updateManager = UnityEngine.Object.FindObjectOfType<SceneUpdateManager>();
			Console.WriteLine("singleton " + loader.name + " (tag " + loader.gameObject.tag + "), StaticConstructor initialized: " +
				StaticConstructorAttribute.initialized + ", update manager: " + (updateManager == null ? "none" : updateManager.name));

			CoroutineEx coroutine = CoroutineManager.Start(Count(count));

			QueuedAsyncOperations group = new QueuedAsyncOperations();
			foreach (string operation in operations)
			{
				string[] parts = operation.Split(':');
				IAsyncOperation child = new IAsyncOperation(Work(parts[0], parts.Length > 1 ? int.Parse(parts[1]) : 1), parts[0]);
				child.Start += op => Console.WriteLine("frame " + Time.frameCount + ": " + op.Name + " starts");
				child.Done += op => Console.WriteLine("frame " + Time.frameCount + ": " + op.Name + " done");
				group.AddOperation(child);
			}
			group.Done += op => Console.WriteLine("frame " + Time.frameCount + ": queued group done");
			AsyncOperationManager manager = TrueSingleton<AsyncOperationManager>.Instance;
			manager.AddQueuedOperation(group);

			int frames = 0;
			while ((!coroutine.IsDone || manager.HasQueuedOperations) && frames < 1000)
			{
				EngineLoop.Step();
				frames++;
			}
			Console.WriteLine("after " + frames + " frames: coroutine done " + coroutine.IsDone + ", group done " + group.IsDone +
				" (successful " + group.IsSuccessFull + "), operations still queued: " + manager.HasQueuedOperations);
			foreach (KeyValuePair<string, TimeSpan> stat in manager.Stats)
				Console.WriteLine("  stats " + stat.Key + ": " + stat.Value.TotalMilliseconds.ToString("0.###") + " ms");
			return coroutine.IsDone && group.IsDone ? 0 : 1;
		}

		static IEnumerator Count(int count)
		{
			for (int i = 1; i <= count; i++)
			{
				Console.WriteLine("frame " + Time.frameCount + ": coroutine " + i);
				if (i % 2 == 0) yield return 2;
				else yield return null;
			}
			Console.WriteLine("frame " + Time.frameCount + ": coroutine ends");
		}

		static IEnumerator Work(string name, int frames)
		{
			for (int i = 1; i <= frames; i++)
			{
				Console.WriteLine("frame " + Time.frameCount + ": " + name + " step " + i + "/" + frames);
				yield return null;
			}
		}
	}
}
