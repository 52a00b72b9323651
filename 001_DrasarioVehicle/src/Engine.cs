/*
 * Models a vehicle engine at the head of a drivetrain. It keeps torque curves and velocity limits,
 * and runs a timed state machine (Starting, Started, Limited, Stalling, Stopped) driven by the
 * starter state. Each step it turns throttle position and rpm into torque and shaft acceleration.
 * Simulate pushes velocity and torque through the drive shaft, Update advances the state timer and
 * transitions, and UpdateRec filters load and rpm and raises an fx event. Connect must run before
 * Update, StartRec or any torque lookup, because those use the gear box it caches. The serialize
 * and deserialize methods must keep matching field orders.
 */
using UnityEngine;

using Drasario.Common;
using Drasario.Serialization;

namespace Drasario.Vehicle
{
	/// <summary>
	/// Owns the drive shaft and turbo compressor, and Connect hands the drive shaft to the clutch
	/// as its input shaft; the engine itself has no input shaft.
	/// </summary>
	public sealed class Engine : BaseMechanism
	{
		#region Private variables

		private Shaft _driveShaft;
		/// <summary>
		/// Seconds since the last state change; reset by TrySetState and StartRec and compared
		/// against the starting, stalling and limiter times in Update.
		/// </summary>
		private float _stateTimer;
		/// <summary>
		/// Both stay null until Connect; Update, GetMaxThrottleTorqueFromCurve and RaiseEvent
		/// dereference _gearBox without a check.
		/// </summary>
		private GearBox _gearBox;
		private Clutch _clutch;

		/// <summary>
		/// Levels are clamped to 0..1 by their setters and pick a point between the matching start
		/// and end scales.
		/// </summary>
		private float _lowRpmTorqueCurveScaleLevel;
		private float _highRpmTorqueCurveScaleLevel;
		/// <summary>
		/// Torque in Started or Stalling is multiplied by (1 + this); the -1 floor keeps that
		/// factor at zero or above. PreSimulate zeroes it every step, so callers must set it again
		/// after PreSimulate.
		/// </summary>
		private float _extraTorqueScale;

		/// <summary>
		/// Last result of GetTorque, taken in Simulate; it is left unchanged while the simulation
		/// is simplified.
		/// </summary>
		private float _torque;
		/// <summary>
		/// Deceleration is kept at or below zero and acceleration at or above zero; both are stored
		/// converted from rpm per second with Constants.RpmToRps.
		/// </summary>
		private float _deceleration;
		private float _acceleration;
		/// <summary>
		/// Stored unscaled; the public getters multiply these by RpmScale.
		/// </summary>
		private float _idleVelocity;
		private float _redLine;
		private float _maxVelocity;
		private float _rpmLevel;

		private TurboCompressor _turboCompressor;
		/// <summary>
		/// Written only by GetMaxThrottleTorqueFromCurve, and only when the turbo is enabled and
		/// rpm is within MaxRpm.
		/// </summary>
		private float _turboTorque;

		private float _startingTime;
		private float _stallingTime;
		private float _limiterTime;

		/// <summary>
		/// All three are kept in 0..1 by their setters. _position is the throttle used for torque
		/// and acceleration, and _idlePosition is the throttle at which torque balances at idle
		/// rpm.
		/// </summary>
		private float _pedalPosition;
		private float _position;
		private float _idlePosition;

		#endregion

		#region Privated fields

		/// <summary>
		/// Count is none of the named states, so every Is* state check is false until StartRec
		/// moves the engine to Started.
		/// </summary>
		private EngineState _state = EngineState.Count;

		private EngineStarterState _starterState = EngineStarterState.Count;

		#region Variables

		/// <summary>
		/// Advanced in Update for every state except Stopped, so the rumble freezes once the engine
		/// stops.
		/// </summary>
		private Oscillator _rumble = new Oscillator();

		#endregion
		#region Steady state

		/// <summary>
		/// Every curve is evaluated at rpm times _invRpmScale, so it is authored against unscaled
		/// rpm.
		/// </summary>
		private AnimationCurve _starterTorqueCurve = new AnimationCurve();

		private AnimationCurve _noThrottleTorqueCurve = new AnimationCurve();

		private AnimationCurve _torqueCurve = new AnimationCurve();

		private AnimationCurve _lowRpmTorqueCurve = new AnimationCurve();

		/// <summary>
		/// Derived from LowRpmTorqueCurveScaleLevel and its endpoints; set the level or the
		/// endpoints, not this field.
		/// </summary>
		private float _lowRpmTorqueCurveScale = 1.0f;

		private float _startLowRpmTorqueCurveScale = 1.0f;

		private float _endLowRpmTorqueCurveScale = 1.0f;

		private AnimationCurve _highRpmTorqueCurve = new AnimationCurve();

		private float _highRpmTorqueCurveScale = 1.0f;

		private float _startHighRpmTorqueCurveScale = 1.0f;

		private float _endHighRpmTorqueCurveScale = 1.0f;

		/// <summary>
		/// _rpmScale and _invRpmScale are derived by the RpmLevel setter and always updated
		/// together; the default 1 means no scaling.
		/// </summary>
		private float _rpmScale = 1.0f;

		private float _invRpmScale = 1.0f;

		private float _startRpmScale = 1.0f;

		private float _endRpmScale = 1.0f;

		#endregion
		#region Dynamic state

		/// <summary>
		/// Fed every UpdateRec with throttle position and rpm, and cleared to zero in StartRec.
		/// </summary>
		private ValueLowPassFilter _loadFilter = new ValueLowPassFilter(5, 0.0f);

		private ValueLowPassFilter _rpmFilter = new ValueLowPassFilter(5, 0.0f);

		#endregion
		#region Fx

		/// <summary>
		/// One instance is refilled by RaiseEvent each update instead of allocating new args.
		/// </summary>
		private EngineEventArgs _eventArgs = new EngineEventArgs();

		#endregion

		#endregion

		#region Public properties

		#region Requests / responses

		[ShowInDebug, FieldColor(0.4f, 0.6f, 0.8f)]
		public bool IsDriveTrainValid { get { return IsDriveTrainValidRec(); } }

		[ShowInDebug, FieldColor(0.4f, 0.6f, 0.8f)]
		public bool IsStateLocked
		{
			get { return _flags.GetBit((int)EngineFlag.StateLocked); }
			internal set { _flags.SetBit((int)EngineFlag.StateLocked, value); }
		}

		[FieldColor(0.8f, 0.5f, 0.5f)]
		public bool IsStallingStateEnabled
		{
			get { return _flags.GetBit((int)EngineFlag.StallingStateEnabled); }
			set { _flags.SetBit((int)EngineFlag.StallingStateEnabled, value); }
		}

		[FieldColor(0.8f, 0.5f, 0.5f)]
		public bool HasTurboCompressor
		{
			get { return _flags.GetBit((int)EngineFlag.TurboCompressor); }
			set { _flags.SetBit((int)EngineFlag.TurboCompressor, value); }
		}

		#endregion

		#region State requests / responses

		[FieldColor(0.4f, 0.6f, 0.8f)]
		public EngineState State { get { return _state; } }

		[FieldColor(0.4f, 0.6f, 0.8f)]
		public EngineStarterState StarterState { get { return _starterState; } }

		[ShowInDebug, FieldColor(0.4f, 0.6f, 0.8f)]
		public bool IsStarting { get { return _state == EngineState.Starting; } }

		[ShowInDebug, FieldColor(0.4f, 0.6f, 0.8f)]
		public bool IsStarted { get { return _state == EngineState.Started; } }

		[ShowInDebug, FieldColor(0.4f, 0.6f, 0.8f)]
		public bool IsLimited { get { return _state == EngineState.Limited; } }

		[ShowInDebug, FieldColor(0.4f, 0.6f, 0.8f)]
		public bool IsStalling { get { return _state == EngineState.Stalling; } }

		/// <summary>
		/// Starting does not count as running; only Limited, Started and Stalling do.
		/// </summary>
		[ShowInDebug, FieldColor(0.4f, 0.6f, 0.8f)]
		public bool IsRunning { get { return IsLimited || IsStarted || IsStalling; } }

		[ShowInDebug, FieldColor(0.4f, 0.6f, 0.8f)]
		public bool IsStopped { get { return _state == EngineState.Stopped; } }

		[FieldColor(0.8f, 0.5f, 0.5f)]
		public float StartingTime
		{
			get { return _startingTime; }
			// The three timing setters floor at zero. A zero limiter time stops the Started state
			// from ever entering Limited.
			set { _startingTime = Mathf.Max(0.0f, value); }
		}

		[FieldColor(0.8f, 0.5f, 0.5f)]
		public float StallingTime
		{
			get { return _stallingTime; }
			set { _stallingTime = Mathf.Max(0.0f, value); }
		}

		[FieldColor(0.8f, 0.5f, 0.5f)]
		public float LimiterTime
		{
			get { return _limiterTime; }
			set { _limiterTime = Mathf.Max(0.0f, value); }
		}

		#endregion

		#region Steady state

		[FieldColor(0.8f, 0.5f, 0.5f)]
		public AnimationCurve StarterTorqueCurve { get { return _starterTorqueCurve; } }

		[FieldColor(0.8f, 0.5f, 0.5f)]
		public AnimationCurve NoThrottleTorqueCurve { get { return _noThrottleTorqueCurve; } }

		[FieldColor(0.8f, 0.5f, 0.5f)]
		public AnimationCurve TorqueCurve { get { return _torqueCurve; } }

		[FieldColor(0.8f, 0.5f, 0.5f)]
		public AnimationCurve LowRpmTorqueCurve { get { return _lowRpmTorqueCurve; } }

		[FieldColor(0.4f, 0.6f, 0.8f)]
		public float LowRpmTorqueCurveScale { get { return _lowRpmTorqueCurveScale; } }

		[FieldColor(0.8f, 0.0f, 0.5f)]
		public float LowRpmTorqueCurveScaleLevel
		{
			get { return _lowRpmTorqueCurveScaleLevel; }
			private set
			{
				// Clamps the level and recomputes the derived scale from the start and end
				// endpoints at that level.
				float lowRpmTorqueCurveScaleLevel = Mathf.Clamp01(value);
				_lowRpmTorqueCurveScaleLevel = lowRpmTorqueCurveScaleLevel;
				_lowRpmTorqueCurveScale = Utils.Lerp(
					_startLowRpmTorqueCurveScale, _endLowRpmTorqueCurveScale, lowRpmTorqueCurveScaleLevel);
			}
		}

		[FieldColor(0.8f, 0.0f, 0.5f)]
		public float StartLowRpmTorqueCurveScale
		{
			get { return _startLowRpmTorqueCurveScale; }
			set
			{
				_startLowRpmTorqueCurveScale = Mathf.Max(0.0f, value);
				// Reassigning the current level recomputes the derived scale for the new endpoint;
				// without it the scale stays stale until SetDynamicSettings runs again.
				LowRpmTorqueCurveScaleLevel = _lowRpmTorqueCurveScaleLevel;
			}
		}

		[FieldColor(0.8f, 0.0f, 0.5f)]
		public float EndLowRpmTorqueCurveScale
		{
			get { return _endLowRpmTorqueCurveScale; }
			set
			{
				_endLowRpmTorqueCurveScale = Mathf.Max(0.0f, value);
				LowRpmTorqueCurveScaleLevel = _lowRpmTorqueCurveScaleLevel;
			}
		}

		[FieldColor(0.8f, 0.5f, 0.5f)]
		public AnimationCurve HighRpmTorqueCurve { get { return _highRpmTorqueCurve; } }

		[FieldColor(0.4f, 0.6f, 0.8f)]
		public float HighRpmTorqueCurveScale { get { return _highRpmTorqueCurveScale; } }

		[FieldColor(0.8f, 0.0f, 0.5f)]
		public float HighRpmTorqueCurveScaleLevel
		{
			get { return _highRpmTorqueCurveScaleLevel; }
			private set
			{
				float highRpmTorqueCurveScaleLevel = Mathf.Clamp01(value);
				_highRpmTorqueCurveScaleLevel = highRpmTorqueCurveScaleLevel;
				_highRpmTorqueCurveScale = Utils.Lerp(
					_startHighRpmTorqueCurveScale, _endHighRpmTorqueCurveScale, highRpmTorqueCurveScaleLevel);
			}
		}

		[FieldColor(0.8f, 0.0f, 0.5f)]
		public float StartHighRpmTorqueCurveScale
		{
			get { return _startHighRpmTorqueCurveScale; }
			set
			{
				_startHighRpmTorqueCurveScale = Mathf.Max(0.0f, value);
				// Same recompute as for the low-rpm endpoints, keeping HighRpmTorqueCurveScale in
				// step with its endpoints.
				HighRpmTorqueCurveScaleLevel = _highRpmTorqueCurveScaleLevel;
			}
		}

		[FieldColor(0.8f, 0.0f, 0.5f)]
		public float EndHighRpmTorqueCurveScale
		{
			get { return _endHighRpmTorqueCurveScale; }
			set
			{
				_endHighRpmTorqueCurveScale = Mathf.Max(0.0f, value);
				HighRpmTorqueCurveScaleLevel = _highRpmTorqueCurveScaleLevel;
			}
		}

		public float ExtraTorqueScale 
		{
			get { return _extraTorqueScale; }
			set { _extraTorqueScale = Mathf.Max(-1.0f, value); }
		}

		[ShowInDebug, FieldColor(0.4f, 0.6f, 0.8f)]
		public float Torque { get { return _torque; } }

		#endregion
		#region Drive shaft

		[ShowInDebug, ShowSubObjects]
		public Shaft DriveShaft { get { return _driveShaft; } }

		/// <summary>
		/// Gets the drive shaft anchor.
		/// </summary>
		/// <value> The drive shaft anchor. </value>
		[HideInInspector]
		public ShaftAnchor DriveShaftAnchor { get { return _driveShaft.InputShaftAnchor; } }

		/// <summary>
		/// Gets the other drive shaft anchor.
		/// </summary>
		/// <value> The other drive shaft anchor. </value>
		[HideInInspector]
		public ShaftAnchor OtherDriveShaftAnchor { get { return _driveShaft.OutputShaftAnchor; } }

		#endregion

		#region Shaft steady state variables

		[FieldColor(0.8f, 0.5f, 0.5f)]
		public float DecelerationInRpmPerSecond
		{
			get { return _deceleration * Constants.RpsToRpm; }
			// Min and Max pin the signs: any positive deceleration becomes zero, and any negative
			// acceleration becomes zero.
			set { _deceleration = Mathf.Min(value, 0.0f) * Constants.RpmToRps; }
		}

		[FieldColor(0.8f, 0.5f, 0.5f)]
		public float AccelerationInRpmPerSecond
		{
			get { return _acceleration * Constants.RpsToRpm; }
			set { _acceleration = Mathf.Max(0.0f, value) * Constants.RpmToRps; }
		}

		/// <summary>
		/// Gets the rotor inertia.
		/// </summary>
		/// <value> The rotor inertia. </value>
		[FieldColor(0.8f, 0.5f, 0.5f)]
		public float RotorInertia
		{
			get { return DriveShaftAnchor.Inertia; }
			set
			{
				// Inertia is floored at Mathf.Epsilon so it stays positive. An unchanged value
				// does nothing. A changed value marks settings outdated and pushes the update
				// immediately only when the drivetrain is valid.
				value = Mathf.Max(Mathf.Epsilon, value);

				if (DriveShaftAnchor.Inertia != value)
				{
					DriveShaftAnchor.Inertia = value;
					HasSettingsOutdated = true;

					if (IsDriveTrainValidRec())
					{
						UpdateDataRec();
					}
				}
			}
		}

		/// <summary>
		/// Gets the inertia.
		/// </summary>
		/// <value> The inertia. </value>
		[FieldColor(0.4f, 0.6f, 0.8f)]
		public float Inertia
		{
			get { return _driveShaft.Inertia; }
		}

		[ShowInDebug, FieldColor(0.4f, 0.6f, 0.8f)]
		public bool IsOutputVelocityControlled { get { return _driveShaft.IsOutputVelocityControlled; } }

		#endregion
		#region Shaft dynamic velocity variables

		/// <summary>
		/// Gets the velocity.
		/// </summary>
		/// <value> The velocity. </value>
		[HideInInspector]
		public float Velocity
		{
			get { return _driveShaft.Velocity; }
			internal set { _driveShaft.Velocity = value; }
		}

		[FieldColor(0.4f, 0.6f, 0.8f)]
		public float Rpm { get { return _driveShaft.Rpm; } }

		[HideInInspector]
		public float RpmFiltered { get { return _rpmFilter.FilteredValue; } }

		#endregion
		#region Shaft steady state velocity variables

		/// <summary>
		/// Setting IdleRpm stores the value unscaled, so the getter returns it times RpmScale:
		/// setting 800 with RpmScale 1.25 reads back 1000.
		/// </summary>
		[HideInInspector]
		public float IdleVelocity { get { return _idleVelocity * RpmScale; } }

		[FieldColor(0.4f, 0.6f, 0.8f)]
		public float IdleRpm
		{
			get { return IdleVelocity * Constants.RpsToRpm; }
			set
			{
				_idleVelocity = Mathf.Max(0.0f, value) * Constants.RpmToRps;
				HasSettingsOutdated = true;
			}
		}

		/// <summary>
		/// Counts as idle up to 1.0 velocity unit above IdleVelocity, so small overshoots still
		/// hold the throttle at its idle position.
		/// </summary>
		[FieldColor(0.4f, 0.6f, 0.8f)]
		public bool IsAtIdleVelocity { get { return Velocity <= IdleVelocity + 1.0f; } }

		[HideInInspector]
		public float RedLine { get { return _redLine * RpmScale; } }

		[FieldColor(0.8f, 0.5f, 0.5f)]
		public float RedLineInRpm
		{
			get { return RedLine * Constants.RpsToRpm; }
			set
			{
				_redLine = Mathf.Max(0.0f, value) * Constants.RpmToRps;
				HasSettingsOutdated = true;
			}
		}

		[FieldColor(0.4f, 0.6f, 0.8f)]
		public bool IsAtRedLine { get { return Velocity >= RedLine; } }

		[HideInInspector]
		public float MaxVelocity { get { return _maxVelocity * RpmScale; } }

		[FieldColor(0.8f, 0.5f, 0.5f)]
		public float MaxRpm
		{
			get { return MaxVelocity * Constants.RpsToRpm; }
			set
			{
				_maxVelocity = Mathf.Max(0.0f, value) * Constants.RpmToRps;
				HasSettingsOutdated = true;
			}
		}

		[FieldColor(0.4f, 0.6f, 0.8f)]
		public bool IsAtMaxVelocity { get { return Velocity >= MaxVelocity; } }

		#endregion
		#region Shaft dynamic velocity variables

		[FieldColor(0.4f, 0.6f, 0.8f)]
		public float RpmScale { get { return _rpmScale; } }

		[FieldColor(0.8f, 0.0f, 0.5f)]
		public float RpmLevel
		{
			get { return _rpmLevel; }
			private set
			{
				float rpmLevel = Mathf.Clamp01(value);
				_rpmLevel = rpmLevel;

				float rpmScale = Utils.Lerp(_startRpmScale, _endRpmScale, rpmLevel);
				_rpmScale = rpmScale;
				// The inverse is cached so curve lookups multiply instead of divide; the offset
				// setters floor the endpoint scales at 0.1, which keeps this finite for levels set
				// through them.
				_invRpmScale = 1.0f / rpmScale;

				HasSettingsOutdated = true;
			}
		}

		[FieldColor(0.4f, 0.6f, 0.8f)]
		public float StartRpmScale { get { return _startRpmScale; } }

		[FieldColor(0.8f, 0.0f, 0.5f)]
		public float StartRpmOffset
		{
			// Expresses the scale as rpm added to the unscaled max. With max 6000 rpm, setting
			// 1500 gives scale (6000 + 1500) / 6000 = 1.25, and the getter returns 6000 × 0.25 =
			// 1500. Setting -6000 would give 0, which is floored to 0.1. While _maxVelocity is
			// zero the setter does nothing, so MaxRpm must be set first.
			get { return _maxVelocity * (_startRpmScale - 1.0f) * Constants.RpsToRpm; }
			set
			{
				if (_maxVelocity > 0.0f)
				{
					float startRpmScale = (_maxVelocity + value * Constants.RpmToRps) / _maxVelocity;
					_startRpmScale = Mathf.Max(0.1f, startRpmScale);

					// Reapplies the current level so _rpmScale, _invRpmScale and the outdated flag
					// follow the new endpoint.
					RpmLevel = _rpmLevel;
				}
			}
		}

		[FieldColor(0.4f, 0.6f, 0.8f)]
		public float EndRpmScale { get { return _endRpmScale; } }

		[FieldColor(0.8f, 0.0f, 0.5f)]
		public float EndRpmOffset
		{
			get { return _maxVelocity * (_endRpmScale - 1.0f) * Constants.RpsToRpm; }
			set
			{
				if (_maxVelocity > 0.0f)
				{
					float endRpmScale = (_maxVelocity + value * Constants.RpmToRps) / _maxVelocity;
					_endRpmScale = Mathf.Max(0.1f, endRpmScale);

					RpmLevel = _rpmLevel;
				}
			}
		}

		#endregion
		#region Turbo

		[ShowSubObjects]
		public TurboCompressor TurboCompressor { get { return _turboCompressor; } }

		[FieldColor(0.4f, 0.6f, 0.8f)]
		public float TurboTorque { get { return _turboTorque; } }

		#endregion
		#region Controls

		[FieldColor(0.4f, 0.6f, 0.8f)]
		public float PedalPosition
		{
			get { return _pedalPosition; }
			internal set { _pedalPosition = Mathf.Clamp01(value); }
		}

		/// <summary>
		/// Strictly greater than the idle position; a pedal exactly at idle counts as released.
		/// </summary>
		[FieldColor(0.4f, 0.6f, 0.8f)]
		public bool IsPedalPressed { get { return _pedalPosition > _idlePosition; } }

		[HideInInspector]
		public bool IsPedalReleased { get { return !IsPedalPressed; } }

		[FieldColor(0.4f, 0.6f, 0.8f)]
		public float Position
		{
			get { return _position; }
			internal set { _position = Mathf.Clamp01(value); }
		}

		[ShowInDebug, FieldColor(0.4f, 0.6f, 0.8f)]
		public float IdlePosition
		{
			get { return _idlePosition; }
			internal set { _idlePosition = Mathf.Clamp01(value); }
		}

		/// <summary>
		/// Same test as IsPedalPressed but on the applied throttle _position, which ClampPosition
		/// can raise above the pedal.
		/// </summary>
		[FieldColor(0.4f, 0.6f, 0.8f)]
		public bool IsActive { get { return _position > _idlePosition; } }

		[HideInInspector]
		public float LoadFiltered { get { return _loadFilter.FilteredValue; } }

		#endregion

		#endregion

		#region Constructors

		/// <summary>
		/// Creates the owned drive shaft and turbo compressor with this engine as owner; gear box
		/// and clutch stay unset until Connect.
		/// </summary>
		internal Engine(Dynamics dynamics) : base(dynamics)
		{
			_driveShaft = new Shaft(this);

			_turboCompressor = new TurboCompressor(this);
		}

		#endregion

		#region Destructor

		/// <summary>
		/// Destroys the owned shaft, rumble, filters and event args and drops every reference,
		/// including the curves, so the engine cannot be simulated afterwards.
		/// </summary>
		internal override void DestroyRec()
		{
			base.DestroyRec();

			if (_driveShaft != null)
			{
				_driveShaft.DestroyRec();
				_driveShaft = null;
			}

			// Variables

			if (_rumble != null)
			{
				_rumble.Destroy();
				_rumble = null;
			}

			// Steady state

			_gearBox = null;
			_clutch = null;

			_starterTorqueCurve = null;
			_noThrottleTorqueCurve = null;
			_torqueCurve = null;
			_lowRpmTorqueCurve = null;
			_highRpmTorqueCurve = null;

			// Dynamic state

			if (_loadFilter != null)
			{
				_loadFilter.Destroy();
				_loadFilter = null;
			}

			if (_rpmFilter != null)
			{
				_rpmFilter.Destroy();
				_rpmFilter = null;
			}

			// Fx

			if (_eventArgs != null)
			{
				_eventArgs.Destroy();
				_eventArgs = null;
			}
		}

		#endregion

		#region Serialization

		#region Serialize description

		/// <summary>
		/// Writes the configuration: flags, curves, stored unscaled velocities and scale endpoints,
		/// but not the levels, which come from SetDynamicSettings. Both deserializers read this
		/// exact order, so any change here must be mirrored there.
		/// </summary>
		internal override void SerializeDescriptionRec(SerializationWriter writer)
		{
			writer.Write(IsStallingStateEnabled);
			writer.Write(HasTurboCompressor);

			_rumble.SerializeDescription(writer);

			writer.WriteObject(_starterTorqueCurve);
			writer.WriteObject(_noThrottleTorqueCurve);
			writer.WriteObject(_torqueCurve);
			writer.WriteObject(_lowRpmTorqueCurve);

			writer.Write(_startLowRpmTorqueCurveScale);
			writer.Write(_endLowRpmTorqueCurveScale);
			writer.WriteObject(_highRpmTorqueCurve);

			writer.Write(_startHighRpmTorqueCurveScale);
			writer.Write(_endHighRpmTorqueCurveScale);

			writer.Write(_deceleration);
			writer.Write(_acceleration);
			writer.Write(_idleVelocity);
			writer.Write(_redLine);
			writer.Write(_maxVelocity);

			writer.Write(_startRpmScale);
			writer.Write(_endRpmScale);

			_turboCompressor.SerializeDescription(writer);

			writer.Write(_startingTime);
			writer.Write(_stallingTime);
			writer.Write(_limiterTime);

			_driveShaft.SerializeDescriptionRec(writer);
		}

		#endregion
		#region Deserialize description

		/// <summary>
		/// Reads in the same order as SerializeDescriptionRec and replaces the curve instances, so
		/// curves fetched earlier through the getters are no longer the engine's. Derived scales
		/// are not recomputed here; SetDynamicSettings does that. IsValid is set before the drive
		/// shaft reads its part.
		/// </summary>
		internal override void DeserializeDescriptionRec(SerializationReader reader)
		{
			IsStallingStateEnabled = reader.ReadBoolean();
			HasTurboCompressor = reader.ReadBoolean();

			_rumble.DeserializeDescription(reader);

			_starterTorqueCurve = (AnimationCurve)reader.ReadObject();
			_noThrottleTorqueCurve = (AnimationCurve)reader.ReadObject();
			_torqueCurve = (AnimationCurve)reader.ReadObject();
			_lowRpmTorqueCurve = (AnimationCurve)reader.ReadObject();

			_startLowRpmTorqueCurveScale = reader.ReadSingle();
			_endLowRpmTorqueCurveScale = reader.ReadSingle();
			_highRpmTorqueCurve = (AnimationCurve)reader.ReadObject();

			_startHighRpmTorqueCurveScale = reader.ReadSingle();
			_endHighRpmTorqueCurveScale = reader.ReadSingle();

			_deceleration = reader.ReadSingle();
			_acceleration = reader.ReadSingle();
			_idleVelocity = reader.ReadSingle();
			_redLine = reader.ReadSingle();
			_maxVelocity = reader.ReadSingle();

			_startRpmScale = reader.ReadSingle();
			_endRpmScale = reader.ReadSingle();

			_turboCompressor.DeserializeDescription(reader);

			_startingTime = reader.ReadSingle();
			_stallingTime = reader.ReadSingle();
			_limiterTime = reader.ReadSingle();

			IsValid = true;

			_driveShaft.DeserializeDescriptionRec(reader);
		}

		/// <summary>
		/// Same field layout as the current format; only the rumble, turbo and drive shaft parts
		/// use their outdated readers.
		/// </summary>
		internal override void DeserializeOutdatedDescriptionRec(SerializationReader reader)
		{
			IsStallingStateEnabled = reader.ReadBoolean();
			HasTurboCompressor = reader.ReadBoolean();

			_rumble.DeserializeOutdatedDescription(reader);

			_starterTorqueCurve = (AnimationCurve)reader.ReadObject();
			_noThrottleTorqueCurve = (AnimationCurve)reader.ReadObject();
			_torqueCurve = (AnimationCurve)reader.ReadObject();
			_lowRpmTorqueCurve = (AnimationCurve)reader.ReadObject();

			_startLowRpmTorqueCurveScale = reader.ReadSingle();
			_endLowRpmTorqueCurveScale = reader.ReadSingle();
			_highRpmTorqueCurve = (AnimationCurve)reader.ReadObject();

			_startHighRpmTorqueCurveScale = reader.ReadSingle();
			_endHighRpmTorqueCurveScale = reader.ReadSingle();

			_deceleration = reader.ReadSingle();
			_acceleration = reader.ReadSingle();
			_idleVelocity = reader.ReadSingle();
			_redLine = reader.ReadSingle();
			_maxVelocity = reader.ReadSingle();

			_startRpmScale = reader.ReadSingle();
			_endRpmScale = reader.ReadSingle();

			_turboCompressor.DeserializeOutdatedDescription(reader);

			_startingTime = reader.ReadSingle();
			_stallingTime = reader.ReadSingle();
			_limiterTime = reader.ReadSingle();

			IsValid = true;

			_driveShaft.DeserializeOutdatedDescriptionRec(reader);
		}

		#endregion
		#region Post deserialize description

		internal override void PostDeserializeDescriptionRec()
		{
			_driveShaft.PostDeserializeDescriptionRec();
		}

		#endregion

		#region Serialize variables

		/// <summary>
		/// Writes runtime state after the base class: state and starter state as single bytes, the
		/// timer, sub-objects and the three control positions, then the shaft.
		/// DeserializeVariablesRec reads back in this order.
		/// </summary>
		internal override void SerializeVariablesRec(SerializationWriter writer)
		{
			base.SerializeVariablesRec(writer);

			writer.Write((byte)_state);
			writer.Write((byte)_starterState);

			writer.Write(_stateTimer);

			_rumble.SerializeVariables(writer);

			_turboCompressor.SerializeVariables(writer);

			writer.Write(_pedalPosition);
			writer.Write(_position);
			writer.Write(_idlePosition);

			_driveShaft.SerializeVariablesRec(writer);
		}

		#endregion
		#region Deserialize variables

		/// <summary>
		/// Restores the state enums from their byte form without passing through TrySetState, so
		/// the state lock does not apply here.
		/// </summary>
		internal override void DeserializeVariablesRec(SerializationReader reader)
		{
			base.DeserializeVariablesRec(reader);

			_state = (EngineState)reader.ReadByte();
			_starterState = (EngineStarterState)reader.ReadByte();

			_stateTimer = reader.ReadSingle();

			_rumble.DeserializeVariables(reader);

			_turboCompressor.DeserializeVariables(reader);

			_pedalPosition = reader.ReadSingle();
			_position = reader.ReadSingle();
			_idlePosition = reader.ReadSingle();

			_driveShaft.DeserializeVariablesRec(reader);
		}

		#endregion
		#region Post deserialize variables

		internal override void PostDeserializeVariablesRec()
		{
			_driveShaft.PostDeserializeVariablesRec();
		}

		#endregion

		#region Serialize debug

		/// <summary>
		/// Writes the same fields as SerializeVariablesRec, in the same order.
		/// </summary>
		internal override void SerializeDebugRec(SerializationWriter writer)
		{
			base.SerializeDebugRec(writer);

			writer.Write((byte)_state);
			writer.Write((byte)_starterState);

			writer.Write(_stateTimer);

			_rumble.SerializeDebug(writer);

			_turboCompressor.SerializeDebug(writer);

			writer.Write(_pedalPosition);
			writer.Write(_position);
			writer.Write(_idlePosition);

			_driveShaft.SerializeDebugRec(writer);
		}

		#endregion
		#region Deserialize debug

		/// <summary>
		/// Reads and discards the engine's own debug fields only to keep the reader aligned, so the
		/// rumble, turbo and drive shaft still receive their data.
		/// </summary>
		internal override void DeserializeDebugRec(SerializationReader reader)
		{
			base.DeserializeDebugRec(reader);

			reader.ReadByte();
			reader.ReadByte();

			reader.ReadSingle();

			_rumble.DeserializeDebug(reader);

			_turboCompressor.DeserializeDebug(reader);

			 reader.ReadSingle();
			 reader.ReadSingle();
			 reader.ReadSingle();

			 _driveShaft.DeserializeDebugRec(reader);
		}

		#endregion

		#endregion

		#region Initialization

		/// <summary>
		/// Assigning through the level setters clamps each level and recomputes its derived scale;
		/// the RpmLevel setter also marks settings outdated. The clamped levels are then copied
		/// into the event args.
		/// </summary>
		internal void SetDynamicSettings(DynamicSettings settings)
		{
			RpmLevel = settings.EngineRpmLevel;
			LowRpmTorqueCurveScaleLevel = settings.EngineLowRpmTorqueCurveLevel;
			HighRpmTorqueCurveScaleLevel = settings.EngineHighRpmTorqueCurveLevel;

			_eventArgs.RpmLevel = _rpmLevel;
			_eventArgs.LowRpmTorqueCurveScaleLevel = _lowRpmTorqueCurveScaleLevel;
			_eventArgs.HighRpmTorqueCurveScaleLevel = _highRpmTorqueCurveScaleLevel;
		}

		/// <summary>
		/// Reports ranges from unscaled values times the endpoints. With an unscaled max of 6000
		/// rpm, a start scale of 0.8 and an end scale of 1.2, the max rpm range is 4800 to 7200.
		/// The additional torque ranges use each curve's maximum the same way.
		/// </summary>
		internal void UpdateLevelingDataRange(LevelingDataRange levelingDataRange)
		{
			// The unscaled max rpm, which the endpoints scale.
			float maxRpm = _maxVelocity * Constants.RpsToRpm;

			levelingDataRange.StartEngineMaxRpm = _startRpmScale * maxRpm;
			levelingDataRange.EndEngineMaxRpm = _endRpmScale * maxRpm;

			levelingDataRange.EngineMaxTorque = _torqueCurve.GetMaxValue();

			float lowRpmMaxAdditionalTorque = _lowRpmTorqueCurve.GetMaxValue();

			levelingDataRange.EngineLowRpmMaxAdditionalTorque = lowRpmMaxAdditionalTorque;

			levelingDataRange.StartEngineLowRpmMaxAdditionalTorque =
				_startLowRpmTorqueCurveScale * lowRpmMaxAdditionalTorque;
			levelingDataRange.EndEngineLowRpmMaxAdditionalTorque =
				_endLowRpmTorqueCurveScale * lowRpmMaxAdditionalTorque;

			float highRpmMaxAdditionalTorque = _highRpmTorqueCurve.GetMaxValue();

			levelingDataRange.EngineHighRpmMaxAdditionalTorque = highRpmMaxAdditionalTorque;

			levelingDataRange.StartEngineHighRpmMaxAdditionalTorque =
				_startHighRpmTorqueCurveScale * highRpmMaxAdditionalTorque;
			levelingDataRange.EndEngineHighRpmMaxAdditionalTorque =
				_endHighRpmTorqueCurveScale * highRpmMaxAdditionalTorque;
		}

		#endregion
		#region Update

		/// <summary>
		/// The timer grows before the checks, so a timed transition fires on the first step where
		/// the accumulated time exceeds its limit. Stopped has no case: nothing changes until
		/// SetStarterState or StartRec.
		/// </summary>
		internal void Update(float deltaTime)
		{
			_stateTimer += deltaTime;

			_gearBox.Update(deltaTime);

			if (HasTurboCompressor)
			{
				_turboCompressor.Update(deltaTime);
			}

			switch (_state)
			{
				case EngineState.Starting:
					if (_stateTimer > _startingTime)
					{
						TrySetState(EngineState.Started);
					}

					_rumble.UpdateState(deltaTime);

					break;
				case EngineState.Started:
					// At idle the throttle is raised to the idle position so the engine holds
					// idle. With stalling enabled, switching the starter Off moves Started to
					// Stalling, which ends in Stopped after StallingTime unless the starter turns
					// On again.
					if (IsAtIdleVelocity)
					{
						ClampPosition();

						if (IsStallingStateEnabled)
						{
							SetStarterState(EngineStarterState.Off);
						}
					}
					else if (IsAtMaxVelocity && LimiterTime > 0.0f)
					{
						TrySetState(EngineState.Limited);
					}

					_rumble.UpdateState(deltaTime);

					break;
				case EngineState.Limited:
					if (_stateTimer > _limiterTime)
					{
						TrySetState(EngineState.Started);
					}

					_rumble.UpdateState(deltaTime);

					break;
				case EngineState.Stalling:
					if (_stateTimer > _stallingTime)
					{
						TrySetState(EngineState.Stopped);
					}

					_rumble.UpdateState(deltaTime);

					break;
			}
		}

		#endregion
		#region State

		/// <summary>
		/// Fails when locked or already in the requested state; the timer is reset only on a real
		/// change.
		/// </summary>
		internal bool TrySetState(EngineState state)
		{
			if (IsStateLocked || _state == state)
			{
				return false;
			}

			_state = state;
			_stateTimer = 0.0f;

			return true;
		}

		/// <summary>
		/// The starter state is stored even when no transition follows. On revives Stalling to
		/// Started or cranks Stopped into Starting, Idle aborts Starting back to Stopped, and Off
		/// stalls Started or Limited. Every transition goes through TrySetState, so the lock still
		/// applies.
		/// </summary>
		internal void SetStarterState(EngineStarterState starterState)
		{
			_starterState = starterState;

			switch (starterState)
			{
				case EngineStarterState.On:
					if (IsStalling)
					{
						TrySetState(EngineState.Started);
					}
					else if (IsStopped)
					{
						TrySetState(EngineState.Starting);
					}
					break;
				case EngineStarterState.Idle:
					if (IsStarting)
					{
						TrySetState(EngineState.Stopped);
					}
					break;
				case EngineStarterState.Off:
					if (IsStarted || IsLimited)
					{
						TrySetState(EngineState.Stalling);
					}
					break;
			}
		}

		#endregion
		#region Operations

		internal override void SetInputShaft(Shaft shaft)
		{
			// The engine is the drivetrain source, so attaching an input shaft only logs an error.
			Debug.LogError("Engine: Invalid call to Engine.SetInputShaft");
		}

		/// <summary>
		/// Starting uses the starter curve. Started and Stalling blend no-throttle and
		/// full-throttle torque by _position: with -20 and 200 at position 0.5 that gives 90, or 99
		/// with ExtraTorqueScale 0.1. Limited, Stopped and any other state get only the no-throttle
		/// torque.
		/// </summary>
		internal float GetTorque()
		{
			float rpm = Rpm;

			if (IsStarting)
			{
				return GetStarterTorqueFromCurve(rpm);
			}
			else if (IsStarted || IsStalling)
			{
				float torque = Mathf.Lerp(
					GetNoThrottleTorqueFromCurve(rpm), GetMaxThrottleTorqueFromCurve(rpm), _position);

				return (1.0f + _extraTorqueScale) * torque;
			}

			return GetNoThrottleTorqueFromCurve(rpm);
		}

		private float GetStarterTorqueFromCurve(float rpm)
		{
			return _starterTorqueCurve.Evaluate(rpm * _invRpmScale);
		}

		private float GetNoThrottleTorqueFromCurve(float rpm)
		{
			// Capped at zero, so this curve only brakes the engine; negative rpm gives no torque
			// at all.
			return rpm >= 0.0f ? Mathf.Min(_noThrottleTorqueCurve.Evaluate(rpm * _invRpmScale), 0.0f) : 0.0f;
		}

		private float GetMaxThrottleTorqueFromCurve(float rpm)
		{
			// Above the scaled MaxRpm, full-throttle torque is zero and _turboTorque keeps its
			// last value.
			if (rpm <= MaxRpm)
			{
				// IdleRpm times the inverse scale is the unscaled idle rpm, so below idle the base
				// curve is held at its idle value, or at zero if that is negative. The low-rpm
				// extra is then added on top with its derived scale.
				float freeAcceleratingTorque = Mathf.Max(Mathf.Max(0.0f, _torqueCurve.Evaluate(IdleRpm * _invRpmScale)),
					_torqueCurve.Evaluate(rpm * _invRpmScale)) +
					_lowRpmTorqueCurve.Evaluate(rpm * _invRpmScale) * _lowRpmTorqueCurveScale;

				// Without a turbo the full high-rpm torque applies; with one, it is multiplied by
				// the pressure coefficient capped at 1.
				float turboTorque = _highRpmTorqueCurve.Evaluate(rpm * _invRpmScale) * _highRpmTorqueCurveScale;

				if (HasTurboCompressor)
				{
					turboTorque *= Mathf.Min(1.0f, _turboCompressor.PressureCoefficient);
					_turboTorque = turboTorque;
				}

				return (freeAcceleratingTorque + turboTorque) * _gearBox.GetEfficiency();
			}

			return 0.0f;
		}

		internal float GetPowerInHp()
		{
			// Product of the last computed torque and shaft velocity, converted with
			// Constants.WattToHp.
			return _torque * Velocity * Constants.WattToHp;
		}

		#endregion
		#region Operations -> Drive train

		/// <summary>
		/// Must run before Update, StartRec and torque lookups, which use the cached gear box; it
		/// also makes the drive shaft the clutch's input shaft.
		/// </summary>
		internal override void Connect()
		{
			_gearBox = _dynamics.GearBox;
			_clutch = _dynamics.Clutch;
			_clutch.InputShaft = _driveShaft;
		}

		internal override bool IsValidRec()
		{
			return IsValid && _driveShaft.IsValidRec();
		}

		internal override float GetHubRadiusRec()
		{
			return _driveShaft.GetHubRadiusRec();
		}

		#endregion
		#region Operations -> Simulation

		internal override void ClearVelocityRec()
		{
			_driveShaft.ClearVelocityRec();
		}

		internal float ClampVelocity()
		{
			// Holds velocity within the scaled idle and max velocities and writes it back through
			// the drive shaft's input anchor.
			float velocity = Mathf.Clamp(Velocity, IdleVelocity, MaxVelocity);

			DriveShaftAnchor.SetVelocity(velocity, IsOutputVelocityControlled);

			return velocity;
		}

		internal override void UpdateInputVelocityRec()
		{
			_driveShaft.UpdateInputVelocityRec();

			// Applies only in Started with stalling disabled, which keeps the engine from dropping
			// below idle; Limited, Starting and Stalling are not clamped. The clamp runs after the
			// shaft's input update here, and before the output update below.
			if (IsStarted && !IsStallingStateEnabled)
			{
				ClampVelocity();
			}
		}

		internal override void UpdateOutputVelocityRec()
		{
			if (IsStarted && !IsStallingStateEnabled)
			{
				ClampVelocity();
			}

			_driveShaft.UpdateOutputVelocityRec();
		}

		internal override void PostSetMotionRec()
		{
			_driveShaft.PostSetMotionRec();
		}

		#endregion
		#region Operations -> Accelerator

		/// <summary>
		/// Only raises the throttle to the idle position, never lowers it.
		/// </summary>
		internal void ClampPosition()
		{
			_position = Mathf.Max(_position, _idlePosition);
		}

		/// <summary>
		/// Solves Lerp(n, m, p) = 0 for throttle p, giving p = n / (n - m): with no-throttle torque
		/// -20 and full-throttle torque 180 the result is 0.1. Because it uses the full-throttle
		/// lookup, it needs the gear box from Connect and can update _turboTorque.
		/// </summary>
		internal float GetPosition(float rpm)
		{
			float torque = GetNoThrottleTorqueFromCurve(rpm);

			return torque / (torque - GetMaxThrottleTorqueFromCurve(rpm));
		}

		private void UpdateIdlePosition()
		{
			_idlePosition = GetPosition(IdleRpm);
		}

		#endregion
		#region Operations -> Start

		/// <summary>
		/// Puts the engine straight into Started, not Starting. It first resets the starter to
		/// Idle, the timer, throttle and filters, recomputes the idle throttle and flushes outdated
		/// settings. TrySetState leaves the state unchanged when it is locked or already Started.
		/// </summary>
		internal override void StartRec()
		{
			_starterState = EngineStarterState.Idle;
			_stateTimer = 0.0f;

			_rumble.Start();

			if (HasTurboCompressor)
			{
				_turboCompressor.Start();
			}

			_pedalPosition = 0.0f;
			_position = 0.0f;
			UpdateIdlePosition();

			_driveShaft.StartRec();

			UpdateDataRec();

			_loadFilter.Clear(0.0f);
			_rpmFilter.Clear(0.0f);

			_eventArgs.Clear();

			TrySetState(EngineState.Started);
		}

		#endregion
		#region Operations -> Update

		/// <summary>
		/// The outdated flag is cleared before the shaft and anchor refresh, and the other anchor's
		/// updated flag is cleared on every call.
		/// </summary>
		internal override void UpdateDataRec()
		{
			if (HasSettingsOutdated)
			{
				HasSettingsOutdated = false;

				_driveShaft.UpdateOutputVelocity();

				DriveShaftAnchor.UpdateDataRec();
			}

			OtherDriveShaftAnchor.HasSettingsUpdated = false;
		}

		/// <summary>
		/// The filters take this step's values before RaiseEvent reads them, so the event sees
		/// current filtered load and rpm.
		/// </summary>
		internal override void UpdateRec(float deltaTime)
		{
			_loadFilter.AddValue(_position, deltaTime);
			_rpmFilter.AddValue(Rpm, deltaTime);

			RaiseEvent();

			_driveShaft.UpdateRec(deltaTime);
		}

		#endregion
		#region Operations -> Simulate

		internal override void PreSimulate(float deltaTime)
		{
			_extraTorqueScale = 0.0f;
		}

		/// <summary>
		/// Unless the shaft's output velocity is controlled, velocity moves by a throttle blend of
		/// deceleration and acceleration. For example, -3000 and 6000 rpm/s at position 0.5 give
		/// 1500 rpm/s, or 30 rpm over a 0.02 s step. In simplified simulation, torque and output
		/// velocity are not updated.
		/// </summary>
		internal override void Simulate(float deltaTime)
		{
			UpdateInputVelocityRec();

			if (!_driveShaft.IsOutputVelocityControlled)
			{
				float acceleration = Mathf.Lerp(_deceleration, _acceleration, _position);

				_driveShaft.AddVelocityOffset(acceleration * deltaTime);
			}

			if (!_dynamics.IsSimulationSimplified)
			{
				_torque = GetTorque();

				UpdateOutputVelocityRec();
			}
		}

		internal override void PostSimulate(float deltaTime)
		{
		}

		#endregion

		#region Operations -> Event handling

		/// <summary>
		/// Turbo fields are written only when the turbo is enabled; otherwise they keep whatever
		/// the args last held. TurboVelocityCoefficient is filtered rpm over the scaled max rpm,
		/// and transmission torque is the gear box input/output ratio times engine torque.
		/// </summary>
		private void RaiseEvent()
		{
			_eventArgs.State = _state;
			_eventArgs.StarterState = _starterState;
			_eventArgs.LoadCoefficient = LoadFiltered;
			float rpm = _eventArgs.Rpm = RpmFiltered;
			_eventArgs.AbsVelocityInKmph = Mathf.Abs(_dynamics.LongitudinalVelocity) * Constants.MpsToKmph;
			_eventArgs.Torque = _torque;
			_eventArgs.TransmissionRpm = _gearBox.RpmFiltered;
			_eventArgs.TransmissionTorque = _gearBox.InputOutputRatio * _torque;

			if (HasTurboCompressor)
			{
				_eventArgs.TurboVelocityCoefficient = rpm / MaxRpm;
				_eventArgs.TurboPressureCoefficient = _turboCompressor.PressureCoefficient;
				_eventArgs.TurboTorque = _turboTorque;
				_eventArgs.TurboDumpValveState = _turboCompressor.DumpValveState;
			}

			_dynamics.TryRaiseFxEvent(_eventArgs);
		}

		#endregion
	}
}
