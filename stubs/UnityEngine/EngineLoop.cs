// Stands in for the Unity engine's frame loop, the engine's own part, which no script calls: the host steps frames with EngineLoop.Step. Each frame sends
// Start (once, to behaviours not started yet), FixedUpdate for each Time.fixedDeltaTime that fits in the frame
// (each pass followed by Physics.Simulate), Update, the coroutines, LateUpdate, then the end-of-frame coroutines.
// Messages are found by name via reflection, whatever their access, as Unity does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public static partial class EngineLoop
	{
		// the scripts in the order they were added
		internal static readonly List<MonoBehaviour> s_Scripts = new List<MonoBehaviour>();

		/// <summary>The length of a frame in unscaled seconds.</summary>
		public static float FrameDeltaTime = 1f / 60f;

		/// <summary>Runs that many frames.</summary>
		public static void Step(int frames = 1)
		{
			for (int i = 0; i < frames; i++) StepFrame();
		}

		static void StepFrame()
		{
			s_Scripts.RemoveAll(script => script.m_Destroyed);

			Time.frameCount++;
			Time.s_UnscaledTime += FrameDeltaTime;
			Time.s_DeltaTime = FrameDeltaTime * Time.timeScale;
			Time.s_Time += Time.s_DeltaTime;

			SendStart();
			while (Time.fixedDeltaTime > 0f && Time.s_FixedTime + Time.fixedDeltaTime <= Time.s_Time + 1e-7)
			{
				Time.s_FixedTime += Time.fixedDeltaTime;
				Time.s_InFixedTimeStep = true;
				try
				{
					SendToScripts("FixedUpdate");
					Physics.Simulate(Time.fixedDeltaTime);
					Coroutine.Run(Coroutine.Pass.FixedUpdate);
				}
				finally { Time.s_InFixedTimeStep = false; }
			}
			SendStart();
			SendToScripts("Update");
			Coroutine.Run(Coroutine.Pass.Update);
			SendToScripts("LateUpdate");
			Coroutine.Run(Coroutine.Pass.EndOfFrame);
		}

		static void SendStart()
		{
			foreach (MonoBehaviour script in s_Scripts.ToArray())
				if (!script.m_Started && script.isActiveAndEnabled)
				{
					script.m_Started = true;
					SendMessage(script, "Start", null);
				}
		}

		// disabled behaviours, and those not started yet, get no updates
		static void SendToScripts(string message)
		{
			foreach (MonoBehaviour script in s_Scripts.ToArray())
				if (script.m_Started && script.isActiveAndEnabled) SendMessage(script, message, null);
		}

		/// <summary>Destroys every object and resets Time, PlayerPrefs and the other statics of the stand-in.</summary>
		public static void Reset()
		{
			foreach (Object obj in Object.s_Objects.ToArray())
			{
				GameObject gameObject = obj as GameObject;
				if (gameObject != null && gameObject.transform.parent == null) Object.DestroyImmediate(gameObject);
			}
			foreach (Object obj in Object.s_Objects.ToArray()) Object.DestroyImmediate(obj);
			foreach (Object obj in Object.s_Objects.ToArray()) obj.MarkDestroyed();
			s_Scripts.Clear();
			Coroutine.s_Running.Clear();
			Time.Reset();
			FrameDeltaTime = 1f / 60f;
			PlayerPrefs.DeleteAll();
			Application.platform = RuntimePlatform.LinuxPlayer;
			Application.targetFrameRate = -1;
			Resources.Reset();
			Random.Reset();
			ResetRendering();
			ResetOthers();
		}

		/// <summary>The other parts of the stand-in put back their statics here (in their own file of this partial class).</summary>
		static partial void ResetOthers();

		#region Messages

		static readonly Dictionary<(Type, string, bool), MethodInfo> s_Methods = new Dictionary<(Type, string, bool), MethodInfo>();

		// the method of that name declared by the script's class or a base class of the project, whatever its
		// access: one without parameters, or, when the message carries an argument, one taking it
		static MethodInfo FindMessage(Type type, string message, bool withArgument)
		{
			(Type, string, bool) key = (type, message, withArgument);
			MethodInfo method;
			if (s_Methods.TryGetValue(key, out method)) return method;
			const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
			for (int parameters = withArgument ? 1 : 0; method == null && parameters >= 0; parameters--)
				for (Type t = type; method == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
					foreach (MethodInfo candidate in t.GetMethods(flags))
						if (candidate.Name == message && candidate.GetParameters().Length == parameters && !candidate.IsGenericMethodDefinition)
						{
							method = candidate;
							break;
						}
			s_Methods[key] = method;
			return method;
		}

		/// <summary>Calls the script's message by name (with the argument if the method takes one); an exception is
		/// logged and the frame goes on, as in Unity. A Start that returns IEnumerator runs as a coroutine.</summary>
		internal static bool SendMessage(Object target, string message, object argument)
		{
			if (!(target is MonoBehaviour) && !(target is ScriptableObject)) return false;
			MethodInfo method = FindMessage(target.GetType(), message, argument != null);
			if (method == null) return false;
			object result = null;
			try
			{
				result = method.Invoke(target, method.GetParameters().Length == 0 ? null : new object[] { argument });
			}
			catch (TargetInvocationException e)
			{
				Debug.LogException(e.InnerException);
			}
			IEnumerator routine = result as IEnumerator;
			if (routine != null && target is MonoBehaviour) ((MonoBehaviour)target).StartCoroutine(routine);
			return true;
		}

		#endregion
	}
}
