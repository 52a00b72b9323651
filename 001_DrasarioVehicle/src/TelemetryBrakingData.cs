/*
 * Records a braking run. For each of 300, 200, 100 and 50 km/h and 60 mph it notes the travelled
 * distance where speed fell through that value, placed with Utils.ClampedIntervalLerp between the
 * two samples. Each DistanceFrom property subtracts that point from the greatest distance seen,
 * which gives the stopping distance from that speed, or -1 if the speed was never crossed.
 */
using UnityEngine;
using Drasario.Common;

namespace Drasario.Vehicle
{
	public class TelemetryBrakingData : TelemetryData
	{
		#region Init Once
		/// <summary>
		/// Starts at 0, so the first sample can never register a crossing.
		/// </summary>
		private float _velocityInKmph;

		private float _distanceAt300Kmph = -1;
		private float _distanceAt200Kmph = -1;
		private float _distanceAt100Kmph = -1;
		private float _distanceAt50Kmph = -1;

		private float _maxDistance = -1;
		private float _distance = -1;

		private float _distanceAt60Mph = -1;
		#endregion

		public TelemetryBrakingData()
		{
		}

		#region Public properties

		public float DistanceFrom300Kmph
		{
			get
			{
				if (this._distanceAt300Kmph == -1)
				{
					return -1;
				}
				// Example: if 100 km/h is crossed at 40 m and the run reaches 75 m,
				// DistanceFrom100Kmph is 35.
				return this._maxDistance - this._distanceAt300Kmph;
			}
		}

		public float DistanceFrom200Kmph
		{
			get
			{
				if (this._distanceAt200Kmph == -1)
				{
					return -1;
				}
				return this._maxDistance - this._distanceAt200Kmph;
			}
		}

		public float DistanceFrom100Kmph
		{
			get
			{
				if (this._distanceAt100Kmph == -1)
				{
					return -1;
				}
				return this._maxDistance - this._distanceAt100Kmph;
			}
		}

		public float DistanceFrom50Kmph
		{
			get
			{
				if (this._distanceAt50Kmph == -1)
				{
					return -1;
				}
				return this._maxDistance - this._distanceAt50Kmph;
			}
		}

		public float DistanceFrom60Mph
		{
			get
			{
				if (this._distanceAt60Mph == -1)
				{
					return -1;
				}
				return this._maxDistance - this._distanceAt60Mph;
			}
		}

		#endregion

		#region Methods

		public override void Add(
					 float elapsedTime,
					 float powerInHp,
					 float velocityInKmph,
					 float velocityVariation,
					 float distance)
		{
			base.Add(elapsedTime, powerInHp, velocityInKmph, velocityVariation, distance);

			// As in the acceleration data, at most one km/h threshold is checked per sample,
			// chosen by the previous speed; the new speed must be strictly below it.
			if (this._velocityInKmph > 300.0f)
			{
				if (velocityInKmph < 300.0f)
				{
					this._distanceAt300Kmph = Utils.ClampedIntervalLerp(
													300.0f,
													this._velocityInKmph,
													velocityInKmph,
													this._distance,
													distance);
				}
			}
			else if (this._velocityInKmph > 200.0f)
			{
				if (velocityInKmph < 200.0f)
				{
					this._distanceAt200Kmph = Utils.ClampedIntervalLerp(
													200.0f,
													this._velocityInKmph,
													velocityInKmph,
													this._distance,
													distance);
				}
			}
			else if (this._velocityInKmph > 100.0f)
			{
				if (velocityInKmph < 100.0f)
				{
					this._distanceAt100Kmph = Utils.ClampedIntervalLerp(
													100.0f,
													this._velocityInKmph,
													velocityInKmph,
													this._distance,
													distance);
				}
			}
			else if (this._velocityInKmph > 50.0f)
			{
				if (velocityInKmph < 50.0f)
				{
					this._distanceAt50Kmph = Utils.ClampedIntervalLerp(
													50.0f,
													this._velocityInKmph,
													velocityInKmph,
													this._distance,
													distance);
				}
			}

			// Checked independently of the km/h chain, so it can fire on the same sample.
			if (this._velocityInKmph > Constants.Us60MphInKmph)
			{
				if (velocityInKmph < Constants.Us60MphInKmph)
				{
					this._distanceAt60Mph = Utils.ClampedIntervalLerp(
													Constants.Us60MphInKmph,
													this._velocityInKmph,
													velocityInKmph,
													this._distance,
													distance);
				}
			}

			this._velocityInKmph = velocityInKmph;
			// The maximum is kept rather than the last distance, so it holds the furthest point
			// reached.
			this._maxDistance = Mathf.Max(this._maxDistance, distance);
			this._distance = distance;
		}
		#endregion
	}
}
