// Stands in for the Unity engine's AnimationCurve: keys kept sorted by time, evaluated by cubic
// Hermite between neighbouring keys, wrapped before the first and after the last key.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	[Serializable]
	public sealed partial class AnimationCurve
	{
		readonly List<Keyframe> m_Curve = new List<Keyframe>();

		public WrapMode preWrapMode { get; set; } = WrapMode.ClampForever;
		public WrapMode postWrapMode { get; set; } = WrapMode.ClampForever;

		public int length { get { return m_Curve.Count; } }

		public Keyframe this[int index] { get { return m_Curve[index]; } }

		public Keyframe[] keys
		{
			get { return m_Curve.ToArray(); }
			set
			{
				m_Curve.Clear();
				if (value == null) return;
				m_Curve.AddRange(value);
				m_Curve.Sort((a, b) => a.time.CompareTo(b.time));
			}
		}

		// Index of the added key, or -1 when a key already stands at that time.
		public int AddKey(Keyframe key)
		{
			int index = 0;
			while (index < m_Curve.Count && m_Curve[index].time < key.time) index++;
			if (index < m_Curve.Count && m_Curve[index].time == key.time) return -1;
			m_Curve.Insert(index, key);
			return index;
		}

		// Adds a key with smooth tangents (the slopes to its neighbours); other keys keep theirs.
		public int AddKey(float time, float value)
		{
			int index = AddKey(new Keyframe(time, value));
			if (index != -1) SmoothTangents(index, 0f);
			return index;
		}

		// Removes the key at index and adds key; if another key stands at key.time the old time is kept.
		public int MoveKey(int index, Keyframe key)
		{
			float oldTime = m_Curve[index].time;
			m_Curve.RemoveAt(index);
			for (int i = 0; i < m_Curve.Count; i++)
			{
				if (m_Curve[i].time == key.time)
				{
					key.time = oldTime;
					break;
				}
			}
			return AddKey(key);
		}

		// Sets both tangents of the key to a blend of the slopes to its neighbours (0 gives their mean).
		public void SmoothTangents(int index, float weight)
		{
			int count = m_Curve.Count;
			if (index < 0 || index >= count || count < 2) return;
			Keyframe key = m_Curve[index];
			float m;
			if (index == 0)
			{
				m = SafeDivide(m_Curve[1].value - key.value, m_Curve[1].time - key.time);
			}
			else if (index == count - 1)
			{
				m = SafeDivide(key.value - m_Curve[index - 1].value, key.time - m_Curve[index - 1].time);
			}
			else
			{
				float m1 = SafeDivide(key.value - m_Curve[index - 1].value, key.time - m_Curve[index - 1].time);
				float m2 = SafeDivide(m_Curve[index + 1].value - key.value, m_Curve[index + 1].time - key.time);
				m = (1f + weight) * 0.5f * m1 + (1f - weight) * 0.5f * m2;
			}
			key.inTangent = m;
			key.outTangent = m;
			m_Curve[index] = key;
		}

		static float SafeDivide(float y, float x) { return Math.Abs(x) > 1E-10f ? y / x : 0f; }

		public float Evaluate(float time)
		{
			int count = m_Curve.Count;
			if (count == 0) return 0f;
			if (count == 1) return m_Curve[0].value;
			float begin = m_Curve[0].time;
			float end = m_Curve[count - 1].time;
			if (time < begin) time = Wrap(time, begin, end, preWrapMode);
			else if (time > end) time = Wrap(time, begin, end, postWrapMode);
			if (time <= begin) return m_Curve[0].value;
			if (time >= end) return m_Curve[count - 1].value;

			int right = 1;
			while (m_Curve[right].time < time) right++;
			Keyframe lhs = m_Curve[right - 1];
			Keyframe rhs = m_Curve[right];
			float dx = rhs.time - lhs.time;
			float t = 0f, m0 = 0f, m1 = 0f;
			if (dx != 0f)
			{
				t = (time - lhs.time) / dx;
				m0 = lhs.outTangent * dx;
				m1 = rhs.inTangent * dx;
			}
			if (float.IsInfinity(m0) || float.IsInfinity(m1) || float.IsNaN(m0) || float.IsNaN(m1)) return lhs.value;
			float t2 = t * t;
			float t3 = t2 * t;
			float a = 2f * t3 - 3f * t2 + 1f;
			float b = t3 - 2f * t2 + t;
			float c = t3 - t2;
			float d = -2f * t3 + 3f * t2;
			return a * lhs.value + b * m0 + c * m1 + d * rhs.value;
		}

		static float Wrap(float time, float begin, float end, WrapMode mode)
		{
			float range = end - begin;
			if (range == 0f) return begin;
			if (mode == WrapMode.Loop) return begin + Mathf.Repeat(time - begin, range);
			if (mode == WrapMode.PingPong) return begin + Mathf.PingPong(time - begin, range);
			return time < begin ? begin : end;
		}
	}
}
