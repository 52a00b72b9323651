/*
 * Records milestones of a full-throttle run as samples arrive in time order: times to 100, 200 and
 * 300 km/h and to 60 mph, times to 250 m, 400 m, 1 km and a quarter mile, and the top speed. Each
 * milestone is taken when the previous and current sample straddle its threshold, using
 * Utils.ClampedIntervalLerp over the two values and two times. Every result stays -1 until its
 * threshold is crossed.
 */
using UnityEngine;
using Drasario.Common;

namespace Drasario.Vehicle
{
	public class TelemetryAccelerationData : TelemetryData
	{
		#region Init Once
		private float _elapsedTime;
		private float _velocityInKmph;

		/// <summary>
		/// -1 marks a milestone not yet reached; the telemetry extractor tests TimeTo100Kmph
		/// against -1.
		/// </summary>
		private float _timeTo100Kmph = -1;
		private float _timeTo200Kmph = -1;
		private float _timeTo300Kmph = -1;

		private float _maxVelocityInKmph = -1;

		private float _timeTo250m = -1;
		private float _timeTo400m = -1;
		private float _timeTo1Km = -1;

		/// <summary>
		/// Starts at -1, so a first sample at distance 0 still counts as below every distance
		/// threshold.
		/// </summary>
		private float _distance = -1;

		private float _timeTo60Mph = -1;
		private float _timeToQuarterMile = -1;
		#endregion

		public TelemetryAccelerationData()
		{
		}

		#region Public properties

		#region Velocity

		public float TimeTo100Kmph { get { return this._timeTo100Kmph; } }

		public float TimeTo200Kmph { get { return this._timeTo200Kmph; } }

		public float TimeTo300Kmph { get { return this._timeTo300Kmph; } }

		public float MaxVelocityInKmph { get { return this._maxVelocityInKmph; } }


		#endregion

		#region Distance
		public float TimeTo250m { get { return this._timeTo250m; } }

		public float TimeTo400m { get { return this._timeTo400m; } }

		public float TimeTo1Km { get { return this._timeTo1Km; } }


		#endregion

		#region Mile Based

		public float TimeTo60Mph { get { return this._timeTo60Mph; } }

		public float TimeToQuarterMile { get { return this._timeToQuarterMile; } }



		#endregion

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

			// Only one km/h milestone is checked per sample, chosen by the previous speed: a
			// sample that jumps from 90 to 210 km/h sets TimeTo100Kmph but not TimeTo200Kmph. The
			// new speed must be strictly above the threshold.
			if (this._velocityInKmph < 100.0f)
			{
				if (velocityInKmph > 100.0f)
				{
					this._timeTo100Kmph = Utils.ClampedIntervalLerp(
												100.0f,
												this._velocityInKmph,
												velocityInKmph,
												this._elapsedTime,
												elapsedTime);
				}
			}
			else if (this._velocityInKmph < 200.0f)
			{
				if (velocityInKmph > 200.0f)
				{
					this._timeTo200Kmph = Utils.ClampedIntervalLerp(
												   200.0f,
												   this._velocityInKmph,
												   velocityInKmph,
												   this._elapsedTime,
												   elapsedTime);
				}
			}
			else if (this._velocityInKmph < 300.0f)
			{
				if (velocityInKmph > 300.0f)
				{
					this._timeTo300Kmph = Utils.ClampedIntervalLerp(
												   300.0f,
												   this._velocityInKmph,
												   velocityInKmph,
												   this._elapsedTime,
												   elapsedTime);
				}
			}


			// The 60 mph check is separate from the chain, so it can fire on the same sample as a
			// km/h milestone.
			if (this._velocityInKmph < Constants.Us60MphInKmph)
			{
				if (velocityInKmph > Constants.Us60MphInKmph)
				{
					this._timeTo60Mph = Utils.ClampedIntervalLerp(
												   Constants.Us60MphInKmph,
												   this._velocityInKmph,
												   velocityInKmph,
												   this._elapsedTime,
												   elapsedTime);
				}
			}

			// The previous speed is updated only after all speed checks, since they compare
			// against it.
			this._velocityInKmph = velocityInKmph;
			// Because it starts at -1, the maximum takes the first sample's speed.
			this._maxVelocityInKmph = Mathf.Max(this._maxVelocityInKmph, velocityInKmph);


			// Distance milestones follow the same one-per-sample chain, with the quarter mile
			// checked on its own.
			if (this._distance < 250.0f)
			{
				if (distance > 250.0f)
				{
					this._timeTo250m = Utils.ClampedIntervalLerp(
												 250.0f,
												 this._distance,
												 distance,
												 this._elapsedTime,
												 elapsedTime);
				}
			}
			else if (this._distance < 400.0f)
			{
				if (distance > 400.0f)
				{
					this._timeTo400m = Utils.ClampedIntervalLerp(
												 400.0f,
												 this._distance,
												 distance,
												 this._elapsedTime,
												 elapsedTime);
				}
			}
			else if (this._distance < 1000.0f)
			{
				if (distance > 1000.0f)
				{
					this._timeTo1Km = Utils.ClampedIntervalLerp(
												1000.0f,
												this._distance,
												distance,
												this._elapsedTime,
												elapsedTime);
				}
			}



			if (this._distance < Constants.Mile_4)
			{
				if (distance > Constants.Mile_4)
				{
					this._timeToQuarterMile = Utils.ClampedIntervalLerp(
													 Constants.Mile_4,
													 this._distance,
													 distance,
													 this._elapsedTime,
													 elapsedTime);
				}
			}


			// Time and distance are stored last, so the next call sees them as the previous
			// sample.
			this._distance = distance;
			this._elapsedTime = elapsedTime;
		}
		#endregion
	}
}
