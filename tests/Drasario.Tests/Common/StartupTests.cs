/*
 * Tests scene start-up and the asynchronous machinery: scene singletons, the static start-up they
 * trigger, and coroutines and async operations advanced frame by frame. CommonScene.Start resets
 * EngineLoop and clears the start-up flag before touching CommonTestLoader.Instance, so each test
 * that calls it begins from a fresh loop with a new UpdateManager. EngineLoop.Step then drives
 * frames by hand. The small types at the top serve as fixtures to be created, counted or made to
 * fail.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using Xunit;

namespace Drasario.Tests.Common
{
	public class CommonTestLoader : BaseSceneSingleton<CommonTestLoader, SingletonAutoCreatable>
	{
		/// <summary>
		/// A static count of Initialize calls. Tests compare it with its value before they start,
		/// since it carries over between tests.
		/// </summary>
		public static int Initialized;
		protected override void Initialize() { Initialized++; }
	}

	/// <summary>
	/// A plain singleton with none in the scene: its Instance is expected to log an error and give
	/// null.
	/// </summary>
	public class CommonTestManager : Singleton<CommonTestManager> { }

	public class CommonTestSettings : SingletonScriptableObject<CommonTestSettings> { }

	public static class CommonTestThrowingStart
	{
		/// <summary>
		/// While set, StaticConstructor throws; StaticConstructorErrorsAreLoggedAndStartGoesOn
		/// expects that message in the log.
		/// </summary>
		public static bool Throw;
		static void StaticConstructor() { if (Throw) throw new InvalidOperationException("start failed"); }
	}

	class FailingOperation : IAsyncOperation
	{
		/// <summary>
		/// Waits one frame and then records the error "x", which a group holding this operation
		/// takes on.
		/// </summary>
		public override IEnumerator OnExecute() { yield return null; _SetError("x"); }
	}

	/// <summary>A scene's start: the first scene singleton runs StaticConstructorAttribute.Initialize, which makes the UpdateManager that pumps coroutines and operations.</summary>
	static class CommonScene
	{
		public static CommonTestLoader Start()
		{
			EngineLoop.Reset();
			// Clearing the flag makes the next scene singleton run the static start-up again for
			// the fresh loop.
			StaticConstructorAttribute.initialized = false;
			return CommonTestLoader.Instance;
		}

		public static List<string> CaptureLog(Action action)
		{
			var log = new List<string>();
			// Each entry reads "Type: message", the form the assertions search for.
			Application.LogCallback handler = (condition, stack, type) => log.Add(type + ": " + condition);
			Application.logMessageReceived += handler;
			// The handler is removed in finally so a throwing action cannot leave it on the static
			// event for later tests.
			try { action(); }
			finally { Application.logMessageReceived -= handler; }
			return log;
		}
	}

	public class StartupTests
	{
		// C3
		[Fact]
		public void SceneSingletonStartsTheUpdateManagerAndRejectsDuplicates()
		{
			int initialized = CommonTestLoader.Initialized;
			CommonTestLoader loader = CommonScene.Start();
			Assert.Equal(initialized + 1, CommonTestLoader.Initialized);
			Assert.Equal("CommonTestLoader", loader.name);
			Assert.Equal("DontSave", loader.gameObject.tag);
			Assert.Equal("UpdateManager", UnityEngine.Object.FindObjectOfType<SceneUpdateManager>().name);

			CommonTestLoader duplicate = null;
			List<string> log = CommonScene.CaptureLog(() => duplicate = new GameObject("second").AddComponent<CommonTestLoader>());
			// == goes through UnityEngine.Object's equality, so a component destroyed right after
			// being added also counts as null. Assert.Null would not see that case.
			Assert.True(duplicate == null);
			Assert.Same(loader, CommonTestLoader.Instance);
			Assert.Equal(initialized + 1, CommonTestLoader.Initialized);
			Assert.Contains("Warning: Singleton Drasario.Tests.Common.CommonTestLoader already present", log);

			CommonTestManager manager = null;
			// With no CommonTestManager in the scene, Instance is expected to give null and log an
			// error starting "An instance of".
			log = CommonScene.CaptureLog(() => manager = CommonTestManager.Instance);
			Assert.Null(manager);
			Assert.Contains(log, line => line.StartsWith("Error: An instance of"));

			CommonTestSettings settings = CommonTestSettings.Instance;
			Assert.Same(settings, CommonTestSettings.Instance);
			// HasInstance turns false straight after Destroy, with no frame step in between.
			UnityEngine.Object.Destroy(settings);
			Assert.False(CommonTestSettings.HasInstance);
		}

		[Fact]
		public void StaticConstructorErrorsAreLoggedAndStartGoesOn()
		{
			CommonTestThrowingStart.Throw = true;
			// The flag is static and outlives the test, so finally clears it even when an
			// assertion fails.
			try
			{
				List<string> log = CommonScene.CaptureLog(() => CommonScene.Start());
				Assert.Contains(log, line => line.Contains("start failed"));
				Assert.NotNull(UnityEngine.Object.FindObjectOfType<SceneUpdateManager>());
			}
			finally { CommonTestThrowingStart.Throw = false; }
		}

		static IEnumerator Routine(List<int> log)
		{
			log.Add(1);
			yield return null;
			log.Add(2);
			// Yielding 2 holds the routine one step longer than null: the trace shows no progress
			// at the second step.
			yield return 2;
			log.Add(3);
			// The nested routine starts in the same step, logging 4. The parent logs 5 in the step
			// where the nested routine finishes.
			yield return Nested(log);
			log.Add(5);
			yield return new CoroutineWaitForSeconds(0.05f);
			log.Add(6);
		}

		static IEnumerator Nested(List<int> log)
		{
			log.Add(4);
			yield return null;
		}

		// C1
		[Fact]
		public void CoroutineStepsByFramesNestedRoutinesAndSeconds()
		{
			CommonScene.Start();
			var log = new List<int>();
			CoroutineEx coroutine = CoroutineManager.Start(Routine(log));
			// Starting runs the routine up to its first yield, so "1" is logged before any step.
			var seen = new List<string> { string.Join("", log) };
			for (int frame = 0; frame < 4; frame++)
			{
				EngineLoop.Step();
				seen.Add(string.Join("", log));
			}
			// Each entry is the log after one more step: 2 on step 1, nothing on step 2, 3 and 4
			// on step 3, and 5 on step 4, when the wait for seconds begins.
			Assert.Equal(new[] { "1", "12", "12", "1234", "12345" }, seen);
			Assert.False(coroutine.IsDone);
			Thread.Sleep(60);
			EngineLoop.Step();
			Assert.Equal("123456", string.Join("", log));
			Assert.True(coroutine.IsDone);
		}

		static IEnumerator Work(string name, int frames, List<string> log)
		{
			for (int i = 1; i <= frames; i++)
			{
				log.Add(name + i);
				yield return null;
			}
		}

		static IAsyncOperation Operation(string name, int frames, List<string> log)
		{
			var operation = new IAsyncOperation(Work(name, frames, log), name);
			// The Done handler logs "<name> done", which marks where each operation ends in the
			// trace.
			operation.Done += op => log.Add(op.Name + " done");
			return operation;
		}

		// C2
		[Fact]
		public void QueuedOperationsRunOneAfterAnotherAndParallelOnesTogether()
		{
			CommonScene.Start();
			var log = new List<string>();
			var queued = new QueuedAsyncOperations();
			queued.AddOperation(Operation("A", 2, log));
			queued.AddOperation(Operation("B", 1, log));
			queued.Done += op => log.Add("queue done");
			AsyncOperationManager manager = TrueSingleton<AsyncOperationManager>.Instance;
			// Stats are cleared first so the key check reflects this run only. Superset still
			// allows other keys.
			manager.ClearStats();
			manager.AddQueuedOperation(queued);
			// Six steps cover A's two frames and B's one, run one after the other. The expected
			// trace shows B starting only after A is done, and the queue finishing last.
			EngineLoop.Step(6);
			Assert.Equal("A1 A2 A done B1 B done queue done", string.Join(" ", log));
			Assert.True(queued.IsDone && queued.IsSuccessFull);
			Assert.False(manager.HasQueuedOperations);
			Assert.Superset(new HashSet<string> { "A", "B", "QueuedAsyncOperations" }, new HashSet<string>(manager.Stats.Keys));

			log.Clear();
			var parallel = new ParallelAsyncOperations();
			parallel.AddOperation(Operation("C", 2, log));
			parallel.AddOperation(Operation("D", 1, log));
			// Execute runs the first step of both children at once, so C1 and D1 appear before any
			// frame.
			parallel.Execute();
			Assert.Equal("C1 D1", string.Join(" ", log));
			EngineLoop.Step(4);
			Assert.True(parallel.IsDone);
			// The order of the two done lines is not checked, so they are compared as a sorted
			// set.
			Assert.Equal(new[] { "C done", "D done" }, new SortedSet<string>(log.FindAll(line => line.EndsWith("done"))));
		}

		static IEnumerator WaitFor(IAsyncOperation operation)
		{
			yield return operation;
		}

		[Fact]
		public void FailedChildFailsItsGroupAndAbortEndsTheOperation()
		{
			CommonScene.Start();
			var group = new QueuedAsyncOperations();
			group.AddOperation(new FailingOperation());
			bool doneEvent = false;
			group.Done += op => doneEvent = true;
			// A failing child fails the whole group: the group ends done, takes the child's error
			// "x", and does not raise Done.
			group.Execute();
			EngineLoop.Step(4);
			Assert.True(group.IsDone);
			Assert.Equal("x", group.Error);
			Assert.False(doneEvent);

			// int.MaxValue frames means this operation only ends when aborted.
			var endless = new IAsyncOperation(Work("E", int.MaxValue, new List<string>()), "E");
			endless.Execute();
			CoroutineEx waiter = CoroutineManager.Start(WaitFor(endless));
			EngineLoop.Step(2);
			// After Abort, two steps are enough for the operation to stop and for the coroutine
			// waiting on it to finish.
			endless.Abort();
			EngineLoop.Step(2);
			Assert.True(endless.IsDone);
			Assert.False(endless.IsRunning);
			Assert.True(waiter.IsDone);
		}
	}
}
