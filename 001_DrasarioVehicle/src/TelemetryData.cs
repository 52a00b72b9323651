/*
 * Base telemetry store that keeps power, speed, speed variation and distance as four
 * AnimationCurves keyed by elapsed time. Add appends one key to each curve; subclasses override it
 * and call this first before deriving their milestones.
 */
using UnityEngine;
using Drasario.Common;

namespace Drasario.Vehicle
{
	public class TelemetryData
	{
		#region Init Once
		private AnimationCurve _powerInHpCurve = new AnimationCurve();
		private AnimationCurve _velocityInKmphCurve = new AnimationCurve();
		private AnimationCurve _velocityVariationCurve = new AnimationCurve();
		private AnimationCurve _distanceCurve = new AnimationCurve();
		#endregion

		public TelemetryData()
		{
		}

		#region Public properties

		public AnimationCurve PowerInHpCurve { get { return this._powerInHpCurve; } }

		public AnimationCurve VelocityInKmphCurve { get { return this._velocityInKmphCurve; } }

		public AnimationCurve VelocityVariationCurve { get { return this._velocityVariationCurve; } }

		public AnimationCurve DistanceCurve { get { return this._distanceCurve; } }
		#endregion

		#region Methods
		/// <summary>
		/// After Destroy the curves are null, so a later Add throws NullReferenceException.
		/// </summary>
		public void Destroy()
		{
			this._powerInHpCurve = null;
			this._velocityInKmphCurve = null;
			this._velocityVariationCurve = null;
			this._distanceCurve = null;
		}

		public virtual void Add(
					 float elapsedTime,
					 float powerInHp,
					 float velocityInKmph,
					 float velocityVariation,
					 float distance)
		{
			// AnimationCurve.AddKey does not add a key at a time that already has one.
			this._powerInHpCurve.AddKey(elapsedTime, powerInHp);
			this._velocityInKmphCurve.AddKey(elapsedTime, velocityInKmph);
			this._velocityVariationCurve.AddKey(elapsedTime, velocityVariation);
			this._distanceCurve.AddKey(elapsedTime, distance);
		}
		#endregion
	}
}
