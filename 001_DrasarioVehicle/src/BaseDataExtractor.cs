/*
 * Runs a vehicle Dynamics through an offline simulation on a BackgroundWorker to extract data. It
 * saves the vehicle's settings and pose when started and puts them back when stopped. Start can
 * snapshot and override brain, stability assistance, collision, locks, auto-reverse and start
 * context, reset the pose to the origin, and then launch the worker. The worker runs
 * TryExtractData, which advances the simulation through TrySimulate; subclasses override it and
 * wrap runs with StartMeasurement, the Collect methods and StopMeasurement or RestoreMotion. Stop
 * cancels the worker, waits on a reset event until the worker body has exited, and only then
 * restores the saved state.
 */
using System.ComponentModel;
using System.Threading;
using Drasario.Common;
using UnityEngine;

namespace Drasario.Vehicle {
	public abstract class BaseDataExtractor {
		private bool _isStarted;
		private bool _isCompleted;
		private bool _isSuccess;

		private Dynamics _dynamics;
		private bool _isDynamicsResetted;
		private bool _isMotionAppliedToPhysX;
		private bool _isRealTimeComputing;
		private BaseMotion _initialMotion;
		private bool _isBrainEnabled;
		private float _stabilityAssistanceCoefficient;
		private float _stabilityAssistanceMaxPenaltyCoefficient;
		private float _maxVelocityInKmph = -1f;
		private bool _hasCollision;
		private bool _isMotionLocked;
		private bool _isStateLocked;
		private bool _isAutoReverseEnabled;
		private bool _isStartContextDisabled;
		private BackgroundWorker _workerThread = new BackgroundWorker();
		/// <summary>
		/// Starts signalled, so a Stop before any Start does not block; Start resets it and the
		/// worker body sets it again in a finally block.
		/// </summary>
		private ManualResetEvent _workerDoneEvent = new ManualResetEvent(true);
		private BaseMotion _startingMeasurementMotion;
		private float _elapsedTime;
		/// <summary>
		/// Read only through its clamped property here; the setter keeps it at zero or above.
		/// </summary>
		private float _maxVelocityVariationToMeasure = 0.0001f;
		private float _maxMeasureTime = 1000f;
		protected ValueRecorder _velocityRecorder;

		public BaseDataExtractor(Dynamics dynamics) {
			this._dynamics = dynamics;
			this._workerThread.WorkerSupportsCancellation = true;
			// Setting this false also clears its internal state in Destroy, which nulls the
			// recorder after destroying it.
			this._velocityRecorder = new ValueRecorder(1f, Time.fixedDeltaTime);
		}
		public bool IsStarted {
			get { return this._isStarted; }
			set {
				// Repeated sets are no-ops: true only starts when stopped, with a full dynamics
				// reset, and false only stops when started.
				if(value) {
					if(this.IsStopped) {
						this.Start(true);
					}
				}
				else {
					if(this.IsStarted) {
						this.Stop();
					}
				}
			}
		}
		public bool IsCompleted {
			get { return this._isCompleted; }
		}
		public bool IsSuccess {
			get { return this._isSuccess; }
		}
		public bool IsStopped {
			get { return !this._isStarted; }
			set { this.IsStarted = !value; }
		}
		public virtual bool IsMotionAppliedToPhysX {
			get { return this._isMotionAppliedToPhysX; }
			set {
				this._isMotionAppliedToPhysX = value;
				// While stopped the value is only stored; Start with a reset pushes it into the
				// dynamics.
				if(this.IsStarted) {
					this._dynamics.IsMotionAppliedToPhysX = value;
				}
			}
		}
		public virtual bool IsRealTimeComputing {
			get { return this._isRealTimeComputing; }
			set { this._isRealTimeComputing = value; }
		}
		[ShowInDebug]
		[FieldColor(0.4f, 0.6f, 0.8f)]
		public Dynamics Dynamics {
			get { return this._dynamics; }
		}
		public bool IsWorkerCancellationPending {
			get { return this._workerThread.CancellationPending; }
		}
		public float ElapsedTime {
			get { return this._elapsedTime; }
			set { this._elapsedTime = value; }
		}
		[ShowInDebug]
		public float VelocityVariationTimeInterval {
			get { return this._velocityRecorder.TimeInterval; }
			set { this._velocityRecorder.TimeInterval = value; }
		}
		public float MaxVelocityVariationToMeasure {
			get { return this._maxVelocityVariationToMeasure; }
			set { this._maxVelocityVariationToMeasure = Mathf.Max(0f, value); }
		}
		public float MaxMeasureTime {
			get { return this._maxMeasureTime; }
			set { this._maxMeasureTime = Mathf.Max(0f, value); }
		}
		public virtual void Destroy() {
			_dynamics = null;
			_initialMotion = null;
			_workerThread = null;
			_startingMeasurementMotion = null;
			if(_velocityRecorder != null) {
				_velocityRecorder.Destroy();
				_velocityRecorder = null;
			}
		}
		/// <summary>
		/// Runs on the worker thread. The finally block sets the done event even if extraction
		/// throws, so a Stop waiting on it cannot hang; _isCompleted is then left false. A
		/// cancelled run still reaches _isCompleted = true, with _isSuccess false.
		/// </summary>
		private void HandleWorkerThreadDoWorkEvent(object sender, DoWorkEventArgs e) {
			try {
				this._isSuccess = this.TryExtractData();
				this._dynamics.Brain.TryStopControllers();
				this._isCompleted = true;
			} finally {
				this._workerDoneEvent.Set();
			}
		}
		/// <summary>
		/// Must precede CollectMeasure, CollectLinearMeasure and RestoreMotion, which all read the
		/// snapshot taken here.
		/// </summary>
		protected void StartMeasurement() {
			this._startingMeasurementMotion = this._dynamics.SaveMotion();
			this._elapsedTime = 0f;
		}
		/// <summary>
		/// Compares a fresh snapshot with the starting one over the elapsed simulated time, passing
		/// the brain's curvature radius as a positive value.
		/// </summary>
		protected MotionMeasure CollectMeasure() {
			return this
				._dynamics
				.SaveMotion()
				.ComputeMeasureFrom(this._startingMeasurementMotion, this._elapsedTime, Mathf.Abs(this._dynamics.Brain.CurvatureRadius));
		}
		protected LinearMotionMeasure CollectLinearMeasure() {
			return this
				._dynamics
				.SaveMotion()
				.ComputeLinearMeasureFrom(this._startingMeasurementMotion, this._elapsedTime, Mathf.Abs(this._dynamics.Brain.CurvatureRadius));
		}
		protected void StopMeasurement() {
			this._startingMeasurementMotion = null;
			this._elapsedTime = 0f;
		}
		/// <summary>
		/// Returns the vehicle to the measurement start pose without clearing the snapshot, so the
		/// same start can be replayed.
		/// </summary>
		protected void RestoreMotion() {
			this._dynamics.SetMotion(this._startingMeasurementMotion);
			this._elapsedTime = 0f;
		}
		/// <summary>
		/// Returns false as soon as Stop has requested cancellation, which makes every extraction
		/// loop exit. Elapsed time grows by the simulated step, not by wall time.
		/// </summary>
		protected virtual bool TrySimulate() {
			if(this._workerThread.CancellationPending) {
				return false;
			} else {
				// Update locked motion state
				this._dynamics.UpdateMotionLockedState();

				// Simulate
				this._dynamics.Simulate();

				// Delay
				float deltaTime = this._dynamics.TimeStep;
				if(this._isRealTimeComputing) {
					// Real-time mode sleeps one step's worth of wall time, truncated to whole
					// milliseconds; for example, a step of 0.0205 s gives 20 ms.
					Thread.Sleep((int) (deltaTime * 1000f));
				}
				
				// Update elapsed time
				this._elapsedTime += deltaTime;

				// Success
				return true;
			}
		}
		/// <summary>
		/// Default extraction: 50 warm-up steps, then a locked chassis with full throttle and full
		/// brake, handbrake released, until the gearbox is in neutral and then until the engine
		/// reaches its red line.
		/// </summary>
		protected virtual bool TryExtractData() {
			int i = 50;
			while (i-- > 0) {
				if (!this.TrySimulate())
					return false;
			}

			// Stop the chassis
			this._dynamics.ClearVelocity();
			// The chassis stays locked while the engine is revved, so the pedal inputs do not move
			// the vehicle.
			this._dynamics.IsMotionLockedNextUpdate = true;

			// Reach neutral gear
			while (this._dynamics.GearBox.State != GearBoxState.Neutral) {
				this._dynamics.Engine.PedalPosition = 1f;
				this._dynamics.BrakingControl.HandBrakePosition = 0f;
				this._dynamics.BrakingControl.PedalPosition = 1f;
				if(!this.TrySimulate())
					return false;
			}

			// Reach red line
			while (!this._dynamics.Engine.IsAtRedLine) {
				this._dynamics.Engine.PedalPosition = 1f;
				this._dynamics.BrakingControl.HandBrakePosition = 0f;
				this._dynamics.BrakingControl.PedalPosition = 1f;
				if(!this.TrySimulate())
					return false;
			}
			this._dynamics.IsMotionLockedNextUpdate = false;
			return true;
		}
		protected void ResetDynamicsMotion()
		{
			_dynamics.ClearVelocity();
			_dynamics.SetPosition(Vector3.zero);
			_dynamics.SetRotation(Quaternion.identity);
		}
		/// <summary>
		/// With isDynamicsResetted each overridden setting is first copied into a field, and Stop
		/// writes these copies back. Without it, the dynamics are used as they are and Stop
		/// restores nothing.
		/// </summary>
		public virtual void Start(bool isDynamicsResetted) {
			// Set state
			this._isStarted = true;
			this._isCompleted = false;
			this._isSuccess = false;

			// Reset dynamics state
			if(isDynamicsResetted) {
				this._dynamics.HasDataExtracted = true;
				this._dynamics.IsMotionAppliedToPhysX = this._isMotionAppliedToPhysX;
				// Captured before ResetDynamicsMotion moves the vehicle, so Stop returns it to the
				// pose it had before extraction.
				this._initialMotion = this._dynamics.SaveMotion();
				this._maxVelocityInKmph = this._dynamics.MaxVelocityInKmph;
				this._isBrainEnabled = this._dynamics.IsBrainEnabled;
				this._dynamics.IsBrainEnabled = false;
				this._stabilityAssistanceCoefficient = this._dynamics.StabilityAssistanceCoefficient;
				this._dynamics.StabilityAssistanceCoefficient = 0f;
				this._stabilityAssistanceMaxPenaltyCoefficient = this._dynamics.StabilityAssistanceMaxPenaltyCoefficient;
				this._dynamics.StabilityAssistanceMaxPenaltyCoefficient = 0f;
				this._hasCollision = this._dynamics.HasCollision;
				this._dynamics.HasCollision = false;
				this._dynamics.ForceGround(Vector3.up, 0f);
				this._isStateLocked = this._dynamics.IsStateLocked;
				this._dynamics.IsStateLocked = false;
				// Saved from IsMotionLocked but restored in Stop through IsMotionLockedNextUpdate.
				this._isMotionLocked = this._dynamics.IsMotionLocked;
				this._dynamics.IsMotionLockedNextUpdate = false;
				this._isAutoReverseEnabled = this._dynamics.GearBox.IsAutoReverseEnabled;
				this._dynamics.GearBox.IsAutoReverseEnabled = false;
				this._isStartContextDisabled = this._dynamics.IsStartContextDisabled;
				this._dynamics.IsStartContextDisabled = true;
				
				this.ResetDynamicsMotion();
				
				if(!this._dynamics.IsMotionInitialized) {
					this._dynamics.SetInitialMotion(this._dynamics.SaveMotion());
				}
				
				if(this._isMotionAppliedToPhysX) {
					this._dynamics.TryUpdatePhysXMotion(false);
				}
			}
			this._isDynamicsResetted = isDynamicsResetted;
			this._elapsedTime = 0f;

			// Start
			// A worker that has just ended stays busy until its completion has run, so a new
			// worker takes its place.
			if(this._workerThread.IsBusy) {
				this._workerThread = new BackgroundWorker();
				this._workerThread.WorkerSupportsCancellation = true;
			}
			// The handler is attached on every Start and removed in Stop. A replaced worker keeps
			// its old subscription, and the new one gets a fresh one.
			this._workerThread.DoWork += new DoWorkEventHandler(HandleWorkerThreadDoWorkEvent);
			this._workerDoneEvent.Reset();
			this._workerThread.RunWorkerAsync();
		}
		public virtual void Update() { }
		public virtual void Stop() {
			// Stop
			this._workerThread.CancelAsync();
			// Blocks the caller until the worker has finished its current
			// step and exited.
			this._workerDoneEvent.WaitOne();
			// Removal works with a new delegate instance because delegates compare equal by target
			// and method.
			this._workerThread.DoWork -= new DoWorkEventHandler(HandleWorkerThreadDoWorkEvent);

			// Restore dynamics state
			if(this._isDynamicsResetted) {
				this._dynamics.Stop();
				this._dynamics.IsBrainEnabled = this._isBrainEnabled;
				this._dynamics.StabilityAssistanceCoefficient = this._stabilityAssistanceCoefficient;
				this._dynamics.StabilityAssistanceMaxPenaltyCoefficient = this._stabilityAssistanceMaxPenaltyCoefficient;
				this._dynamics.HasCollision = this._hasCollision;
				this._dynamics.IsGroundForced = false;
				this._dynamics.IsStateLocked = this._isStateLocked;
				this._dynamics.IsMotionLockedNextUpdate = this._isMotionLocked;
				this._dynamics.GearBox.IsAutoReverseEnabled = this._isAutoReverseEnabled;
				this._dynamics.IsStartContextDisabled = this._isStartContextDisabled;
				this._dynamics.MaxVelocityInKmph = this._maxVelocityInKmph;
				this._dynamics.SetMotion(this._initialMotion);
				if(this._isMotionAppliedToPhysX) {
					this._dynamics.TryUpdatePhysXMotion(false);
				}
				this._dynamics.IsMotionAppliedToPhysX = false;
				this._dynamics.HasDataExtracted = false;
			}

			// Set state
			this._isStarted = false;
		}
		/// <summary>
		/// Returns whether a running extraction was actually stopped.
		/// </summary>
		public bool TryStop() {
			if(this.IsStopped) {
				return false;
			} else {
				this.Stop();
				return true;
			}
		}
	}
}
