// Stands in for the Unity engine's coroutines: Coroutine and the yield instructions, run by EngineLoop's frames
// as Unity runs them (null: next frame after Update; WaitForSeconds: after Update once the time has come;
// WaitForFixedUpdate: after the next FixedUpdate pass; WaitForEndOfFrame: after LateUpdate; a Coroutine or an
// IEnumerator: when that one ends; AsyncOperation: once it is done).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public class YieldInstruction { }

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal float m_Seconds;
		public WaitForSeconds(float seconds) { m_Seconds = seconds; }
	}

	public sealed class WaitForEndOfFrame : YieldInstruction { }

	public sealed class WaitForFixedUpdate : YieldInstruction { }

	public sealed class Coroutine : YieldInstruction
	{
		internal enum WaitKind { NextFrame, Seconds, FixedUpdate, EndOfFrame, Coroutine, AsyncOperation }
		internal enum Pass { FixedUpdate, Update, EndOfFrame }

		internal static readonly List<Coroutine> s_Running = new List<Coroutine>();

		internal readonly MonoBehaviour m_Owner;
		readonly IEnumerator m_Routine;
		internal bool m_Done;
		WaitKind m_Wait;
		int m_WaitFrame;
		double m_WaitUntil;
		Coroutine m_WaitCoroutine;
		AsyncOperation m_WaitOperation;

		Coroutine(MonoBehaviour owner, IEnumerator routine)
		{
			m_Owner = owner;
			m_Routine = routine;
		}

		// runs the routine at once up to its first yield, as StartCoroutine does
		internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
		{
			Coroutine coroutine = new Coroutine(owner, routine);
			s_Running.Add(coroutine);
			coroutine.Resume();
			return coroutine;
		}

		internal void Stop()
		{
			m_Done = true;
			s_Running.Remove(this);
		}

		void Resume()
		{
			while (!m_Done)
			{
				bool more;
				try { more = m_Routine.MoveNext(); }
				catch (Exception e)
				{
					Debug.LogException(e);
					more = false;
				}
				if (m_Done) return;
				if (!more)
				{
					Finish();
					return;
				}
				if (Wait(m_Routine.Current)) return;
			}
		}

		// false when the yielded thing is already over and the routine goes on at once
		bool Wait(object yielded)
		{
			m_WaitFrame = Time.frameCount;
			m_Wait = WaitKind.NextFrame;
			if (yielded is WaitForSeconds)
			{
				m_Wait = WaitKind.Seconds;
				m_WaitUntil = Time.s_CurrentTime + ((WaitForSeconds)yielded).m_Seconds - 1e-6;
			}
			else if (yielded is WaitForFixedUpdate) m_Wait = WaitKind.FixedUpdate;
			else if (yielded is WaitForEndOfFrame) m_Wait = WaitKind.EndOfFrame;
			else if (yielded is Coroutine || yielded is IEnumerator)
			{
				Coroutine inner = yielded as Coroutine ?? Start(m_Owner, (IEnumerator)yielded);
				if (inner.m_Done) return false;
				m_Wait = WaitKind.Coroutine;
				m_WaitCoroutine = inner;
			}
			else if (yielded is AsyncOperation)
			{
				m_WaitOperation = (AsyncOperation)yielded;
				if (m_WaitOperation.isDone) return false;
				m_Wait = WaitKind.AsyncOperation;
			}
			return true;
		}

		void Finish()
		{
			m_Done = true;
			s_Running.Remove(this);
			foreach (Coroutine waiting in s_Running.ToArray())
				if (!waiting.m_Done && waiting.m_Wait == WaitKind.Coroutine && waiting.m_WaitCoroutine == this)
				{
					waiting.m_WaitCoroutine = null;
					waiting.Resume();
				}
		}

		// EngineLoop's call at each point of the frame where coroutines go on
		internal static void Run(Pass pass)
		{
			foreach (Coroutine coroutine in s_Running.ToArray())
			{
				if (coroutine.m_Done) continue;
				if (coroutine.m_Owner == null || !coroutine.m_Owner.gameObject.activeInHierarchy)
				{
					coroutine.Stop();
					continue;
				}
				bool ready = false;
				switch (coroutine.m_Wait)
				{
					case WaitKind.FixedUpdate: ready = pass == Pass.FixedUpdate; break;
					case WaitKind.EndOfFrame: ready = pass == Pass.EndOfFrame; break;
					case WaitKind.NextFrame: ready = pass == Pass.Update && coroutine.m_WaitFrame < Time.frameCount; break;
					case WaitKind.Seconds: ready = pass == Pass.Update && Time.s_CurrentTime >= coroutine.m_WaitUntil; break;
					case WaitKind.AsyncOperation: ready = pass == Pass.Update && coroutine.m_WaitOperation.isDone; break;
				}
				if (ready) coroutine.Resume();
			}
		}
	}
}
