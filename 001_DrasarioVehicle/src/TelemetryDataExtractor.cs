/*
 * Runs a straight-line test on the vehicle's Dynamics: full throttle with centred steering while
 * recording acceleration telemetry, then full braking until the car is moving slowly while
 * recording braking telemetry. Start subscribes to the dynamics Update event and Stop
 * unsubscribes. Update, and with it the Stop on completion, therefore only runs between those two
 * calls.
 */
using Drasario.Common;
using UnityEngine;

namespace Drasario.Vehicle
{
	public class TelemetryDataExtractor : BaseDataExtractor
	{
		#region Init Once
		private TelemetryAccelerationData _accelerationData;
		private TelemetryBrakingData _brakingData;

		/// <summary>
		/// When false, the acceleration phase ends as soon as 100 km/h has been reached.
		/// </summary>
		private bool _measureOver100Kmph = true;
		#endregion

		#region Constructor

		public TelemetryDataExtractor(Dynamics dynamics, bool measureOver100Kmph)
			: base(dynamics)
		{
			this._measureOver100Kmph = measureOver100Kmph;
		}

		#endregion

		#region Public properties

		public bool MeasureOver100Kmph
		{
			get { return this._measureOver100Kmph; }
			set { this._measureOver100Kmph = value; }
		}

		public TelemetryAccelerationData AccelerationData { get { return this._accelerationData; } }

		public TelemetryBrakingData BrakingData { get { return this._brakingData; } }

		#endregion

		#region Methods

		public override void Destroy()
		{
			if (this._accelerationData != null)
			{
				this._accelerationData.Destroy();
				this._accelerationData = null;
			}

			if (this._brakingData != null)
			{
				this._brakingData.Destroy();
				this._brakingData = null;
			}

			base.Destroy();
		}
		#region DynamicsEvent
		private void HandleDynamicsCoreEvent(
					 object sender,
					 EventType eventType)
		{
			if (eventType == EventType.Update)
			{
				this.Update();
			}
		}
		#endregion

		protected override bool TryExtractData()
		{
			if (!base.TryExtractData())
			{
				return false;
			}

			float distance = 0.0f;

			float timeStep = this.Dynamics.TimeStep;
			// Both phases start their clock and distance at zero, so each telemetry set is
			// relative to its own phase.
			ElapsedTime = 0.0f;

			// speed up

			this._accelerationData = new TelemetryAccelerationData();
			this._velocityRecorder.Clear();
			// Acceleration continues while the car is still moving very slowly, whatever else
			// holds. Otherwise it runs only within MaxMeasureTime, while the recorded speed still
			// varies by more than MaxVelocityVariationToMeasure, and, unless measuring over 100
			// km/h, until TimeTo100Kmph is set.
			while (this.Dynamics.IsMovingVerySlowly ||
				   (ElapsedTime <= this.MaxMeasureTime &&
				   (this._velocityRecorder.GetVariation() > this.MaxVelocityVariationToMeasure &&
						(this._measureOver100Kmph || this._accelerationData.TimeTo100Kmph == -1))))
			{
				this.Dynamics.Engine.PedalPosition = 1.0f;
				this.Dynamics.BrakingControl.HandBrakePosition = 0;
				this.Dynamics.BrakingControl.PedalPosition = 0.0f;
				this.Dynamics.SetSteeringControlPosition(0.0f);

				if (!this.TrySimulate())
				{
					return false;
				}

				float longitudinalVelocity = this.Dynamics.LongitudinalVelocity;

				// Distance is integrated as speed times the fixed time step.
				distance += longitudinalVelocity * timeStep;
				this._velocityRecorder.AddValue(longitudinalVelocity);
				this._accelerationData.Add(
						  ElapsedTime,
						  this.Dynamics.Engine.GetPowerInHp(),
						  longitudinalVelocity * Constants.MpsToKmph,
						  this._velocityRecorder.GetVariation(),
						  distance);
			}


			// slow down

			distance = 0.0f;
			ElapsedTime = 0.0f;

			this._brakingData = new TelemetryBrakingData();
			this._velocityRecorder.Clear();
			// Here the controls are set after the sample, so they take effect from the next step;
			// the first braking step runs with the pedal positions left from the acceleration
			// phase.
			while (!this.Dynamics.IsMovingSlowly)
			{
				if (!this.TrySimulate())
				{
					return false;
				}

				float longitudinalVelocity = this.Dynamics.LongitudinalVelocity;

				distance += longitudinalVelocity * timeStep;
				this._velocityRecorder.AddValue(longitudinalVelocity);
				this._brakingData.Add(
						  ElapsedTime,
						  this.Dynamics.Engine.GetPowerInHp(),
						  longitudinalVelocity * Constants.MpsToKmph,
						  this._velocityRecorder.GetVariation(),
						  distance);

				this.Dynamics.Engine.PedalPosition = 0.0f;
				this.Dynamics.BrakingControl.HandBrakePosition = 0;
				this.Dynamics.BrakingControl.PedalPosition = 1.0f;
				this.Dynamics.SetSteeringControlPosition(0.0f);
			}
			return true;
		}

		public override void Start(bool isDynamicsResetted)
		{
			this.Dynamics.EventHandler += new DynamicsEvent(this.HandleDynamicsCoreEvent);
			base.Start(isDynamicsResetted);
		}

		public override void Update()
		{
			base.Update();
			if (this.IsStarted && this.IsCompleted)
			{

				this.Stop();
			}
		}

		public override void Stop()
		{
			base.Stop();

			this.Dynamics.EventHandler -= new DynamicsEvent(this.HandleDynamicsCoreEvent);
		}

		#endregion
	}
}
