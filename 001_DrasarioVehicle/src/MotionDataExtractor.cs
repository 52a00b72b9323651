/*
 * Calibrates a vehicle by driving its own Dynamics through simulated test manoeuvres and storing
 * the results back on it. A run starts at level coefficient 0. When that pass completes
 * successfully, Update restarts the base measurement at level 1, so TryExtractData runs twice: the
 * first pass fills both the Start and End tables and the second overwrites only the End ones. Each
 * pass measures top speed and per-speed acceleration and braking on a straight line. It then uses
 * the brain's controllers to search for the highest speed each steering angle can hold, and
 * finally derives a slope table from aerodynamic load. Stop puts back the level coefficient and
 * dynamic settings that Start saved.
 */
using Drasario.Common;
using UnityEngine;
using System;
using System.Collections.Generic;

namespace Drasario.Vehicle
{
	public class MotionDataExtractor : BaseDataExtractor
	{
		private Brain _brain;
		/// <summary>
		/// Level coefficient and dynamic settings as they were when Start ran; Stop writes both
		/// back to the Dynamics after the two passes have changed the level.
		/// </summary>
		private float _levelCoefficient;
		private DynamicSettings _dynamicSettings;
		/// <summary>
		/// Progress counters that each grow to 50 over a run: the straight-line loop adds
		/// _velocityStepPercentage per speed step and the curve loop adds
		/// _steeringAngleStepPercentage per steering step.
		/// </summary>
		private float _straightLineDataPercentage;
		private float _curveMaxVelocityDataPercentage;
		#region InitOnce

		/// <summary>
		/// These defaults match what the step-count setters would derive, so each count and
		/// percentage pair is consistent before any setter is called.
		/// </summary>
		private int _velocityStepCount = 20;
		private float _velocityStepPercentage = 2.5f; // 50/20

		private int _steeringAngleStepCount = 40;
		private float _steeringAngleStepPercentage = 1.25f; // 50/40

		private int _slopeStepCount = 20;

		/// <summary>
		/// Relative tolerances used by TryExtractCurveMeasure: 0.1 accepts a speed or radius within
		/// 10% of its command.
		/// </summary>
		private float _maxVelocityVariationInCurveMeasure = 0.1f;
		private float _maxCurvatureRadiusVariationInCurveMeasure = 0.1f;

		/// <summary>
		/// Cap, in simulated seconds, on the steady-curve phase of one TryExtractCurveMeasure call,
		/// reached or not enough valid time was gathered.
		/// </summary>
		private float _maxElapsedTime = 60.0f;

		#endregion

		#region Constructor

		public MotionDataExtractor(Dynamics dynamics)
			: base(dynamics)
		{
			this._brain = dynamics.Brain;

			// Update events from the Dynamics drive this extractor's Update, which is where a
			// completed first pass is chained into the second.
			dynamics.EventHandler += new DynamicsEvent(this.HandleDynamicsCoreEvent);

			// MaxMeasureTime is the valid in-curve time a test must accumulate; the curve search
			// counts a streak longer than half of it, 5 s here, as holding the curve.
			this.MaxMeasureTime = 10.0f;
		}

		#endregion

		#region Public properties

		public int VelocityStepCount
		{
			get { return this._velocityStepCount; }
			// Clamps to at least one step and keeps the per-step progress at 50 divided by the
			// count (for example, 25 steps give 2 each), so the straight-line phase always totals
			// 50.
			set
			{
				int velocityStepCount = Math.Max(1, value);
				this._velocityStepCount = velocityStepCount;
				this._velocityStepPercentage = 50.0f / velocityStepCount;
			}
		}

		public int SteeringAngleStepCount
		{
			get { return this._steeringAngleStepCount; }
			// Same rule for steering steps: 40 steps give 1.25 each, which sums to 50 over the
			// curve phase.
			set
			{
				int steeringAngleStepCount = Math.Max(1, value);
				this._steeringAngleStepCount = steeringAngleStepCount;
				this._steeringAngleStepPercentage = 50.0f / steeringAngleStepCount;
			}
		}

		public int SlopeStepCount
		{
			get { return this._slopeStepCount; }
			// Clamped to at least one; the slope sweep divides its span by this count to get its
			// increment.
			set { this._slopeStepCount = Math.Max(1, value); }
		}

		public float MaxVelocityVariationInCurveMeasure
		{
			get { return this._maxVelocityVariationInCurveMeasure; }
			set { this._maxVelocityVariationInCurveMeasure = Math.Max(0, value); }
		}

		public float MaxCurvatureRadiusVariationInCurveMeasure
		{
			get { return this._maxCurvatureRadiusVariationInCurveMeasure; }
			set { this._maxCurvatureRadiusVariationInCurveMeasure = Math.Max(0, value); }
		}

		public float MaxElapsedTime
		{
			get { return this._maxElapsedTime; }
			set { this._maxElapsedTime = Math.Max(0, value); }
		}

		public float StraightLineDataPercentage { get { return this._straightLineDataPercentage; } }

		public float CurveMaxVelocityDataPercentage { get { return this._curveMaxVelocityDataPercentage; } }

		#endregion

		#region Methods

		/// <summary>
		/// Removing a new delegate built from the same target and method unsubscribes the one added
		/// in the constructor.
		/// </summary>
		public override void Destroy()
		{
			this._brain = null;
			this._dynamicSettings = null;
			if (this.Dynamics != null)
			{
				this.Dynamics.EventHandler -= new DynamicsEvent(this.HandleDynamicsCoreEvent);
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
				Update();
			}
		}
		#endregion

		#region Collect
		private bool TryCollectLoadedEngineMeasure(
							float velocityCommand,
							out LinearMotionMeasure loadedEngineMeasure)
		{
			// Full throttle, no brakes and zero yaw velocity are forced before every step, so the
			// car accelerates in a straight line until its longitudinal speed reaches the command;
			// a failed simulation step aborts with a null measure.
			while (this.Dynamics.LongitudinalVelocity < velocityCommand)
			{
				this.Dynamics.Engine.PedalPosition = 1.0f;
				this.Dynamics.BrakingControl.HandBrakePosition = 0.0f;
				this.Dynamics.BrakingControl.PedalPosition = 0.0f;
				this.Dynamics.YawVelocity = 0.0f;

				if (!this.TrySimulate())
				{
					loadedEngineMeasure = null;
					return false;
				}
			}
			loadedEngineMeasure = this.CollectLinearMeasure();
			return true;
		}

		private bool TryCollectMaxBrakingMeasure(
							float velocityCommand,
							out LinearMotionMeasure maxBrakingMeasure)
		{
			// Mirror of the loaded case: full service brake and no throttle until the speed falls
			// to the command.
			while (this.Dynamics.LongitudinalVelocity > velocityCommand)
			{
				this.Dynamics.Engine.PedalPosition = 0.0f;
				this.Dynamics.BrakingControl.HandBrakePosition = 0.0f;
				this.Dynamics.BrakingControl.PedalPosition = 1.0f;
				this.Dynamics.YawVelocity = 0.0f;

				if (!this.TrySimulate())
				{
					maxBrakingMeasure = null;
					return false;
				}

			}
			maxBrakingMeasure = this.CollectLinearMeasure();
			return true;
		}

		private bool TryCollectUnloadedEngineMeasure(
							float time,
							out LinearMotionMeasure unloadedEngineMeasure)
		{
			// Coasts with every pedal released until ElapsedTime reaches the given time, then
			// samples the resulting motion.
			while (this.ElapsedTime < time)
			{
				this.Dynamics.Engine.PedalPosition = 0.0f;
				this.Dynamics.BrakingControl.HandBrakePosition = 0.0f;
				this.Dynamics.BrakingControl.PedalPosition = 0.0f;
				this.Dynamics.YawVelocity = 0.0f;

				if (!this.TrySimulate())
				{
					unloadedEngineMeasure = null;
					return false;
				}

			}
			unloadedEngineMeasure = CollectLinearMeasure();
			return true;
		}

		#endregion

		private bool TryExtractStraightLineData(out LinearMotionData[] straightLineMotionData)
		{
			this.StartMeasurement();
			this._velocityRecorder.Clear();

			// Find the max velocity of the car

			float maxVelocityInMps = 0.0f;
			// Top speed search: full throttle until the recorder's speed variation falls to
			// MaxVelocityVariationToMeasure, keeping the highest speed seen in m/s.
			while (this._velocityRecorder.GetVariation() > this.MaxVelocityVariationToMeasure)
			{
				this.Dynamics.Engine.PedalPosition = 1.0f;
				this.Dynamics.BrakingControl.HandBrakePosition = 0.0f;
				this.Dynamics.BrakingControl.PedalPosition = 0.0f;
				this.Dynamics.YawVelocity = 0.0f;

				if (!this.TrySimulate())
				{
					straightLineMotionData = null;
					return false;
				}
				float longitudinalVelocity = this.Dynamics.LongitudinalVelocity;

				this._velocityRecorder.AddValue(longitudinalVelocity);
				maxVelocityInMps = Mathf.Max(maxVelocityInMps, longitudinalVelocity);
			}
			this.Dynamics.MaxVelocityInKmph = maxVelocityInMps * Constants.MpsToKmph;


			// Collect the data

			this._velocityRecorder.Clear();
			this.RestoreMotion();

			List<LinearMotionData> straightLineMotionDataList = new List<LinearMotionData>();
			// Speed targets are spaced evenly up to top speed; with 60 m/s and 20 steps the
			// commands are 3, 6, ... 60 m/s.
			float velocityStep = maxVelocityInMps / this._velocityStepCount;
			// Braking target for the current step. It starts at 1 m/s and then trails the previous
			// command, so in the example step 2 accelerates to 6 and brakes back to 3.
			float minVelocityCommand = 1.0f;
			for (uint v = 1; v <= this._velocityStepCount; ++v)
			{
				this.StartMeasurement();

				float velocityCommand = v * velocityStep;
				LinearMotionMeasure loadedEngineMeasure;
				if (!this.TryCollectLoadedEngineMeasure(velocityCommand, out loadedEngineMeasure))
				{
					straightLineMotionData = null;
					return false;
				}

				this.StartMeasurement();
				LinearMotionMeasure maxBrakingMeasure;
				if (!this.TryCollectMaxBrakingMeasure(minVelocityCommand, out maxBrakingMeasure))
				{
					straightLineMotionData = null;
					return false;
				}

				minVelocityCommand = velocityCommand;

				this.RestoreMotion();
				LinearMotionMeasure unloadedEngineMeasure;
				// Coasting phase that lasts until ElapsedTime reaches 5 s; only its longitudinal
				// acceleration goes into the data point, next to the full loaded and braking
				// measures.
				if (!this.TryCollectUnloadedEngineMeasure(5.0f, out unloadedEngineMeasure))
				{
					straightLineMotionData = null;
					return false;
				}

				this.RestoreMotion();

				LinearMotionData linearMotionData = new LinearMotionData(
					 loadedEngineMeasure,
					 maxBrakingMeasure,
					 unloadedEngineMeasure.LongitudinalAcceleration);

				straightLineMotionDataList.Add(linearMotionData);

				this._straightLineDataPercentage += this._velocityStepPercentage;
			}

			straightLineMotionData = straightLineMotionDataList.ToArray();
			return true;
		}

		private bool TryExtractCurveMeasure(
							float velocityCommand,
							float curvatureRadiusCommand,
							out float maxValidMeasureTime)
		{
			// Phase one drives straight (radius float.MaxValue) until the speed is within 1% of
			// the command. It fails if a step fails or more than 1000 simulated seconds pass. The
			// error is relative to the command, so the command must be non-zero.
			this._brain.VelocityCommand = velocityCommand;
			this._brain.CurvatureRadiusCommand = float.MaxValue;

			// Test until the dynamic approximates the velocity command

			float longitudinalVelocityError;
			float time = 0.0f;
			float timeStep = this.Dynamics.TimeStep;
			do
			{
				this.Dynamics.YawVelocity = 0.0f;

				if (!this.TrySimulate() || time > 1000.0f)
				{
					maxValidMeasureTime = 0.0f;
					return false;
				}
				longitudinalVelocityError = Mathf.Abs((velocityCommand - this.Dynamics.LongitudinalVelocity) / velocityCommand);

				time += timeStep;
			}
			while (longitudinalVelocityError > 0.01f);// 1%

			// Set the curvature radius command

			this._brain.CurvatureRadiusCommand = curvatureRadiusCommand;

			time = 0.0f;
			float tmpTime = 0.0f;
			maxValidMeasureTime = 0.0f;

			float elapsedTime = 0.0f;

			bool velocityOk;
			bool curvatureRadiusOk;

			// Phase two ends once valid steps add up to MaxMeasureTime, or after _maxElapsedTime
			// seconds overall. A step is valid when the car is on the ground and both speed and
			// radius are within their relative tolerances. tmpTime holds the current unbroken
			// valid streak and maxValidMeasureTime the longest one, which is the result.
			while (time < this.MaxMeasureTime && elapsedTime < this._maxElapsedTime)
			{
				if (!TrySimulate())
				{
					// A failed step returns false with whatever longest streak had been recorded
					// so far.
					return false;
				}

				
				longitudinalVelocityError = Mathf.Abs((velocityCommand - this.Dynamics.LongitudinalVelocity) / velocityCommand);
				float curvatureRadiusError = Mathf.Abs((curvatureRadiusCommand - this._brain.CurvatureRadius) / curvatureRadiusCommand);

				velocityOk = longitudinalVelocityError < this._maxVelocityVariationInCurveMeasure;
				curvatureRadiusOk = curvatureRadiusError < this._maxCurvatureRadiusVariationInCurveMeasure;
				if (this.Dynamics.IsOnGround && velocityOk && curvatureRadiusOk)
				{
					tmpTime += timeStep;
					time += timeStep;
				}
				else
				{
					maxValidMeasureTime = Mathf.Max(maxValidMeasureTime, tmpTime);
					tmpTime = 0.0f;
				}

				elapsedTime += timeStep;
			}

			maxValidMeasureTime = Mathf.Max(maxValidMeasureTime, tmpTime);

			return true;
		}

		private bool TryExtractCurveMaxVelocityData(out AnimationCurve curveMaxVelocityData)
		{
			// The controllers must be running for the brain's outputs to reach the car in
			// TrySimulate; they are stopped on both the failure and success exits.
			this._brain.TryStartControllers(0.5f, 2.0f, 0.02f);

			float maxSteeringAngleCommand = this.Dynamics.SteeringControl.GetMaxAngleInDegFromCurve(10.0f) * Constants.DegToRad;
			// Steering commands go up to 90% of the maximum angle in radians, in
			// _steeringAngleStepCount equal steps.
			float steeringAngleStep = 0.9f*maxSteeringAngleCommand / this._steeringAngleStepCount;

			curveMaxVelocityData = new AnimationCurve();
			for (uint s = 1; s <= this._steeringAngleStepCount; ++s)
			{
				this.Dynamics.SetPosition(Vector3.zero);
				float steeringAngleCommand = s * steeringAngleStep;
				float curvatureRadius = this.Dynamics.GetCurvatureRadiusFromSteeringAngle(steeringAngleCommand);

				// Bisection on speed: start at half of MaxVelocity, halve the step after each
				// test, and move up when the longest valid streak beat half of MaxMeasureTime,
				// down otherwise. With MaxVelocity 80, tests run at 40, then ±20, ±10, ±5 and
				// ±2.5, five in all. The stored speed is the last command after a further ±1.25
				// adjustment.
				float velocityStep = 0.5f*this.Dynamics.MaxVelocity;
				float velocityCommand = velocityStep;
				float time;
				while (velocityStep > 2.0f)
				{
					if (!this.TryExtractCurveMeasure(
							 velocityCommand,
							 curvatureRadius,
							 out time))
					{
						curveMaxVelocityData = null;

						this._brain.TryStopControllers();
						return false;
					}

					velocityStep *= 0.5f;

					if (time > 0.5f * this.MaxMeasureTime)
					{
						velocityCommand += velocityStep;
					}
					else
					{
						velocityCommand -= velocityStep;
					}

				}

				float curvature = 1.0f / curvatureRadius;

				// Keys map curvature (1/radius) to the speed found, so tighter turns sit at larger
				// x.
				curveMaxVelocityData.AddKey(curvature, velocityCommand, CurveTangentMode.Editable);

				this._curveMaxVelocityDataPercentage += this._steeringAngleStepPercentage;
			}

			curveMaxVelocityData.Smooth(3);

			this._brain.TryStopControllers();
			return true;
		}

		private AnimationCurve ComputeSlopeMaxVelocityData()
		{
			// Fifty speeds from 0 to MaxVelocityInKmph; index 0 is never written and stays 0.
			int velocitySamplesCount = 50;
			float velocityStep = this.Dynamics.MaxVelocityInKmph / (velocitySamplesCount - 1);
			float[] velocitiesInKmph = new float[velocitySamplesCount];
			for (uint v = 1; v < velocitySamplesCount; ++v)
			{
				velocitiesInKmph[v] = v * velocityStep;
			}
			float[] aeroLoadsInKg = this.Dynamics.ComputeAeroLoadsInKg(velocitiesInKmph);

			float minSlope = 0.0f;
			float maxSlope = float.MaxValue;

			float deltaSlope = 0.05f;

			float[] slopes = new float[velocitySamplesCount];
			for (uint v = 0; v < velocitySamplesCount; ++v)
			{
				float velocityInKmph = velocitiesInKmph[v];
				// At zero speed the slope is 0. Otherwise it is minus the arctangent of half the
				// effective vertical acceleration (gravity.y scaled by one plus aero load times
				// InvMass) times the Square of MpsToKmph over the speed.
				if (velocityInKmph == 0.0f)
				{
					minSlope = 0.0f;
				}
				else
				{
					float aeroLoadPlusGravityInG = (1.0f + aeroLoadsInKg[v] * this.Dynamics.InvMass) * Physics.gravity.y;
					float partialVelocityInKmph = Constants.MpsToKmph / velocityInKmph;
					minSlope = -Mathf.Atan2(0.5f * aeroLoadPlusGravityInG * partialVelocityInKmph.Square(),
													   1.0f); 
				}


				// maxSlope ends as the smallest slope over all samples; because index 0 yields 0,
				// it is never above 0.
				maxSlope = Mathf.Min(maxSlope, minSlope);
				slopes[v] = minSlope;
			}

			AnimationCurve slopeMaxVelocityData = new AnimationCurve();

			// The sweep runs from that minimum up to 0.05 in _slopeStepCount increments. Each key
			// holds the highest sampled speed whose slope exceeds the threshold, converted to m/s;
			// when no sample exceeds it, velocityMax stays float.MinValue before conversion.
			minSlope = maxSlope;
			maxSlope = 0.05f;
			deltaSlope = (maxSlope - minSlope) / this._slopeStepCount;

			while (minSlope < maxSlope)
			{
				float velocityMax = float.MinValue;
				for (uint v = 0; v < velocitySamplesCount; ++v)
				{
					float slope = slopes[v];
					if (slope > minSlope)
					{
						velocityMax = Mathf.Max(velocityMax, velocitiesInKmph[v]);
					}
				}

				slopeMaxVelocityData.AddKey(
									 minSlope,
									 velocityMax * Constants.KmphToMps,
									 CurveTangentMode.Editable);

				minSlope += deltaSlope;
			}

			slopeMaxVelocityData.Smooth(1);

			return slopeMaxVelocityData;
		}

		protected override bool TrySimulate()
		{
			// When the brain reports a controller update, its pedal and steering outputs replace
			// whatever the caller set for this step.
			if (this._brain.TryUpdateControllers(this.Dynamics.TimeStep))
			{
				this.Dynamics.Engine.PedalPosition = this._brain.EnginePedalPosition;
				this.Dynamics.BrakingControl.HandBrakePosition = 0.0f;
				this.Dynamics.BrakingControl.PedalPosition = this._brain.BrakingControlPedalPosition;
				this.Dynamics.SetSteeringControlPosition(this._brain.SteeringControlPosition);
			}

			// A car that leaves the ground has its motion reset before the step is simulated.
			if (this.Dynamics.IsOnAir)
			{
				this.ResetDynamicsMotion();
			}

			return base.TrySimulate();
		}

		protected override bool TryExtractData()
		{
			LinearMotionData[] straightLineMotionData = null;
			// A failure in either the base step or the straight-line measurement clears the Start
			// tables before reporting failure.
			if (!base.TryExtractData() ||
				!this.TryExtractStraightLineData(
						out straightLineMotionData))
			{
				this.Dynamics.StartStraightLineMotionData = null;
				this.Dynamics.StartCurveMaxVelocityData = null;
				return false;
			}

			float levelCoefficient = this.Dynamics.LevelCoefficient;

			// At level 0 the results fill both Start and End, so End is usable before the second
			// pass; at level 1 only End is overwritten. Any other level value stores nothing.
			if (levelCoefficient == 0.0f)
			{
				this.Dynamics.StartStraightLineMotionData = straightLineMotionData;
				this.Dynamics.EndStraightLineMotionData = straightLineMotionData;

			}
			else if (levelCoefficient == 1.0f)
			{
				this.Dynamics.EndStraightLineMotionData = straightLineMotionData;
			}

			AnimationCurve curveMaxVelocityData = null;
			if (!this.TryExtractCurveMaxVelocityData(out curveMaxVelocityData))
			{
				this.Dynamics.StartStraightLineMotionData = null;
				this.Dynamics.StartCurveMaxVelocityData = null;
				return false;
			}

			if (levelCoefficient == 0.0f)
			{
				this.Dynamics.StartCurveMaxVelocityData = curveMaxVelocityData;
				this.Dynamics.EndCurveMaxVelocityData = curveMaxVelocityData;

				AnimationCurve slopeMaxVelocityData = this.ComputeSlopeMaxVelocityData();
				this.Dynamics.StartSlopeMaxVelocityData = slopeMaxVelocityData;
				this.Dynamics.EndSlopeMaxVelocityData = slopeMaxVelocityData;
			}
			else if (levelCoefficient == 1.0f)
			{
				this.Dynamics.EndCurveMaxVelocityData = curveMaxVelocityData;
				this.Dynamics.EndSlopeMaxVelocityData = this.ComputeSlopeMaxVelocityData();
			}

			return true;
		}

		public override void Start(bool isDynamicsResetted)
		{
			// Saved before the level is forced to 0, so Stop can restore it.
			this._levelCoefficient = this.Dynamics.LevelCoefficient;
			this._dynamicSettings = this.Dynamics.DynamicSettings;

			this._straightLineDataPercentage = 0.0f;
			this._curveMaxVelocityDataPercentage = 0.0f;

			this.Dynamics.LevelCoefficient = 0.0f;

			base.Start(isDynamicsResetted);
		}

		public override void Update()
		{
			base.Update();

			if (this.IsStarted && this.IsCompleted)
			{
				// The level must be read before Stop, which restores the saved one. base.Start is
				// used for the second pass, so the values saved by this Start and the progress
				// counters are kept. After the level-1 pass completes the level is no longer 0,
				// and the chain ends.
				float levelCoefficient = this.Dynamics.LevelCoefficient;
				this.Stop();

				if (this.IsSuccess && levelCoefficient == 0.0f)
				{
					this.Dynamics.LevelCoefficient = 1.0f;
					base.Start(true);
				}
			}
		}

		public override void Stop()
		{
			base.Stop();

			this._brain.TryStopControllers();

			this.Dynamics.LevelCoefficient = this._levelCoefficient;
			this.Dynamics.DynamicSettings = this._dynamicSettings;
		}

		#endregion
	}
}
