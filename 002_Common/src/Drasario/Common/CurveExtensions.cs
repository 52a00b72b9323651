/*
 * Extends Unity AnimationCurve with rebuild, scaling, smoothing and min/max helpers, and with
 * AddKey overloads that set each side's tangent mode. The mode bits are read and written through
 * reflection on Keyframe's private m_TangentMode field. Every rebuild path empties the curve,
 * re-adds the keys with AddKey and then calls UpdateAllTangents. That call recomputes linear
 * slopes from neighbouring keys and smooths any key marked smooth.
 */
using System.Reflection;
using UnityEngine;

namespace Drasario.Common
{
    public static class CurveExtensions
    {
        /// <summary>
        /// Assigning null to keys drops the old keys, and each AddKey then inserts by time. Unity
        /// adds no key where one already exists at the same time, so duplicate times collapse to
        /// the first key.
        /// </summary>
        public static void Set(this AnimationCurve curve, Keyframe[] keys)
        {
            curve.keys = null;
            for (int i = 0; i < keys.Length; ++i)
            {
                curve.AddKey(keys[i]);
            }
            UpdateAllTangents(curve);
        }

        public static void Set(this AnimationCurve curve, AnimationCurve otherCurve)
        {
            curve.Set(otherCurve.keys);
        }

        /// <summary>
        /// Keyframe is a struct and keys yields an array, so the edited value only reaches the
        /// curve through the Set rebuild. index must be non-negative; an index at or past the key
        /// count is ignored.
        /// </summary>
        public static void Set(this AnimationCurve curve, int index, float value)
        {
            var keys = curve.keys;
            if (keys != null && keys.Length > index)
            {
                keys[index].value = value;
                curve.Set(keys);
            }
        }

        /// <summary>
        /// Only key values are scanned, not the curve between keys. With no keys the result is
        /// float.MaxValue.
        /// </summary>
        public static float GetMinValue(this AnimationCurve curve)
        {
            var value = float.MaxValue;
            foreach (var key in curve.keys)
            {
                value = Mathf.Min(value, key.value);
            }
            return value;
        }

        /// <summary>
        /// With no keys this returns float.MinValue, the most negative finite float.
        /// </summary>
        public static float GetMaxValue(this AnimationCurve curve)
        {
            var value = float.MinValue;
            foreach (var key in curve.keys)
            {
                value = Mathf.Max(value, key.value);
            }
            return value;
        }

        public static void AddKey(this AnimationCurve curve, float time, float value, CurveTangentMode leftAndRight)
        {
            curve.AddKey(time, value, leftAndRight, leftAndRight);
        }

        /// <summary>
        /// The keyframe is boxed into an object so that FieldInfo.SetValue changes the boxed copy
        /// rather than a discarded temporary. It is unboxed into k afterwards.
        /// </summary>
        public static void AddKey(this AnimationCurve curve, float time, float value, CurveTangentMode left, CurveTangentMode right)
        {
            object keyframe = new Keyframe(time, value);
            SetKeyBroken(keyframe, true); // fix  the 2 modes dosent allow each other (force left and right )
            SetKeyTangentMode(keyframe, (int)CurveTangentDirection.Left, left);
            SetKeyTangentMode(keyframe, (int)CurveTangentDirection.Right, right);
            var k = (Keyframe) keyframe;
            // A stepped side gets an infinite tangent, which makes the curve hold its value on
            // that side instead of interpolating.
            if (left == CurveTangentMode.Stepped)
            {
                k.inTangent = float.PositiveInfinity;
            }
            if (right == CurveTangentMode.Stepped)
            {
                k.outTangent = float.PositiveInfinity;
            }
            curve.AddKey(k);
        }

        /// <summary>
        /// The layout used here is: bit 0 is the broken flag, bits 1–2 (mask 0x6) hold the left
        /// mode and bits 3–4 (mask 0x18) hold the right mode. The old bits for that side are
        /// cleared before OR-ing, so a mode value of 1 on the right yields 0x8. Mode values must
        /// fit in two bits, or they spill into the neighbouring field.
        /// </summary>
        private static void SetKeyTangentMode(object keyframe, int leftRight, CurveTangentMode mode)
        {
            var fi = typeof (Keyframe).GetField("m_TangentMode", BindingFlags.Instance
                                                                 | BindingFlags.Public
                                                                  |BindingFlags.NonPublic);
            var tangentMode = (int) fi.GetValue(keyframe);
            if (leftRight == (int)CurveTangentDirection.Left)
            {
                tangentMode &= ~0x6;
                tangentMode |= ((int) mode << 1);
            }
            else
            {
                tangentMode &= ~0x18;
                tangentMode |= ((int) mode << 3);
            }
            fi.SetValue(keyframe, tangentMode);
        }

        /// <summary>
        /// Reverses SetKeyTangentMode's packing: for the right side, 0x19 masks to 0x18 and shifts
        /// down to mode 3.
        /// </summary>
        private static CurveTangentMode GetKeyTangentMode (int tangentMode, int leftRight)
        {
            if (leftRight == (int)CurveTangentDirection.Left)
            {
                return (CurveTangentMode) ((tangentMode & 0x6) >> 1);
            }
            return (CurveTangentMode) ((tangentMode & 0x18) >> 3);
        }

        private static CurveTangentMode GetKeyTangentMode(Keyframe keyframe, int leftRight)
        {
            var fi = typeof (Keyframe).GetField("m_TangentMode", BindingFlags.Instance
                                                                 | BindingFlags.Public
                                                                 | BindingFlags.NonPublic);

            return GetKeyTangentMode((int) fi.GetValue(keyframe), leftRight);
        }

        /// <summary>
        /// Sets or clears only bit 0, leaving both side modes intact.
        /// </summary>
        private static void SetKeyBroken(object keyframe, bool broken)
        {
            var fi = typeof (Keyframe).GetField("m_TangentMode", BindingFlags.Instance
                                                                 | BindingFlags.Public
                                                                 | BindingFlags.NonPublic);

            var tangentMode = (int) fi.GetValue(keyframe);
            if (broken)
            {
                tangentMode |= 1;
            }
            else
            {
                tangentMode &= ~0x1;
            }
            fi.SetValue(keyframe, tangentMode);
        }

        public static void UpdateAllTangents(this AnimationCurve curve)
        {
            for (int i = 0; i < curve.keys.Length; i++)
            {
                curve.UpdateTangents(i);
            }
        }

        /// <summary>
        /// key is a local copy, so the second MoveKey writes both the new in tangent and the new
        /// out tangent. The first key skips its left side and the last key skips its right side,
        /// since they have no neighbour there. A key that is smooth on either side goes to
        /// SmoothTangents with weight 0, which recomputes both its tangents.
        /// </summary>
        public static void UpdateTangents(this AnimationCurve curve, int index)
        {
            Keyframe key = curve[index];
            if (GetKeyTangentMode(key, (int)CurveTangentDirection.Left) == CurveTangentMode.Linear && index >= 1)
            {
                key.inTangent = CalculateLinearTangent(curve, index, index - 1);
                curve.MoveKey(index, key);
            }
            if (GetKeyTangentMode(key, (int)CurveTangentDirection.Right) == CurveTangentMode.Linear && index + 1 < curve.length)
            {
                key.outTangent = CalculateLinearTangent(curve, index, index + 1);
                curve.MoveKey(index, key);
            }
            if (GetKeyTangentMode(key, (int)CurveTangentDirection.Left) == CurveTangentMode.Smooth || GetKeyTangentMode(key, (int)CurveTangentDirection.Right) == CurveTangentMode.Smooth)
            {
                curve.SmoothTangents(index, 0);
            }
        }

        /// <summary>
        /// Slope of the segment joining the two keys, the same in either order: keys (0, 0) and (2,
        /// 4) give 2.
        /// </summary>
        private static float CalculateLinearTangent(this AnimationCurve curve, int index, int toIndex)
        {
            return (curve[index].value - curve[toIndex].value) / (curve[index].time - curve[toIndex].time);
        }

        /// <summary>
        /// The keys are copied before the curve is emptied, then re-added with scaled times. A
        /// negative scale reverses their order. A scale of 0 puts every key at time 0, so only the
        /// first key is kept.
        /// </summary>
        public static void ScaleTime(this AnimationCurve curve, float scale)
        {
            Keyframe[] keys = curve.keys;
            curve.keys = null;
            for (int i = 0; i < keys.Length; ++i)
            {
                keys[i].time *= scale;
                curve.AddKey(keys[i]);
            }
            UpdateAllTangents(curve);
        }

        /// <summary>
        /// Stored tangents stay as they were, except where UpdateAllTangents recomputes linear or
        /// smooth sides.
        /// </summary>
        public static void ScaleValue(this AnimationCurve curve, float scale)
        {
            Keyframe[] keys = curve.keys;
            curve.keys = null;
            for (int i = 0; i < keys.Length; ++i)
            {
                keys[i].value *= scale;
                curve.AddKey(keys[i]);
            }
            UpdateAllTangents(curve);
        }

        /// <summary>
        /// Each pass averages a key's two neighbours in place, so a key already sees its left
        /// neighbour's new value. The end keys never change, and curves with fewer than three keys
        /// are left as they were. Values 0, 4, 0, 4 become 0, 0, 2, 4 after one pass.
        /// </summary>
        public static void Smooth(this AnimationCurve curve, int iterationCount)
        {
            Keyframe[] keys = curve.keys;
            curve.keys = null;
            while (iterationCount-- > 0)
            {
                for (int i = 1; i < keys.Length - 1; ++i)
                {
                    keys[i].value = 0.5f*(keys[i - 1].value + keys[i + 1].value);
                }
            }

            for (int i = 0; i < keys.Length; ++i)
            {
                curve.AddKey(keys[i]);
            }
            UpdateAllTangents(curve);
        }
    }
}
