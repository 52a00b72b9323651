/*
 * Represents one cubic Bezier segment by its four control points and evaluates it from power-basis
 * coefficients cached by the constructor. GetPosition, GetTangent and GetTransform are therefore
 * cheap polynomial evaluations, and ComputeLength and ComputeNearestTime approximate by sampling
 * GetPosition. GetTransform passes the tangent and position to Matrix4x4Extensions.SetLookAt,
 * which builds a frame around the world up axis.
 */
using UnityEngine;

namespace Drasario.Common
{
	public struct Bezier
	{
		private Vector3 _p1;
		private Vector3 _p2;
		private Vector3 _p3;
		private Vector3 _p4;

		/// <summary>
		/// Power-basis form of the curve, position = _coef1*t^3 + _coef2*t^2 + _coef3*t + _p1;
		/// _coef13 and _coef22 hold 3*_coef1 and 2*_coef2, the coefficients of the first
		/// derivative.
		/// </summary>
		private Vector3 _coef1;
		private Vector3 _coef2;
		private Vector3 _coef3;
		private Vector3 _coef13;
		private Vector3 _coef22;

		public Bezier(Vector3 p1, Vector3 p2, Vector3 p3, Vector3 p4)
		{
			_p1 = p1;
			_p2 = p2;
			_p3 = p3;
			_p4 = p4;

			Vector3 _3p1 = p1 * 3.0f;
			Vector3 _3p2 = p2 * 3.0f;
			Vector3 _3p3 = p3 * 3.0f;

			_coef1 = p4 - _3p3 + _3p2 - _p1;
			_coef2 = _3p3 - p2 * 6.0f + _3p1;
			_coef3 = _3p2 - _3p1;

			_coef13 = _coef1 * 3.0f;
			_coef22 = _coef2 * 2.0f;
		}

		public Vector3 GetPosition(float time)
		{
			float squareTime = time * time;
			return _coef1 * (squareTime * time) + _coef2 * squareTime + _coef3 * time + _p1;
		}

		public Vector3 GetTangent(float time)
		{
			Vector3 derivative = _coef13 * (time * time) + time * _coef22 + _coef3;
			return derivative.normalized;
		}

		public void GetTransform(ref Matrix4x4 matrix, float time)
		{
			Vector3 tangent = GetTangent(time);
			Vector3 position = GetPosition(time);
			Matrix4x4Extensions.SetLookAt(ref matrix, tangent, position);
		}

		public Matrix4x4 GetTransform(float time)
		{
			var matrix = Matrix4x4.identity;
			GetTransform(ref matrix, time);
			return matrix;
		}

		/// <summary>
		/// Sums the chord lengths over iterationCount equal parameter steps; with 4, samples at t =
		/// 0, 0.25, 0.5, 0.75 and 1 give four chords. Time grows by repeated addition, so the last
		/// sample may land slightly off 1.
		/// </summary>
		public float ComputeLength(int iterationCount)
		{
			float length = 0.0f;
			var previousPoint = GetPosition(0.0f);
			float step = 1.0f / iterationCount;
			float time = step;
			for (int i = 0; i < iterationCount; ++i)
			{
				var currentPoint = GetPosition(time);
				length += (currentPoint - previousPoint).magnitude;
				previousPoint = currentPoint;
				time += step;
			}
			return length;
		}

		/// <summary>
		/// Splits the curve into iterationCount - 1 chords (19 with the default, t = index / 19)
		/// and projects point onto each chord. It maps each projection to a parameter inside that
		/// chord's range and keeps the parameter whose curve point is closest; squaredDistance
		/// receives that closest squared distance.
		/// </summary>
		public float ComputeNearestTime(Vector3 point, out float squaredDistance, int iterationCount = 20)
		{
			float nearestTime = 0.0f;
			float minSquaredDistance = 0.0f;

			float previousTime = 0.0f;
			Vector3 previousPoint = GetPosition(previousTime);

			float invertedStepCount = 1.0f / (iterationCount - 1.0f);

			for (int index = 1; index < iterationCount; ++index)
			{
				float currentTime = (float)index * invertedStepCount;
				var currentPoint = GetPosition(currentTime);

				var diff = currentPoint - previousPoint;
				float invertedDiffMagnitude = 1.0f / diff.magnitude;
				var normalizedDiff = diff * invertedDiffMagnitude;

				// Distance along the chord from previousPoint to the projection of point; dividing
				// by the chord length gives a fraction, which Mathf.Lerp clamps to 0..1 so the
				// guess stays between the two sample times.
				float d = Vector3.Dot(normalizedDiff, point) - Vector3.Dot(normalizedDiff, previousPoint);
				float time = Mathf.Lerp(previousTime, currentTime, d * invertedDiffMagnitude);

				var testedPoint = GetPosition(time);
				var diffPoint = testedPoint - point;
				float squaredDiffPointMagnitude = diffPoint.sqrMagnitude;
				if ((index == 1) || (squaredDiffPointMagnitude < minSquaredDistance))
				{
					minSquaredDistance = squaredDiffPointMagnitude;
					nearestTime = time;
				}

				previousPoint = currentPoint;
				previousTime = currentTime;
			}

			squaredDistance = minSquaredDistance;
			return nearestTime;
		}

		/// <summary>
		/// Same cubic as GetPosition, but its coefficients are rebuilt from the control points on
		/// every call.
		/// </summary>
		public Vector3 GetPointByParameter(float t)
		{
			Vector3 c = (3.0f * (_p2 - _p1));
			Vector3 b = (3.0f * (_p3 - _p2) - c);
			Vector3 a = (_p4 - _p1 - c - b);

			float t2 = t * t;
			float t3 = t2 * t;

			return (a * t3 + b * t2 + c * t + _p1);
		}

		public Vector3 GetDerivate(float t)
		{
			float t2 = t * t;

			float b30 = -3f + 6f * t - 3f * t2;
			float b31 = 3f - 12f * t + 9f * t2;
			float b32 = 6f * t - 9f * t2;
			float b33 = 3f * t2;

			return _p1 * b30 + _p2 * b31 + _p3 * b32 + _p4 * b33;
		}

		public Vector3 GetSecondDerivate(float t)
		{
			float b30 = 6f - 6f * t;
			float b31 = -12f + 18f * t;
			float b32 = 6f - 18f * t;
			float b33 = 6f * t;

			return _p1 * b30 + _p2 * b31 + _p3 * b32 + _p4 * b33;
		}

		/// <summary>
		/// Signed radius of the curve projected onto the XZ plane, (x'^2 + z'^2)^1.5 / (x'z'' -
		/// x''z'); its sign follows the turning direction.
		/// </summary>
		public float GetCurvatureRadiusXZ(float t)
		{
			Vector3 derivate = GetDerivate(t);
			Vector3 secondDerivate = GetSecondDerivate(t);

			float squaredNorm = derivate.x * derivate.x + derivate.z * derivate.z;
			float num = Mathf.Sqrt(Mathf.Pow(squaredNorm, 3));
			float den = derivate.x * secondDerivate.z - secondDerivate.x * derivate.z;

			return num / den;
		}
	}
}
