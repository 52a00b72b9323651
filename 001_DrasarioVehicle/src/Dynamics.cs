/*
 * Runs a vehicle's own rigid-body integration and keeps a Unity Rigidbody in step with it. The
 * integrated state is velocity, angular velocity and a pose stored in a local-to-world matrix. The
 * class also hosts the drivetrain, brain, braking and steering controls, simulation contexts, a
 * replay writer and reader, and rewind. Reset builds the sub-objects, _Start or _Restart prepares
 * a run, and each FixedUpdate runs _FixedUpdate: pending motion lock, opponent data, control
 * sampling in UpdateControls, then Simulate, which wraps fixed sub-steps of _timeStep between
 * PreSimulate and PostSimulate. Each rendered frame, _Update merges what PhysX did into the
 * internal motion, derives accelerations, feeds low-pass filters and dispatches checkpoint events
 * queued during simulation. Boolean state lives in the _flags bit set, and _fixedUpdateLocker
 * serializes simulation against frame updates, collision callbacks and replay control, because
 * simplified vehicles may run their fixed update on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using UnityEngine;

using Drasario.Common;

namespace Drasario.Vehicle
{
  /// <summary>
  /// The class is also its own rewinder user data. Reset registers it first in _rewinderUserData,
  /// so its scaled elapsed time and collision flag travel in every replay rewinder buffer alongside
  /// the other registered objects.
  /// </summary>
  public class Dynamics : MonoBehaviour, IRewinderUserData
  {
    /// <summary>
    /// Real-time clock used to measure the fraction of a fixed step elapsed since _fixedUpdateTime.
    /// GetTime and GetDeltaTime add that gap, and the clock is stopped while paused or rewinding.
    /// OnDestroy sets it to null, which is exactly what IsDestroyed tests.
    /// </summary>
    private System.Diagnostics.Stopwatch _timer = new System.Diagnostics.Stopwatch();
    /// <summary>
    /// Monitor guarding all simulation state. The thread-pool callback, Update, Start, Restart,
    /// pause and resume, collision callbacks, and replay and rewind control all take it. C# locks
    /// are reentrant, so StartReadingReplay can call Start and Restart while already holding it.
    /// </summary>
    private readonly object _fixedUpdateLocker = new object();

    #region Constants

    /// <summary>
    /// Number of CheckpointCrossedEventArgs objects that Reset preallocates into the reuse queue;
    /// it is also the initial capacity of the pending event list.
    /// </summary>
    private const  int CheckpointCrossedEventArgsStackSize = 10;

    #endregion

    #region Variables

    /// <summary>
    /// Backing store for every DynamicsFlag boolean exposed by the properties below.
    /// SerializeVariables writes it as a whole, so a replay frame restores all flags together
    /// rather than one by one.
    /// </summary>
    protected Common.BitArray _flags = new Common.BitArray();

    // DESCRIPTION

    private float _elapsedTime;

    /// <summary>
    /// Scaled simulation seconds accumulated in _FixedUpdate while time is not locked; _frameCount
    /// is this value divided by FixedDeltaTime. TryWrite and TryRead carry it through the replay
    /// rewinder.
    /// </summary>
    private float _totalElapsedTime;
    /// <summary>
    /// The _fixed update time.
    /// </summary>
    private long _fixedUpdateTime;

    /// <summary>
    /// Built in OnEnable; it wraps _FixedUpdate in the locker so that FixedUpdate can hand it to
    /// the thread pool.
    /// </summary>
    private WaitCallback _fixedUpdateCallback;

    /// <summary>
    /// First byte of the serialized description; loading reads it back into this field.
    /// </summary>
    private byte _descriptionVersion;

    /// <summary>
    /// Count marks a vehicle that has never been started: IsStarted compares against it, and _Start
    /// moves it to Deactivated.
    /// </summary>
    private DynamicsState _state = DynamicsState.Count;

    /// <summary>
    /// Seconds spent in the current Activation or Deactivation state. The State setter zeroes it on
    /// each change, and UpdateState advances it once per sub-step.
    /// </summary>
    private float _stateTimer;

    /// <summary>
    /// Seconds to remain in Activation before UpdateState promotes the vehicle to Activated; never
    /// negative.
    /// </summary>
    private float _activationTime;

    /// <summary>
    /// Seconds to remain in Deactivation before UpdateState moves the vehicle to Deactivated; never
    /// negative.
    /// </summary>
    private float _deactivationTime;

    /// <summary>
    /// Count until a description assigns a mode; IsDynamicMode and IsCustomMode compare against it.
    /// </summary>
    private DynamicsMode _mode = DynamicsMode.Count;

    private MeshColliderToMaterial _meshColliderToMaterial;

    /// <summary>
    /// Vehicle collider wrapper, driven from _Start, _Update, _FixedUpdate (PreSimulate and
    /// PostSimulate) and LateUpdate. HasCollision deactivates it before reconfiguring the PhysX
    /// colliders, and OnDestroy destroys it.
    /// </summary>
    protected BaseCollider _collider;

    /// <summary>
    /// Requested collision state. HasCollision sets it, and TryRead can overwrite it while
    /// rewinding, so StopRewinding reapplies the rewound value.
    /// </summary>
    private bool _hasCollision;

    /// <summary>
    /// True only when HasCollision found PhysX colliders to configure. During a rewind _Update
    /// reads it to decide whether the internal pose should be copied from the rigidbody.
    /// </summary>
    private bool _hasPhysXCollision;

    /// <summary>
    /// Length in seconds of one integration sub-step, always 1 / _frequency; the Simulate loops
    /// advance in steps of this size.
    /// </summary>
    private float _timeStep;

    /// <summary>
    /// Sub-step rate in Hz, never below 20, so one sub-step never exceeds 0.05 s.
    /// </summary>
    private float _frequency;

    /// <summary>
    /// Simulation time scale, at least 0.01. The TimeScale setter also rescales Unity's fixed delta
    /// time with it.
    /// </summary>
    private float _timeScale = 1f;

    /// <summary>
    /// The transform component of the owner of this dynamics.
    /// </summary>
    private Transform _transform;

    /// <summary>
    /// The rigidbody component of the owner of this dynamics.
    /// </summary>
    private Rigidbody _rigidbody;

    protected Engine _engine;

    protected Clutch _clutch;

    protected GearBox _gearBox;

    /// <summary>
    /// Fraction, 0 to 1, of an angular impulse's component about the vehicle's right axis that
    /// AddAngularImpulse removes when filtering; 1 suppresses pitch impulses entirely.
    /// </summary>
    private float _antiPitchCoefficient;

    /// <summary>
    /// Fraction, 0 to 1, of an angular impulse's component about the forward axis removed by
    /// AddAngularImpulse; the default used there is pushed toward 1 by SkiingCoefficient.
    /// </summary>
    private float _antiRollCoefficient;

    /// <summary>
    /// Local centre of mass. Only its x and z components reach the rigidbody, which keeps its own
    /// vertical centre of mass.
    /// </summary>
    private Vector3 _localCenterOfMass = Vector3.zero;

    /// <summary>
    /// "Mass [kg]"; in kg; greater than 0
    /// </summary>
    private float _mass = 1f;

    /// <summary>
    /// Lower end of the mass range; MassLevel 0 selects it.
    /// </summary>
    private float _startMass = 1f;

    /// <summary>
    /// Upper end of the mass range; MassLevel 1 selects it.
    /// </summary>
    private float _endMass = 1f;

    /// <summary>
    /// Position in 0 to 1 between _startMass and _endMass that produced the current _mass.
    /// </summary>
    private float _massLevel;

    /// <summary>
    /// Cached 1 / _mass so impulses turn into velocity changes by multiplication; the Mass setter
    /// keeps it in step.
    /// </summary>
    private float _invMass = 1f;

    /// <summary>
    /// greater than 0
    /// </summary>
    private float _opponentMassCoefficient = 1f;

    /// <summary>
    /// Diagonal inertia tensor in local axes, x lateral, y vertical and z longitudinal, as
    /// GetAngularVelocityOffset and the damping helpers use it.
    /// </summary>
    private Vector3 _inertiaTensor = Vector3.one;

    /// <summary>
    /// Inverse of the tensor, recomputed whenever InertiaTensor is set; angular impulses are
    /// divided by inertia by multiplying with it.
    /// </summary>
    private Vector3 _invInertiaTensor = Vector3.one;

    /// <summary>
    /// "Size"
    /// </summary>
    private Vector3 _inertiaTensorSize = Vector3.one;

    /// <summary>
    /// Box dimensions that give the tensor at InertiaTensorSizeLevel 0; each component is clamped
    /// to zero or more.
    /// </summary>
    private Vector3 _startInertiaTensorSize = Vector3.one;

    /// <summary>
    /// Box dimensions that give the tensor at InertiaTensorSizeLevel 1; each component is clamped
    /// to zero or more.
    /// </summary>
    private Vector3 _endInertiaTensorSize = Vector3.one;

    /// <summary>
    /// Position in 0 to 1 between the start and end inertia sizes.
    /// </summary>
    private float _inertiaTensorSizeLevel;

    /// <summary>
    /// Local vehicle bounds from the description; this class only stores, exposes and serializes
    /// them.
    /// </summary>
    protected Bounds _localBounds;

    /// <summary>
    /// Non-negative extra fraction of gravity added to the weight: 0.5 makes Weight one and a half
    /// times mass times gravity.
    /// </summary>
    private float _extraGravityCoefficient;

    /// <summary>
    /// Longitudinal damping in kg/s, applied once per Simulate call by
    /// ApplyExtraDampingCoefficient.
    /// </summary>
    private float _extraDampingCoefficient;

    /// <summary>
    /// The _weight impulse.
    /// </summary>
    private Vector3 _weightImpulse = Vector3.zero;

    /// <summary>
    /// Motion applied at restart. While it is null, IsMotionInitialized is false and both update
    /// loops skip the simulation.
    /// </summary>
    private BaseMotion _initialMotion;

    /// <summary>
    /// Lowest longitudinal velocity in m/s, never positive; it bounds reversing speed in
    /// ApplyExtraDampingCoefficient and is returned for a zero curve radius.
    /// </summary>
    private float _minVelocity;

    /// <summary>
    /// Highest longitudinal velocity in m/s, never negative; derived from MaxVelocityLevel and used
    /// as the standstill ceiling by the curve and slope lookups.
    /// </summary>
    private float _maxVelocity;

    /// <summary>
    /// Position in 0 to 1 between the start and end max velocities.
    /// </summary>
    private float _maxVelocityLevel;

    /// <summary>
    /// Ends of the max velocity range in km/h, each at least Mathf.Epsilon;
    /// ComputeMaxVelocityInKmph interpolates between them.
    /// </summary>
    private float _startMaxVelocityInKmph;

    private float _endMaxVelocityInKmph;

    /// <summary>
    /// The _previous velocity.
    /// </summary>
    private Vector3 _previousVelocity = Vector3.zero;

    /// <summary>
    /// The _previous angular velocity.
    /// </summary>
    private Vector3 _previousAngularVelocity = Vector3.zero;

    /// <summary>
    /// The _velocity.
    /// </summary>
    private Vector3 _velocity = Vector3.zero;

    /// <summary>
    /// velocity variation since the previous update
    /// </summary>
    private Vector3 _deltaVelocity = Vector3.zero;

    /// <summary>
    /// The _angular velocity.
    /// </summary>
    private Vector3 _angularVelocity = Vector3.zero;

    /// <summary>
    /// angular velocity variation since the previous update
    /// </summary>
    private Vector3 _deltaAngularVelocity = Vector3.zero;

    /// <summary>
    /// The _acceleration.
    /// </summary>
    private Vector3 _acceleration = Vector3.zero;

    /// <summary>
    /// The _angular acceleration.
    /// </summary>
    private Vector3 _angularAcceleration = Vector3.zero;

    /// <summary>
    /// The _velocity filter.
    /// </summary>
    private Common.Vector3LowPassFilter _velocityFilter = new Common.Vector3LowPassFilter(5);

    /// <summary>
    /// The _angular velocity filter.
    /// </summary>
    private Common.Vector3LowPassFilter _angularVelocityFilter = new Common.Vector3LowPassFilter(5);

    /// <summary>
    /// The _local to world.
    /// </summary>
    private Matrix4x4 _localToWorld = Matrix4x4.identity;

    /// <summary>
    /// The _position.
    /// </summary>
    private Vector3 _position = Vector3.zero;

    /// <summary>
    /// The _rotation.
    /// </summary>
    private Quaternion _rotation = Quaternion.identity;

    /// <summary>
    /// The _position filter.
    /// </summary>
    private Common.Vector3LowPassFilter _positionFilter = new Common.Vector3LowPassFilter(5);

    /// <summary>
    /// Signed distance travelled along the vehicle's own forward axis, integrated in PostSimulate.
    /// Reversing reduces it, and _Restart zeroes it.
    /// </summary>
    private float _distance;

    /// <summary>
    /// Copied from the applied settings' Level. It is the 0 to 1 weight used to interpolate start
    /// and end straight-line, curve and slope data.
    /// </summary>
    private float _levelCoefficient;

    /// <summary>
    /// Base settings owned by this instance. LevelCoefficient and DynamicSettings write into it and
    /// then reapply it.
    /// </summary>
    private DynamicSettings _dynamicSettings = new DynamicSettings(0f);

    /// <summary>
    /// Scratch settings for AddDynamicSettingsLevel, so a temporary boost never alters the base
    /// settings.
    /// </summary>
    private DynamicSettings _otherDynamicSettings = new DynamicSettings(0f);

    [HideInInspector]
    public LinearMotionData[] StartStraightLineMotionData { get { return _startStraightLineMotionData; } internal set { _startStraightLineMotionData = value; } }

    /// <summary>
    /// Straight-line lookup table for the start end of the level range;
    /// GetStartStraightLineMotionData picks the first entry faster than the query.
    /// </summary>
    private LinearMotionData[] _startStraightLineMotionData;

    [ShowInDebug]
    public AnimationCurve StartCurveMaxVelocityData { get { return _startCurveMaxVelocityData; } internal set { _startCurveMaxVelocityData = value; } }

    /// <summary>
    /// Maps curvature, 1 / radius, to a max velocity for the start end of the level range.
    /// </summary>
    private AnimationCurve _startCurveMaxVelocityData = new AnimationCurve();

    [ShowInDebug]
    public AnimationCurve StartSlopeMaxVelocityData { get { return _startSlopeMaxVelocityData; } internal set { _startSlopeMaxVelocityData = value; } }

    /// <summary>
    /// Maps -1 / slopeRadius to a max velocity for the start end of the level range.
    /// </summary>
    private AnimationCurve _startSlopeMaxVelocityData = new AnimationCurve();

    [HideInInspector]
    public LinearMotionData[] EndStraightLineMotionData { get { return _endStraightLineMotionData; } internal set { _endStraightLineMotionData = value; } }

    /// <summary>
    /// End-of-range counterparts of the three start tables; every lookup interpolates the start and
    /// end results by _levelCoefficient.
    /// </summary>
    private LinearMotionData[] _endStraightLineMotionData;

    [ShowInDebug]
    public AnimationCurve EndCurveMaxVelocityData { get { return _endCurveMaxVelocityData; } internal set { _endCurveMaxVelocityData = value; } }

    private AnimationCurve _endCurveMaxVelocityData = new AnimationCurve();

    [ShowInDebug]
    public AnimationCurve EndSlopeMaxVelocityData { get { return _endSlopeMaxVelocityData; } internal set { _endSlopeMaxVelocityData = value; } }

    private AnimationCurve _endSlopeMaxVelocityData = new AnimationCurve();

    /// <summary>
    /// Source of automatic control positions and owner of the racing line analyzer through which
    /// most race properties read.
    /// </summary>
    private Brain _brain;

    /// <summary>
    /// External control source. When null, UpdateControls falls back to brain values or zeros and
    /// treats the engine and brakes as enabled.
    /// </summary>
    private IInputs _inputs;

    /// <summary>
    /// Driver aid strengths in 0 to 1; the setters below enable the brain whenever any of the three
    /// is positive.
    /// </summary>
    private float _autoBrakingCoefficient;

    private float _autoVelocityCoefficient;

    private float _autoSteeringControlCoefficient;

    /// <summary>
    /// Fraction of the engine pedal that full auto steering may remove; multiplied by the auto
    /// steering strength to give the penalty.
    /// </summary>
    private float _autoSteeringControlMaxPenaltyCoefficient;

    /// <summary>
    /// Stability aid strength in 0 to 1; together with its max penalty below it yields
    /// StabilityAssistancePenaltyCoefficient.
    /// </summary>
    private float _stabilityAssistanceCoefficient;

    private float _stabilityAssistanceMaxPenaltyCoefficient;

    protected BrakingControl _brakingControl;

    protected SteeringControl _steeringControl;

    /// <summary>
    /// Quantized steering position written to replays, from 0 to Replay.SteeringControlMaxPosition;
    /// the steering command is derived from it.
    /// </summary>
    private int _convertedSteeringControlPosition;

    /// <summary>
    /// Context being phased out; SimulateStep keeps simulating it until it reports disabled.
    /// </summary>
    private BaseContext _previousContext;

    /// <summary>
    /// Context that currently owns the vehicle; TryUpdateCurrentContext swaps it.
    /// </summary>
    private BaseContext _currentContext;

    protected StartContext _startContext;

    protected NormalContext _normalContext;

    private AirContext _airContext;

    private CollisionInvolvingHeroContext _collisionInvolvingHeroContext;

    private DriftContext _driftContext;

    private RollingStartContext _rollingStartContext;

    /// <summary>
    /// Frame counter in units of FixedDeltaTime; it becomes fractional when the time scale is not
    /// 1.
    /// </summary>
    private float _frameCount;

    /// <summary>
    /// Replay writer and reader; while present they own the frame count reported by FrameCount.
    /// </summary>
    private BaseReplayWriter _replayWriter;

    private BaseReplayReader _replayReader;

    /// <summary>
    /// Objects whose state the replay rewinder stores each frame; Reset adds this instance first.
    /// </summary>
    private List<IRewinderUserData> _rewinderUserData = new List<IRewinderUserData>();

    /// <summary>
    /// Sum of GetBufferSize over the registered rewinder user data, passed to replay writers and
    /// readers.
    /// </summary>
    private int _rewinderUserDataBufferSize;

    private float _distanceFromCamera;

    /// <summary>
    /// Count means no side has been assigned yet.
    /// </summary>
    private AxleSide _visibleSide = AxleSide.Count;

    private bool _isSteeringControlReversed;

    /// <summary>
    /// One entry per opponent, sorted in place each fixed update by TryUpdateOpponentsData; null
    /// when OpponentCount is zero.
    /// </summary>
    private OpponentRaceData[] _opponentRaceDataArray;

    /// <summary>
    /// Entry for the hero among the opponents, refreshed each fixed update while vehicle collisions
    /// are enabled.
    /// </summary>
    private OpponentRaceData _heroRaceData;

    /// <summary>
    /// Closest side-by-side and closest ahead opponents found in the last TryUpdateOpponentsData
    /// pass.
    /// </summary>
    private OpponentRaceData _lateralOpponentRaceData;

    private OpponentRaceData _frontOpponentRaceData;

    /// <summary>
    /// The hero's entry when the hero passed the side-by-side or the ahead test in the last pass.
    /// </summary>
    private OpponentRaceData _heroLateralOpponentRaceData;

    private OpponentRaceData _heroFrontOpponentRaceData;

    /// <summary>
    /// How many of the sorted opponents keep FX events enabled when this vehicle is the hero.
    /// </summary>
    private int _opponentCountWithFx;

    /// <summary>
    /// Reused for every aero FX event; its level fields are set from the dynamic settings.
    /// </summary>
    private AeroEventArgs _aeroEventArgs = new AeroEventArgs();

    /// <summary>
    /// Pool of reusable checkpoint event args; it is a FIFO queue despite its name. Items leave it
    /// in RaiseCheckpointCrossedEvent and return after dispatch in RaiseCheckpointCrossedEvents.
    /// </summary>
    private Queue<CheckpointCrossedEventArgs> _checkpointCrossedEventArgsStack;
    /// <summary>
    /// Guards the pending list between the simulation, which may run on a worker thread, and
    /// dispatch from Update.
    /// </summary>
    private readonly object _checkpointCrossedEventArgsLocker = new object();
    /// <summary>
    /// Checkpoint events recorded during simulation and not yet dispatched.
    /// </summary>
    private List<CheckpointCrossedEventArgs> _checkpointCrossedEventArgs;

    #endregion

    #region Events

    /// <summary>
    /// Lifecycle and state event subscribers, invoked by TryRaiseEvent.
    /// </summary>
    private DynamicsEvent _eventHandler;

    /// <summary>
    /// Subscribers invoked by TryRaiseReplayEvent, which applies no data-extraction filter.
    /// </summary>
    private DynamicsEvent _replayEventHandler;

    /// <summary>
    /// FX subscribers, reached only through TryRaiseFxEvent while AreFxEventsRaised is set.
    /// </summary>
    private EventHandler<BaseEventArgs> _fxEventHandler;

    private EventHandler<CheckpointCrossedEventArgs> _checkpointCrossedEventHandler;

    /// <summary>
    /// Last vehicle whose IsHero was set to true; it is not cleared when that vehicle stops being
    /// the hero.
    /// </summary>
    public static Dynamics Hero = null;

    /// <summary>
    /// Recomputed by the hero in TryUpdateOpponentsData: true when any of its opponents' colliders
    /// reports a collision.
    /// </summary>
    public static bool IsHeroHasOpponentColliding = false;

    /// <summary>
    /// When true, simplified vehicles that have an initial motion run their fixed update on the
    /// thread pool.
    /// </summary>
    public static bool IsMultiThreaded = false;

    /// <summary>
    /// Lets collision code map a Rigidbody back to its Dynamics; Reset adds the entry once and
    /// OnDestroy removes it.
    /// </summary>
    private static Dictionary<Rigidbody, Dynamics> InstanceByRigidbody = new Dictionary<Rigidbody, Dynamics>();

    /// <summary>
    /// Unscaled fixed step in seconds, -1 until assigned elsewhere. _Start derives Frequency from
    /// it and TimeScale multiplies it, so it must be set before a run starts.
    /// </summary>
    internal static float FixedDeltaTime = -1f;

    /// <summary>
    /// FixedDeltaTime times the time scale; the TimeScale setter also pushes it into
    /// UnityEngine.Time.fixedDeltaTime, and _FixedUpdate uses it as its step.
    /// </summary>
    internal static float ScaledFixedDeltaTime = -1f;

    #endregion

    #region Properties

    #region Description

    #region IsInitialized

    /// <summary>
    /// Determines if this dynamics is loaded from content.
    /// </summary>
    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsInitialized { get { return _flags.GetBit((int)DynamicsFlag.Initialized); } set { _flags.SetBit((int)DynamicsFlag.Initialized, value); } }

    #endregion

    #region IsAutomatic

    /// <summary>
    /// When set, UpdateControls takes every control position from the brain and ignores the inputs,
    /// as long as the brain update succeeds.
    /// </summary>
    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsAutomatic { get { return _flags.GetBit((int)DynamicsFlag.Automatic); } set { _flags.SetBit((int)DynamicsFlag.Automatic, value); } }

    #endregion

    #region AutoBrakingCoefficient

    /// <summary>
    /// "Auto Braking Coefficient" ; Intervals(0, 1, 0.1);
    /// </summary>
    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float AutoBrakingCoefficient
    {
      get { return _autoBrakingCoefficient; }
      set
      {
        if (_autoBrakingCoefficient != value)
        {
          _autoBrakingCoefficient = Mathf.Clamp01(value);

          // Auto braking enables the brain on its own and switches off the brain's default
          // velocity caution coefficient. Without it the brain stays on only if another aid is
          // positive. The brain is dereferenced either way, so this setter needs Reset to have
          // run.
          if (HasAutoBraking)
          {
            IsBrainEnabled = true;
            _brain.UseDefaultVelocityCautionCoefficient = false;
          }
          else
          {
            IsBrainEnabled = HasAutoVelocity || HasAutoSteeringControl;
            _brain.UseDefaultVelocityCautionCoefficient = true;
          }
        }
      }
    }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool HasAutoBraking { get { return _autoBrakingCoefficient > 0f; } }

    #endregion

    #region AutoVelocityCoefficient

    /// <summary>
    /// "Auto Velocity Coefficient"
    /// </summary>
    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float AutoVelocityCoefficient
    {
      get { return _autoVelocityCoefficient; }
      set
      {
        if (_autoVelocityCoefficient != value)
        {
          _autoVelocityCoefficient = Mathf.Clamp01(value);

          // The brain is on exactly when at least one of the three aids is above zero.
          IsBrainEnabled = HasAutoVelocity || HasAutoBraking || HasAutoSteeringControl;
        }
      }
    }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool HasAutoVelocity { get { return _autoVelocityCoefficient > 0f; } }

    #endregion

    #region AutoSteeringControlCoefficient

    /// <summary>
    /// "Auto SteeringControl Coefficient"
    /// </summary>
    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float AutoSteeringControlCoefficient
    {
      get { return _autoSteeringControlCoefficient; }
      set
      {
        if (_autoSteeringControlCoefficient != value)
        {
          _autoSteeringControlCoefficient = Mathf.Clamp01(value);

          IsBrainEnabled = HasAutoSteeringControl || HasAutoBraking || HasAutoVelocity;
        }
      }
    }

    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool HasAutoSteeringControl { get { return _autoSteeringControlCoefficient > 0f; } }

    #endregion

    #region AutoSteeringControlMaxPenaltyCoefficient

    /// <summary>
    /// "Auto SteeringControl Max Penalty Coefficient"; Intervals(0, 1, 0.1);
    /// </summary>
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float AutoSteeringControlMaxPenaltyCoefficient
    {
      get { return _autoSteeringControlMaxPenaltyCoefficient; }
      set { _autoSteeringControlMaxPenaltyCoefficient = Mathf.Clamp01(value); }
    }

    /// <summary>
    /// Penalty applied to the engine pedal while auto steering assists: strength 0.5 with max
    /// penalty 0.4 gives 0.2, so UpdateControls keeps 80 percent of the pedal.
    /// </summary>
    [HideInInspector]
    public float AutoSteeringControlPenaltyCoefficient { get { return _autoSteeringControlCoefficient * _autoSteeringControlMaxPenaltyCoefficient; } }

    #endregion

    #region IsBrainEnabled

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsBrainEnabled { get { return _flags.GetBit((int)DynamicsFlag.BrainEnabled); } set { _flags.SetBit((int)DynamicsFlag.BrainEnabled, value); } }

    #endregion

    #region Stability assistance parameters

    #region StabilityAssistanceCoefficient

    /// <summary>
    /// "Stability Assistance Coefficient"; Intervals(0, 1, 0.1);
    /// </summary>
    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float StabilityAssistanceCoefficient
    {
      get { return _stabilityAssistanceCoefficient; }
      set { _stabilityAssistanceCoefficient = Mathf.Clamp01(value); }
    }

    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool HasStabilityAssistance { get { return _stabilityAssistanceCoefficient > 0f; } }

    #endregion

    #region StabilityAssistanceMaxPenaltyCoefficient

    /// <summary>
    /// "Stability Assistance Max Penalty Coefficient"
    /// </summary>
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float StabilityAssistanceMaxPenaltyCoefficient
    {
      get { return _stabilityAssistanceMaxPenaltyCoefficient; }
      // Unlike the other aid values this one is only floored at zero, so the penalty product below
      // can exceed 1.
      set { _stabilityAssistanceMaxPenaltyCoefficient = Mathf.Max(0f, value); }
    }

    /// <summary>
    /// Stability penalty as strength times max penalty, for example 0.5 times 2 gives 1.
    /// </summary>
    [HideInInspector]
    public float StabilityAssistancePenaltyCoefficient { get { return _stabilityAssistanceCoefficient * _stabilityAssistanceMaxPenaltyCoefficient; } }

    #endregion

    #endregion

    #region HasCollision

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool HasCollision
    {
      get { return _hasCollision; }
      set
      {
        // Both flags start false and take the requested value only inside the loop, so with no
        // rigidbody or no PhysX collider found they stay false whatever was asked.
        _hasCollision = false;
        _hasPhysXCollision = false;
        // The vehicle's own collider wrapper is switched off on every assignment, true or false.
        _collider.Deactivate();

        if (_rigidbody != null)
        {
          // A trigger collider produces no contact response in Unity, so disabling collision turns
          // every collider into a trigger and enabling it turns them back.
          bool isTrigger = !value;

          // Every Collider found under the owner's transform is reconfigured.
          Collider[] colliders = _transform.FindComponentsRecursively<Collider>();

          foreach (Collider collider in colliders)
          {
            if (collider.isTrigger != isTrigger)
            {
              collider.isTrigger = isTrigger;
              // The collider's game object is reactivated whenever its trigger mode changes.
              collider.gameObject.SetActive(true);
            }

            _hasCollision = value;
            _hasPhysXCollision = value;
          }

          // Rigidbody collision detection follows the requested value as well.
          if (_rigidbody.detectCollisions != value)
          {
            _rigidbody.detectCollisions = value;
          }
        }
      }
    }

    #endregion

    #region HasPhysXCollision

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool HasPhysXCollision { get { return _hasPhysXCollision; } }

    #endregion

    #region IsColliding

    /// <summary>
    /// Delegates to the collider wrapper, which _Update and the hero's opponent scan also query.
    /// </summary>
    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsColliding { get { return _collider.IsColliding; } }

    #endregion

    #region HasDataExtracted

    /// <summary>
    /// Determines if the content was extracted on update.
    /// </summary>
    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool HasDataExtracted { get { return _flags.GetBit((int)DynamicsFlag.DataExtracted); } set { _flags.SetBit((int)DynamicsFlag.DataExtracted, value); } }

    #endregion

    #region IsFree

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsFree { get { return _flags.GetBit((int)DynamicsFlag.Free); } private set { _flags.SetBit((int)DynamicsFlag.Free, value); } }

    #endregion

    #region AreFxEventsRaised

    /// <summary>
    /// Determines if this dynamics raises FX events.
    /// </summary>
    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool AreFxEventsRaised
    {
      // Unlike HasTurnAhead, the setter raises StartFxEvents or StopFxEvents on every assignment,
      // even when the value does not change. The hero's opponent scan assigns it for each opponent
      // every fixed update.
      get { return _flags.GetBit((int)DynamicsFlag.FxEventsRaised); }
      private set
      {
        _flags.SetBit((int)DynamicsFlag.FxEventsRaised, value);
        EventType eventType = value ? EventType.StartFxEvents : EventType.StopFxEvents;
        TryRaiseEvent(eventType);
      }
    }

    #endregion

    #region IsGamePaused

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsGamePaused { get { return _flags.GetBit((int)DynamicsFlag.GamePaused); } set { _flags.SetBit((int)DynamicsFlag.GamePaused, value); } }

    #endregion

    #region IsHero

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsHero { get { return _flags.GetBit((int)DynamicsFlag.Hero); } set { _flags.SetBit((int)DynamicsFlag.Hero, value); HasHeroStateChanged(); } }

    [HideInInspector]
    public bool IsOpponent { get { return !IsHero; } }

    #endregion

    #region TurnAhead & JumpAhead & Air

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool HasTurnAhead
    {
      // These events fire only when the flag actually changes.
      get { return _flags.GetBit((int)DynamicsFlag.TurnAhead); }
      set
      {
        if (HasTurnAhead != value)
        {
          _flags.SetBit((int)DynamicsFlag.TurnAhead, value);

          TryRaiseEvent(EventType.TurnAhead);
        }
      }
    }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool HasJumpAhead
    {
      get { return _flags.GetBit((int)DynamicsFlag.JumpAhead); }
      set
      {
        if (HasJumpAhead != value)
        {
          _flags.SetBit((int)DynamicsFlag.JumpAhead, value);

          TryRaiseEvent(EventType.JumpAhead);
        }
      }
    }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsJumping
    {
      get { return _flags.GetBit((int)DynamicsFlag.Jumping); }
      set
      {
        if (IsJumping != value)
        {
          _flags.SetBit((int)DynamicsFlag.Jumping, value);

          // Start and stop events are distinct, so listeners learn the new value from the event
          // type.
          TryRaiseEvent(value ? EventType.StartJumping : EventType.StopJumping);
        }
      }
    }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsLanding
    {
      get { return _flags.GetBit((int)DynamicsFlag.Landing); }
      set
      {
        if (IsLanding != value)
        {
          _flags.SetBit((int)DynamicsFlag.Landing, value);

          TryRaiseEvent(value ? EventType.StartLanding : EventType.StopLanding);
        }
      }
    }

    #endregion

    #region IsMotionInitialized

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsMotionInitialized { get { return _initialMotion != null; } }

    #endregion

    #region IsMovingSlowly / IsMovingVerySlowly

    /// <summary>
    /// Refreshed at every sub-step by PreSimulateStep: slowly means at most 2 m/s, very slowly at
    /// most 0.1 m/s.
    /// </summary>
    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsMovingSlowly { get { return _flags.GetBit((int)DynamicsFlag.MovingSlowly); } private set { _flags.SetBit((int)DynamicsFlag.MovingSlowly, value); } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsMovingVerySlowly { get { return _flags.GetBit((int)DynamicsFlag.MovingVerySlowly); } private set { _flags.SetBit((int)DynamicsFlag.MovingVerySlowly, value); } }

    #endregion

    #region HasObstacleAhead

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool HasObstacleAhead { get { return _flags.GetBit((int)DynamicsFlag.ObstacleAhead); } internal set { _flags.SetBit((int)DynamicsFlag.ObstacleAhead, value); } }

    #endregion

    #region HasObstacleBehind

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool HasObstacleBehind { get { return _flags.GetBit((int)DynamicsFlag.ObstacleBehind); } internal set { _flags.SetBit((int)DynamicsFlag.ObstacleBehind, value); } }

    #endregion

    #region IsSimulationSimplified

    /// <summary>
    /// Useful for proxy player opponents. It computes faster than when it's false.
    /// </summary>
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsSimulationSimplified { get { return _flags.GetBit((int)DynamicsFlag.SimulationSimplified); } set { _flags.SetBit((int)DynamicsFlag.SimulationSimplified, value); } }

    #endregion

    #region IsSimulationVerySimplified

    /// <summary>
    /// useful in the case of very proxy player opponents. It computes faster than when it's false.
    /// </summary>
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsSimulationVerySimplified { get { return _flags.GetBit((int)DynamicsFlag.SimulationVerySimplified); } internal set { _flags.SetBit((int)DynamicsFlag.SimulationVerySimplified, value); } }

    #endregion

    /// <summary>
    /// Gate for IsSteeringControlReversed, which can only store true while this is set.
    /// </summary>
    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsSteeringControlReversible { get { return _flags.GetBit((int)DynamicsFlag.SteeringControlReversible); } internal set { _flags.SetBit((int)DynamicsFlag.SteeringControlReversible, value); } }

    /// <summary>
    /// Base defaults for ground contact and related vehicle data; subclasses with wheels override
    /// them, and the base IsGroundForced setter ignores assignments.
    /// </summary>
    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public virtual bool IsOnGround { get { return false; } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public virtual bool IsOnAir { get { return false; } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public virtual float SkiingCoefficient { get { return 0f; } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public virtual bool IsGroundForced
    {
      get
      {
        return false;
      }
      set
      {
      }
    }

    /// <summary>
    /// Gets or sets the current <see cref="State"/> of this dynamics.
    /// </summary>
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public DynamicsState State
    {
      get { return _state; }
      set
      {
        // Ignored while IsStateLocked or when unchanged; ForceState and InitializeTransform clear
        // the lock around their assignments.
        if (!IsStateLocked && _state != value)
        {
          _state = value;
          // The timer restarts so Activation and Deactivation delays count from this change.
          _stateTimer = 0f;

          // Any state other than Deactivated counts as active and allows automatic reverse.
          // Entering Deactivated also zeroes both velocities. The gear box must exist, so State
          // needs Reset to have run.
          if (IsActive)
          {
            _gearBox.IsAutoReverseEnabled = true;
          }
          else
          {
            _gearBox.IsAutoReverseEnabled = false;
            Velocity = Vector3.zero;
            AngularVelocity = Vector3.zero;
          }
        }
      }
    }

    #region IsStateLocked

    /// <summary>
    /// While set, State assignments are ignored. _Start and _Restart clear it, and ForceState and
    /// InitializeTransform bypass it temporarily.
    /// </summary>
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsStateLocked { get { return _flags.GetBit((int)DynamicsFlag.StateLocked); } set { _flags.SetBit((int)DynamicsFlag.StateLocked, value); } }

    #endregion

    #region IsTimeScaleLocked

    /// <summary>
    /// While set, TimeScale and ReplayReaderTimeScale ignore assignments;
    /// HandleTimeScaleChangeEvent bypasses it to follow Unity's time scale.
    /// </summary>
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsTimeScaleLocked { get { return _flags.GetBit((int)DynamicsFlag.TimeScaleLocked); } set { _flags.SetBit((int)DynamicsFlag.TimeScaleLocked, value); } }

    #endregion

    #region IsStarted

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsStarted { get { return _state != DynamicsState.Count; } }

    #endregion

    #region IsActivated

    /// <summary>
    /// Only the Activated state; IsActive also covers Activation, Deactivation and the not-started
    /// Count state.
    /// </summary>
    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsActivated { get { return _state == DynamicsState.Activated; } }

    /// <summary>
    /// seconds
    /// </summary>
    [FieldColor(0.6f, 0.8f, 0.4f)]
    public float ActivationTime
    {
      get { return _activationTime; }
      set { _activationTime = Mathf.Max(0f, value); }
    }

    #endregion

    #region IsDeactivated

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsDeactivated { get { return _state == DynamicsState.Deactivated; } }

    /// <summary>
    /// seconds
    /// </summary>
    [FieldColor(0.6f, 0.8f, 0.4f)]
    public float DeactivationTime
    {
      get { return _deactivationTime; }
      set { _deactivationTime = Mathf.Max(0f, value); }
    }

    #endregion

    #region IsActive

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsActive { get { return !IsDeactivated; } }

    #endregion

    #region IsDestroyed

    /// <summary>
    /// OnDestroy nulls the stopwatch first, so this turns true as soon as teardown starts.
    /// </summary>
    [HideInInspector]
    public bool IsDestroyed { get { return _timer == null; } }

    #endregion

    #region Mode

    [ShowInDebug]
    public DynamicsMode Mode { get { return _mode; } set { _mode = value; } }

    #endregion

    #region IsDynamicMode

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsDynamicMode { get { return _mode == DynamicsMode.Dynamic; } }

    #endregion

    #region IsCustomMode

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsCustomMode { get { return _mode == DynamicsMode.Custom; } }

    #endregion

    #region MeshColliderToMaterial

    [HideInInspector]
    public MeshColliderToMaterial MeshColliderToMaterial { get { return _meshColliderToMaterial; } set { _meshColliderToMaterial = value; } }

    #endregion

    #region Collider

    [ShowSubObjects]
    public BaseCollider Collider { get { return _collider; } }

    #endregion

    #region TimeStep

    [ShowInDebug]
    public float TimeStep { get { return _timeStep; } }

    #endregion

    #region Frequency

    [FieldColor(0.8f, 0.5f, 0.5f)]
    public float Frequency
    {
      get { return _frequency; }
      private set
      {
        // Floor of 20 Hz: 50 gives a 0.02 s step, while 10 is raised to 20 and gives 0.05 s.
        float clampedValue = Mathf.Max(20f, value);
        _frequency = clampedValue;
        _timeStep = 1f / clampedValue;

        // The weight impulse is Weight times the step length, so it must be recomputed after every
        // step change.
        UpdateWeightImpulse();

        TryRaiseEvent(EventType.FrequencyUpdated);
      }
    }

    #endregion

    #region TimeScale

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float TimeScale
    {
      get { return _timeScale; }
      set
      {
        if (!IsTimeScaleLocked)
        {
          // Floor of 0.01. With FixedDeltaTime 0.02, a scale of 0.5 makes both
          // ScaledFixedDeltaTime and Unity's fixed delta time 0.01 s.
          float clampedValue = Mathf.Max(0.01f, value);
          _timeScale = clampedValue;
          UnityEngine.Time.fixedDeltaTime = ScaledFixedDeltaTime = clampedValue * FixedDeltaTime;
        }
      }
    }

    #endregion

    #region Transform

    public Transform Transform { get { return _transform; } }

    #endregion

    #region Rigidbody

    public Rigidbody Rigidbody { get { return _rigidbody; } }

    #endregion

    #region Engine

    [ShowSubObjects]
    public Engine Engine { get { return _engine; } }

    #endregion

    #region Clutch

    [ShowSubObjects]
    public Clutch Clutch { get { return _clutch; } }

    #endregion

    #region GearBox

    [ShowSubObjects]
    public GearBox GearBox { get { return _gearBox; } }

    #endregion

    #region AntiPitchCoefficient

    /// <summary>
    /// Intervals(0, 1, 0.1)
    /// </summary>
    [FieldColor(0.8f, 0.5f, 0.5f)]
    public float AntiPitchCoefficient { get { return _antiPitchCoefficient; } set { _antiPitchCoefficient = Mathf.Clamp01(value); } }

    #endregion

    #region AntiRollCoefficient

    /// <summary>
    /// Intervals(0, 1, 0.1)
    /// </summary>
    [FieldColor(0.8f, 0.5f, 0.5f)]
    public float AntiRollCoefficient { get { return _antiRollCoefficient; } set { _antiRollCoefficient = Mathf.Clamp01(value); } }

    #endregion

    #region BouncinessCoefficient

    /// <summary>
    /// Intervals(0, Infinity, 0.01)
    /// </summary>
    [ShowInDebug]
    [FieldColor(0.8f, 0.5f, 0.5f)]
    public float BouncinessCoefficient
    {
      get
      {
        // The getter reads only the first collider found and returns 0 when there is none or it
        // has no material; the setter writes every collider that has a material.
        Collider collider = _transform.FindComponentRecursively<Collider>();

        if (collider == null || collider.material == null)
        {
          return 0f;
        }

        return collider.material.bounciness;
      }
      set
      {
        Collider[] colliders = _transform.FindComponentsRecursively<Collider>();

        foreach (Collider collider in colliders)
        {
          if (collider != null && collider.material != null)
          {
            collider.material.bounciness = value;
          }
        }
      }
    }

    #endregion

    #region FrictionCoefficient

    [ShowInDebug]
    [FieldColor(0.8f, 0.5f, 0.5f)]
    public float FrictionCoefficient
    {
      get
      {
        Collider collider = _transform.FindComponentRecursively<Collider>();

        if (collider == null || collider.material == null)
        {
          return 0f;
        }

        return collider.material.dynamicFriction;
      }
      set
      {
        // Static and dynamic friction both receive the value, while the getter reports only the
        // dynamic friction of the first collider.
        Collider[] colliders = _transform.FindComponentsRecursively<Collider>();

        foreach (Collider collider in colliders)
        {
          if (collider != null && collider.material != null)
          {
            collider.material.dynamicFriction = value;
            collider.material.staticFriction = value;
          }
        }
      }
    }

    #endregion

    #region LocalCenterOfMass

    /// <summary>
    /// "Local Center Of Mass [m]"
    /// </summary>
    [FieldColor(0.8f, 0.5f, 0.5f)]
    public Vector3 LocalCenterOfMass
    {
      get
      {
        return _localCenterOfMass;
      }
      set
      {
        _localCenterOfMass = value;

        if (_rigidbody != null)
        {
          // Only x and z come from the new value; the rigidbody keeps its own vertical centre of
          // mass, and the PhysX inertia tensor is then reapplied with identity rotation.
          Vector3 rigidbodyCenterOfMass = _rigidbody.centerOfMass;
          _rigidbody.centerOfMass = new Vector3(value.x, rigidbodyCenterOfMass.y, value.z);

          UpdatePhysXInertiaTensor();
        }
      }
    }

    /// <summary>
    /// Local offset rotated into world axes, not a world point: GetVector applies no translation.
    /// </summary>
    [FieldColor(0.8f, 0.5f, 0.5f)]
    public Vector3 CenterOfMass { get { return GetVector(_localCenterOfMass); } }

    #endregion

    #region Mass

    /// <summary>
    /// Kg
    /// </summary>
    [FieldColor(0.8f, 0.5f, 0.5f)]
    public float Mass
    {
      get
      {
        return _mass;
      }
      set
      {
        // The floor at Mathf.Epsilon keeps the inverse finite.
        float clampedValue = Mathf.Max(Mathf.Epsilon, value);
        _mass = clampedValue;
        _invMass = 1f / clampedValue;

        // Order matters: the weight impulse uses the new mass, then UpdateInertiaTensorSize keeps
        // the tensor fixed and recomputes the box size that yields it at this mass, and only then
        // is PhysX updated.
        UpdateWeightImpulse();
        UpdateInertiaTensorSize();
        TryUpdatePhysXInertia();
      }
    }

    [FieldColor(0.8f, 0f, 0.5f)]
    public float MassLevel
    {
      get { return _massLevel; }
      private set
      {
        float clampedValue = Mathf.Clamp01(value);
        // Level 0.25 between 1000 and 1400 kg gives 1100 kg.
        _massLevel = clampedValue;
        Mass = Common.Utils.Lerp(_startMass, _endMass, clampedValue);
      }
    }

    /// <summary>
    /// kg
    /// </summary>
    [FieldColor(0.8f, 0f, 0.5f)]
    public float StartMass
    {
      get { return _startMass; }
      set
      {
        // Rerunning the current level recomputes Mass from the new range end.
        _startMass = Mathf.Max(Mathf.Epsilon, value);
        MassLevel = _massLevel;
      }
    }

    /// <summary>
    /// kg
    /// </summary>
    [FieldColor(0.8f, 0f, 0.5f)]
    public float EndMass
    {
      get { return _endMass; }
      set
      {
        _endMass = Mathf.Max(Mathf.Epsilon, value);
        MassLevel = _massLevel;
      }
    }

    [FieldColor(0.8f, 0.5f, 0.5f)]
    public float InvMass { get { return _invMass; } }

    [FieldColor(0.8f, 0.5f, 0.5f)]
    public float OpponentMassCoefficient
    {
      get
      {
        return _opponentMassCoefficient;
      }
      set
      {
        // Scales only the mass and inertia handed to a non-hero rigidbody; the internal _mass used
        // by the simulation is untouched.
        _opponentMassCoefficient = Mathf.Max(float.Epsilon, value);

        // recompute the PhysX Inertia there since the heaviness of the mass has changed.
        TryUpdatePhysXInertia();
      }
    }

    public float PhysXMass { get { if (_rigidbody == null) { return 0f; } return _rigidbody.mass; } }

    #endregion

    #region InertiaTensor

    [FieldColor(0.8f, 0.5f, 0.5f)]
    public Vector3 InertiaTensor
    {
      get { return _inertiaTensor; }
      private set
      {
        _inertiaTensor = value;
        // The inverse is kept alongside so angular impulses never need a division.
        _invInertiaTensor = value.GetInverse();

        // The size is recomputed from the tensor, so a size set through InertiaTensorSize
        // round-trips; squaring loses the sign, so a negative size comes back positive.
        UpdateInertiaTensorSize();

        if (_rigidbody != null)
        {
          UpdatePhysXInertiaTensor();
        }
      }
    }

    [FieldColor(0.8f, 0.5f, 0.5f)]
    public Vector3 InvInertiaTensor { get { return _invInertiaTensor; } }

    /// <summary>
    /// "Inertia Tensor Size"; in meters;
    /// </summary>
    [FieldColor(0.8f, 0.5f, 0.5f)]
    public Vector3 InertiaTensorSize
    {
      get { return _inertiaTensorSize; }
      set
      {
        _inertiaTensorSize = value;
        // Box formula: size (2, 1, 4) m at 1200 kg gives the tensor (1700, 2000, 500) kg·m².
        UpdateInertiaTensor();
      }
    }

    [FieldColor(0.8f, 0f, 0.5f)]
    public float InertiaTensorSizeLevel
    {
      get { return _inertiaTensorSizeLevel; }
      internal set
      {
        float clampedValue = Mathf.Clamp01(value);
        _inertiaTensorSizeLevel = clampedValue;
        // Each axis is interpolated separately: level 0.5 between (2, 1, 4) and (2, 1, 6) gives
        // (2, 1, 5).
        InertiaTensorSize = Vector3.Lerp(_startInertiaTensorSize, _endInertiaTensorSize, clampedValue);
      }
    }

    [FieldColor(0.8f, 0f, 0.5f)]
    public Vector3 StartInertiaTensorSize
    {
      get { return _startInertiaTensorSize; }
      set
      {
        // Negative components are clamped to zero, then the current level is reapplied to refresh
        // the tensor.
        _startInertiaTensorSize = Vector3.Max(Vector3.zero, value);
        InertiaTensorSizeLevel = _inertiaTensorSizeLevel;
      }
    }

    [FieldColor(0.8f, 0f, 0.5f)]
    public Vector3 EndInertiaTensorSize
    {
      get { return _endInertiaTensorSize; }
      set
      {
        _endInertiaTensorSize = Vector3.Max(Vector3.zero, value);
        InertiaTensorSizeLevel = _inertiaTensorSizeLevel;
      }
    }

    public Vector3 PhysXInertiaTensor { get { if (_rigidbody == null) { return Vector3.zero; } return _rigidbody.inertiaTensor; } }
    #endregion

    #region LocalBounds

    /// <summary>
    /// "Local Vehicle Bounds"; in meters;
    /// </summary>
    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public Bounds LocalBounds { get { return _localBounds; } }

    #endregion

    #region ExtraGravityCoefficient

    /// <summary>
    /// Greater than 0;
    /// </summary>
    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float ExtraGravityCoefficient
    {
      get { return _extraGravityCoefficient; }
      internal set
      {
        float clampedValue = Mathf.Max(0f, value);
        // Only a real change, after clamping, recomputes the per-step weight impulse.
        if (_extraGravityCoefficient != clampedValue)
        {
          _extraGravityCoefficient = clampedValue;
          UpdateWeightImpulse();
        }
      }
    }

    /// <summary>
    /// Only the extra part: 1000 kg with coefficient 0.2 and gravity (0, -9.81, 0) gives (0, -1962,
    /// 0) N, while Weight gives (0, -11772, 0) N.
    /// </summary>
    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public Vector3 ExtraWeight { get { return _mass * Physics.gravity * _extraGravityCoefficient; } }

    #endregion

    #region ExtraDampingCoefficient

    /// <summary>
    /// kg/s
    /// </summary>
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float ExtraDampingCoefficient { get { return _extraDampingCoefficient; } set { _extraDampingCoefficient = Mathf.Max(0f, value); } }

    #endregion

    #region Weight

    /// <summary>
    /// Newtons.
    /// </summary>
    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public Vector3 Weight { get { return _mass * Physics.gravity * (1f + _extraGravityCoefficient); } }

    #endregion

    #region InitialMotion

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public BaseMotion InitialMotion { get { return _initialMotion; } }

    #endregion

    #region MinVelocity

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float MinVelocity { get { return _minVelocity; } }

    [FieldColor(0.6f, 0.8f, 0.4f)]
    public float MinVelocityInKmph
    {
      get { return _minVelocity * Constants.MpsToKmph; }
      // Any positive input becomes 0, so the reverse limit stays non-positive; the value is stored
      // in m/s.
      set { _minVelocity = Mathf.Min(value, 0f) * Constants.KmphToMps; }
    }

    #endregion

    #region MaxVelocity

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float MaxVelocity { get { return _maxVelocity; } }

    /// <summary>
    /// Kmph
    /// </summary>
    [FieldColor(0.6f, 0.8f, 0.4f)]
    public float MaxVelocityInKmph
    {
      get { return _maxVelocity * Constants.MpsToKmph; }
      // Negative inputs become 0; the value is stored in m/s.
      set { _maxVelocity = Mathf.Max(0f, value) * Constants.KmphToMps; }
    }

    [FieldColor(0.8f, 0f, 0.5f)]
    public float MaxVelocityLevel
    {
      get { return _maxVelocityLevel; }
      private set
      {
        float clampedValue = Mathf.Clamp01(value);
        _maxVelocityLevel = clampedValue;
        // The km/h limit is interpolated from the start and end values: level 0.5 between 100 and
        // 200 gives 150.
        MaxVelocityInKmph = ComputeMaxVelocityInKmph(clampedValue);
      }
    }

    /// <summary>
    /// "Max Velocity Start [Kmph]"; Kmph
    /// </summary>
    [FieldColor(0.8f, 0f, 0.5f)]
    public float StartMaxVelocityInKmph
    {
      get { return _startMaxVelocityInKmph; }
      set
      {
        // Floor at Mathf.Epsilon, then the current level is reapplied to refresh _maxVelocity.
        _startMaxVelocityInKmph = Mathf.Max(Mathf.Epsilon, value);
        MaxVelocityLevel = _maxVelocityLevel;
      }
    }

    /// <summary>
    /// "Max Velocity End [Kmph]"; Kmph
    /// </summary>
    [FieldColor(0.8f, 0f, 0.5f)]
    public float EndMaxVelocityInKmph
    {
      get { return _endMaxVelocityInKmph; }
      set
      {
        _endMaxVelocityInKmph = Mathf.Max(Mathf.Epsilon, value);
        MaxVelocityLevel = _maxVelocityLevel;
      }
    }

    #endregion

    #region PreviousVelocity

    /// <summary>
    /// Value at the end of the previous rendered frame, set in _Update after the acceleration is
    /// derived.
    /// </summary>
    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public Vector3 PreviousVelocity { get { return _previousVelocity; } }

    #endregion

    #region PreviousAngularVelocity

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public Vector3 PreviousAngularVelocity { get { return _previousAngularVelocity; } }

    #endregion

    #region Velocity

    /// <summary>
    /// Meters per seconds.
    /// </summary>
    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public Vector3 Velocity { get { return _velocity; } set { _velocity = value; } }

    #endregion

    #region AngularVelocity

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public Vector3 AngularVelocity { get { return _angularVelocity; } set { _angularVelocity = value; } }

    #endregion

    #region Acceleration

    /// <summary>
    /// Velocity change over the rendered frame divided by Unity's frame delta: 10 to 10.5 m/s in
    /// 0.02 s gives 25 m/s².
    /// </summary>
    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public Vector3 Acceleration { get { return _acceleration; } }

    #endregion

    #region AngularAcceleration

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public Vector3 AngularAcceleration { get { return _angularAcceleration; } }

    #endregion

    #region VelocityFiltered

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public Vector3 VelocityFiltered { get { return _velocityFilter.FilteredValue; } }

    #endregion

    #region AngularVelocityFiltered

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public Vector3 AngularVelocityFiltered { get { return _angularVelocityFilter.FilteredValue; } }

    #endregion

    #region LateralVelocity

    /// <summary>
    /// Meters per seconds.
    /// </summary>
    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float LateralVelocity { get { return GetLocalVelocity(Axis.Lateral); } set { SetLocalVelocity(Axis.Lateral, value); } }

    #endregion

    #region VerticalVelocity

    /// <summary>
    /// Meters per seconds.
    /// </summary>
    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float VerticalVelocity { get { return GetLocalVelocity(Axis.Vertical); } set { SetLocalVelocity(Axis.Vertical, value); } }

    #endregion

    #region LongitudinalVelocity

    /// <summary>
    /// Meters per seconds.
    /// </summary>
    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float LongitudinalVelocity { get { return GetLocalVelocity(Axis.Longitudinal); } set { SetLocalVelocity(Axis.Longitudinal, value); } }

    #endregion

    #region SlipAngleInDeg

    /// <summary>
    /// Degrees.
    /// </summary>
    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float SlipAngleInDeg
    {
      get
      {
        Vector3 localVelocity = GetLocalVelocity();
        // Using the absolute longitudinal speed keeps the angle between -90 and 90 degrees when
        // reversing: local velocity (1, 0, -1) gives 45 degrees, the same as (1, 0, 1).
        return Mathf.Atan2(localVelocity.x, Mathf.Abs(localVelocity.z)) * Constants.RadToDeg;
      }
    }

    #endregion

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public virtual float Oversteering { get { return 0f; } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public virtual float DriftCoefficient { get { return 0f; } }

    #region PitchVelocity

    /// <summary>
    /// Pitch turns about the lateral axis, yaw about the vertical and roll about the longitudinal.
    /// The setters edit one local component and rebuild the world angular velocity.
    /// </summary>
    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float PitchVelocity { get { return GetLocalAngularVelocity(Axis.Lateral); } set { SetLocalAngularVelocity(Axis.Lateral, value); } }

    #endregion

    #region YawVelocity

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float YawVelocity { get { return GetLocalAngularVelocity(Axis.Vertical); } set { SetLocalAngularVelocity(Axis.Vertical, value); } }

    #endregion

    #region RollVelocity

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float RollVelocity { get { return GetLocalAngularVelocity(Axis.Longitudinal); } set { SetLocalAngularVelocity(Axis.Longitudinal, value); } }

    #endregion

    /// <summary>
    /// Compute the roll angle in radians relative to the terrain normal.
    /// <para>No need to use a ray cast because this information is already computed from the axle system.</para>
    /// </summary>
    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float RollAngleRelativeToGround { get { return GetRollAngleRelativeToGround(); } }

    #region LocalToWorld

    /// <summary>
    /// Local-to-world matrix kept in step by the Position and Rotation setters; every local and
    /// world conversion in this class goes through it.
    /// </summary>
    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public Matrix4x4 LocalToWorld { get { return _localToWorld; } }
    #endregion

    #region Position

    /// <summary>
    /// Meters.
    /// </summary>
    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public Vector3 Position { get { return _position; } internal set { _localToWorld.SetPosition(value); _position = value; } }

    #endregion

    #region Rotation

    /// <summary>
    /// The rotation is normalized before it is stored in both the matrix and the field, so
    /// accumulated integration error does not skew the axes.
    /// </summary>
    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public Quaternion Rotation { get { return _rotation; } private set { Quaternion normalizedRotation = value.GetNormalized(); _localToWorld.SetRotation(normalizedRotation); _rotation = normalizedRotation; } }

    #endregion

    #region PositionFiltered

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public Vector3 PositionFiltered { get { return _positionFilter.FilteredValue; } }

    #endregion

    #region Distance

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float Distance { get { return _distance; } }

    #endregion

    #region RacingLineAnalyzer Properties

    /// <summary>
    /// These racing line properties return 0 or false when the brain has no analyzer; they read
    /// through _brain, which must exist.
    /// </summary>
    [ShowInDebug]
    public float RacingLineLateralDeviation
    {
      get
      {
        RacingLineAnalyzer racingLineAnalyzer = RacingLineAnalyzer;

        if (racingLineAnalyzer == null)
        {
          return 0f;
        }

        return racingLineAnalyzer.LateralDeviation;
      }
    }

    [ShowInDebug]
    public float RacingLineDistanceToStartCheckpointPlane
    {
      get
      {
        RacingLineAnalyzer racingLineAnalyzer = RacingLineAnalyzer;

        if (racingLineAnalyzer == null)
        {
          return 0f;
        }

        return racingLineAnalyzer.DistanceToStartCheckpointPlane;
      }
    }

    [ShowInDebug]
    public float RacingLineDistance
    {
      get
      {
        RacingLineAnalyzer racingLineAnalyzer = RacingLineAnalyzer;

        if (racingLineAnalyzer == null)
        {
          return 0f;
        }

        return racingLineAnalyzer.MainDistance;
      }
    }

    [ShowInDebug]
    public float RaceLapLength
    {
      get
      {
        RacingLineAnalyzer racingLineAnalyzer = RacingLineAnalyzer;

        if (racingLineAnalyzer == null)
        {
          return 0f;
        }

        return racingLineAnalyzer.RaceLapLength;
      }
    }

    [ShowInDebug]
    public float RaceMaxDistance
    {
      get
      {
        RacingLineAnalyzer racingLineAnalyzer = RacingLineAnalyzer;

        if (racingLineAnalyzer == null)
        {
          return 0f;
        }

        return racingLineAnalyzer.RaceMaxMainDistance;
      }
    }

    [ShowInDebug]
    public float RaceOvertakingDistance
    {
      get
      {
        RacingLineAnalyzer racingLineAnalyzer = RacingLineAnalyzer;

        if (racingLineAnalyzer == null)
        {
          return 0f;
        }

        return racingLineAnalyzer.RaceOvertakingDistance;
      }
    }

    [ShowInDebug]
    public bool HasCrossedStartCheckpoint
    {
      get
      {
        RacingLineAnalyzer racingLineAnalyzer = RacingLineAnalyzer;

        if (racingLineAnalyzer == null)
        {
          return false;
        }

        return racingLineAnalyzer.HasCrossedStartCheckpoint;
      }
    }

    [ShowInDebug]
    public bool IsRaceFinished
    {
      get
      {
        RacingLineAnalyzer racingLineAnalyzer = RacingLineAnalyzer;

        if (racingLineAnalyzer == null)
        {
          return false;
        }

        return racingLineAnalyzer.IsRaceFinished;
      }
    }

    #endregion

    #region IsMotionAppliedToPhysX

    /// <summary>
    /// Lets _Update still push motion to PhysX when the vehicle is not simulating, because it has
    /// no initial motion or its data is extracted.
    /// </summary>
    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsMotionAppliedToPhysX { get { return _flags.GetBit((int)DynamicsFlag.MotionAppliedToPhysX); } set { _flags.SetBit((int)DynamicsFlag.MotionAppliedToPhysX, value); } }

    #endregion

    #region IsMotionLockedPreviousUpdate

    /// <summary>
    /// Lock state as it was before the latest UpdateMotionLockedState.
    /// </summary>
    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsMotionLockedPreviousUpdate { get { return _flags.GetBit((int)DynamicsFlag.MotionLockedPreviousUpdate); } set { _flags.SetBit((int)DynamicsFlag.MotionLockedPreviousUpdate, value); } }

    #endregion

    #region IsMotionLocked

    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsMotionLocked { get { return _flags.GetBit((int)DynamicsFlag.MotionLocked); } set { _flags.SetBit((int)DynamicsFlag.MotionLocked, value); } }

    #endregion

    #region IsMotionLockedNextUpdate

    /// <summary>
    /// Requested lock state; UpdateMotionLockedState applies it at the start of each fixed update
    /// and switches State to match.
    /// </summary>
    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsMotionLockedNextUpdate { get { return _flags.GetBit((int)DynamicsFlag.MotionLockedNextUpdate); } set { _flags.SetBit((int)DynamicsFlag.MotionLockedNextUpdate, value); } }

    #endregion

    #region IsMotionValid

    /// <summary>
    /// False makes both update loops return early and the TryUpdatePhysX helpers do nothing;
    /// _Restart sets it from Motion.IsValid and _Stop clears it.
    /// </summary>
    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsMotionValid { get { return _flags.GetBit((int)DynamicsFlag.MotionValid); } set { _flags.SetBit((int)DynamicsFlag.MotionValid, value); } }

    #endregion

    /// <summary>
    /// The base returns null, yet _Restart and SerializeMotion dereference the result, so
    /// subclasses must supply a motion object.
    /// </summary>
    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public virtual BaseMotion Motion { get { return null; } }

    #endregion

    #region Dynamic Settings

    #region LevelCoefficient

    [FieldColor(0.8f, 0f, 0.5f)]
    public float LevelCoefficient
    {
      get { return _levelCoefficient; }
      set
      {
        // Clamped first; the stored value comes back through SetDynamicSettings from
        // settings.Level rather than from this assignment.
        float clampedValue = Mathf.Clamp01(value);
        if (_levelCoefficient != clampedValue)
        {
          _dynamicSettings.Set(clampedValue);
          SetDynamicSettings(_dynamicSettings);
        }
      }
    }

    [FieldColor(0.8f, 0f, 0.5f)]
    public DynamicSettings DynamicSettings
    {
      get
      {
        // Returns the live internal instance; changing it has no effect until it is reapplied.
        return _dynamicSettings;
      }
      set
      {
        // Copies the given values, or level 0 for null, then always reapplies.
        if (value != null)
        {
          _dynamicSettings.Set(value);
        }
        else
        {
          _dynamicSettings.Set(0f);
        }

        SetDynamicSettings(_dynamicSettings);
      }
    }

    #endregion

    [ShowSubObjects]
    public Brain Brain { get { return _brain; } }

    [ShowSubObjects]
    public IInputs Inputs { get { return _inputs; } set { _inputs = value; } }

    [ShowSubObjects]
    public BrakingControl BrakingControl { get { return _brakingControl; } }

    [ShowSubObjects]
    public SteeringControl SteeringControl { get { return _steeringControl; } }

    #region Steering control.

    #region ConvertedSteeringControlPosition

    [ShowSubObjects]
    public int ConvertedSteeringControlPosition
    {
      get { return _convertedSteeringControlPosition; }
      set
      {
        _convertedSteeringControlPosition = value;
        // Maps 0 to Replay.SteeringControlMaxPosition onto -1 to 1: 0 gives -1, the maximum gives
        // 1 and half of it gives 0.
        _steeringControl.PositionCommand = Common.Utils.ClampedIntervalLerp(value, 0, Replay.SteeringControlMaxPosition, -1f, 1f);
      }
    }

    #endregion

    #endregion

    /// <summary>
    /// Brain-owned analyzer; the race properties and RaiseCheckpointCrossedEvent read through it.
    /// </summary>
    [ShowInDebug]
    [ShowSubObjects]
    public RacingLineAnalyzer RacingLineAnalyzer { get { return _brain.RacingLineAnalyzer; } }

    #region StartContext Properties

    #region IsStartContextDisabled

    /// <summary>
    /// Set by _Start. While set, SimulateStep skips the start context, and UpdateControls lets the
    /// brain drive the pedals when motion is locked.
    /// </summary>
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsStartContextDisabled { get { return _flags.GetBit((int)DynamicsFlag.StartContextDisabled); } set { _flags.SetBit((int)DynamicsFlag.StartContextDisabled, value); } }

    #endregion

    #endregion

    #region Context Properties

    #region Contexts

    [ShowSubObjects]
    public StartContext StartContext { get { return _startContext; } }

    [ShowSubObjects]
    public NormalContext NormalContext { get { return _normalContext; } }

    [ShowSubObjects]
    public AirContext AirContext { get { return _airContext; } }

    [ShowSubObjects]
    public CollisionInvolvingHeroContext CollisionInvolvingHeroContext { get { return _collisionInvolvingHeroContext; } }

    [ShowSubObjects]
    public DriftContext DriftContext { get { return _driftContext; } }

    [ShowSubObjects]
    public RollingStartContext RollingStartContext { get { return _rollingStartContext; } }

    #endregion

    #region IsRollingStartContextActive

    public bool IsRollingStartContextActive
    {
      // Setting true does nothing; setting false stops an existing rolling start context.
      get { return _rollingStartContext != null && _rollingStartContext.IsActive; }
      set
      {
        if (!value && _rollingStartContext != null)
        {
          _rollingStartContext.Stop();
        }
      }
    }

    #endregion

    #region IsMotionLockedOrRollingStartContextActive

    internal bool IsMotionLockedOrRollingStartContextActive { get { return IsMotionLocked || IsRollingStartContextActive; } }

    #endregion

    #region IsSimulationSimplifiedOrRollingStartContextActive

    internal bool IsSimulationSimplifiedOrRollingStartContextActive { get { return IsSimulationSimplified || IsRollingStartContextActive; } }

    #endregion

    #region IsTimeShifting

    /// <summary>
    /// True while motion is locked and a rolling start context is either absent or active.
    /// Time-locked fixed updates do not advance the frame counter or the real-time stamp, and
    /// GetTime stops adding the sub-step gap.
    /// </summary>
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsTimeLocked { get { return IsMotionLocked && (_rollingStartContext == null || _rollingStartContext.IsActive); } }

    #endregion

    #endregion

    #region Replay

    #region FrameCount

    public float FrameCount
    {
      get
      {
        // The writer's count comes first, then the reader's, then the internal counter.
        if (HasReplayWriter) { return _replayWriter.FrameCount; }
        else if (HasReplayReader) { return _replayReader.FrameCount; }
        else { return _frameCount; }
      }
    }

    #endregion

    #region ReplayWriter

    [HideInInspector]
    public float FrameCountAtStop { get { return _replayWriter.FrameCountAtStop; } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool HasReplayWriter { get { return _replayWriter != null; } }

    [ShowSubObjects]
    public BaseReplayWriter ReplayWriter { get { return _replayWriter; } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsWritingReplay { get { return HasReplayWriter && _replayWriter.IsWriting; } }

    #endregion

    #region ReplayReader

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool HasReplayReader { get { return _replayReader != null; } }

    [ShowSubObjects]
    public BaseReplayReader ReplayReader { get { return _replayReader; } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsReadingReplay { get { return HasReplayReader && _replayReader.IsReading; } }

    /// <summary>
    /// Determinist replays resimulate from recorded inputs; keyframe replays only update the
    /// controls after reading a pose.
    /// </summary>
    [HideInInspector]
    public bool IsReadingDeterministReplay { get { return IsReadingReplay && _replayReader.Mode == ReplayMode.Determinist; } }

    [HideInInspector]
    public bool IsReadingKeyframeReplay { get { return IsReadingReplay && _replayReader.Mode == ReplayMode.Keyframe; } }

    /// <summary>
    /// Requires a reader, as do the reader time scale accessors.
    /// </summary>
    [HideInInspector]
    public float PreviousTime { get { return _replayReader.PreviousTime; } }

    /// <summary>
    /// Gets the time in seconds.
    /// </summary>
    public float Time { get { return GetTime(); } }

    [HideInInspector]
    public float ReplayReaderTimeScale
    {
      get { return _replayReader.TimeScale; }
      set
      {
        // Ignored while the time scale is locked.
        if (!IsTimeScaleLocked)
        {
          _replayReader.TimeScale = value;
        }
      }
    }

    #endregion

    #region ReplayWriter Rewind

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsReplayWriterRewinding
    {
      get { return IsWritingReplay && _replayWriter.IsRewinding; }
      private set
      {
        // Ignored unless a writer is actively writing; the reader counterpart likewise needs a
        // reader.
        if (IsWritingReplay) { _replayWriter.IsRewinding = value; }
      }
    }

    [HideInInspector]
    private float ReplayWriterRewindCoefficient
    {
      get { return _replayWriter.RewindCoefficient; }
      set { _replayWriter.RewindCoefficient = value; }
    }

    #endregion

    #region ReplayReader Rewind

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsReplayReaderRewinding
    {
      get { return HasReplayReader && _replayReader.IsRewinding; }
      private set
      {
        if (HasReplayReader) { _replayReader.IsRewinding = value; }
      }
    }

    [HideInInspector]
    private float ReplayReaderRewindCoefficient
    {
      get { return _replayReader.RewindCoefficient; }
      set { _replayReader.RewindCoefficient = value; }
    }

    #endregion

    #region Writer and Reader Rewind

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsRewinding
    {
      get { return IsReplayWriterRewinding || IsReplayReaderRewinding; }
      set
      {
        // Only a change is acted on. Starting and stopping go through the locked helpers, which
        // report whether any replay object actually rewinds.
        if (IsRewinding != value)
        {
          if (value)
          {
            TryStartRewinding();
          }
          else
          {
            TryStopRewinding();
          }
        }
      }
    }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float RewindCoefficient
    {
      get
      {
        // -1 when nothing is rewinding; the setter writes the coefficient to every replay object
        // that is rewinding.
        if (IsReplayWriterRewinding) { return ReplayWriterRewindCoefficient; }
        else if (IsReplayReaderRewinding) { return ReplayReaderRewindCoefficient; }
        else { return -1f; }
      }
      set
      {
        if (IsReplayWriterRewinding) { ReplayWriterRewindCoefficient = value; }
        if (IsReplayReaderRewinding) { ReplayReaderRewindCoefficient = value; }
      }
    }

    #endregion

    #endregion

    #region Visibility

    #region IsHidden

    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsHidden { get { return _flags.GetBit((int)DynamicsFlag.Hidden); } set { _flags.SetBit((int)DynamicsFlag.Hidden, value); } }

    #endregion

    #region IsVisible

    /// <summary>
    /// Mirror of IsHidden; a hidden vehicle whose race is over stops simulating in _FixedUpdate.
    /// </summary>
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsVisible { get { return !IsHidden; } set { IsHidden = !value; } }
    #endregion

    #region HasVisibilityChanged

    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool HasVisibilityChanged { get { return _flags.GetBit((int)DynamicsFlag.VisibilityChanged); } set { _flags.SetBit((int)DynamicsFlag.VisibilityChanged, value); } }

    #endregion

    #region DistanceFromCamera

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float DistanceFromCamera { get { return _distanceFromCamera; } set { _distanceFromCamera = value; } }

    #endregion

    #region VisibleSide

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public AxleSide VisibleSide { get { return _visibleSide; } set { _visibleSide = value; } }

    #endregion

    #region IsSteeringControlReversed

    /// <summary>
    /// Reversal is stored only when allowed, so setting true on a non-reversible vehicle stores
    /// false. UpdateControls negates the steering position while it is set.
    /// </summary>
    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsSteeringControlReversed { get { return _isSteeringControlReversed; } set { _isSteeringControlReversed = IsSteeringControlReversible && value; } }

    #endregion

    #endregion

    #region RaceData

    #region OpponentCount

    /// <summary>
    /// Each nonzero assignment builds a fresh array of new entries and discards the old ones; zero
    /// stores null, which the getter reports as 0.
    /// </summary>
    [ShowInDebug]
    public int OpponentCount { get { if (_opponentRaceDataArray == null) { return 0; } return _opponentRaceDataArray.Length; } set { if (value != 0) { OpponentRaceData[] opponentRaceDataArray = new OpponentRaceData[value]; for (int i = 0; i < value; i++) { opponentRaceDataArray[i] = new OpponentRaceData(); } _opponentRaceDataArray = opponentRaceDataArray; } else { _opponentRaceDataArray = null; } } }

    #endregion

    #region HasOpponent

    [ShowInDebug]
    public bool HasOpponent { get { return OpponentCount > 0; } }

    #endregion

    #region OpponentRaceDataArray

    [ShowInDebug]
    public OpponentRaceData[] OpponentRaceDataArray { get { return _opponentRaceDataArray; } }

    #endregion

    #region HeroRaceData

    [ShowInDebug]
    public OpponentRaceData HeroRaceData { get { return _heroRaceData; } }

    #endregion

    #region LateralOpponentRaceData

    [ShowSubObjects]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public OpponentRaceData LateralOpponentRaceData { get { return _lateralOpponentRaceData; } }

    #endregion

    #region FrontOpponentRaceData

    [ShowSubObjects]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public OpponentRaceData FrontOpponentRaceData { get { return _frontOpponentRaceData; } }

    #endregion

    #region HeroLateralOpponentRaceData

    [ShowSubObjects]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public OpponentRaceData HeroLateralOpponentRaceData { get { return _heroLateralOpponentRaceData; } }

    #endregion

    #region HeroFrontOpponentRaceData

    [ShowSubObjects]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public OpponentRaceData HeroFrontOpponentRaceData { get { return _heroFrontOpponentRaceData; } }

    #endregion

    #region OpponentCountWithFx

    [ShowInDebug]
    public int OpponentCountWithFx { get { return _opponentCountWithFx; } set { _opponentCountWithFx = value; } }

    #endregion

    #endregion

    #region DynamicsEvent

    #region EventHandler

    /// <summary>
    /// Removing before adding makes subscription idempotent: adding the same delegate twice leaves
    /// a single registration. The other events below follow the same pattern.
    /// </summary>
    public event DynamicsEvent EventHandler { add { _eventHandler -= value; _eventHandler += value; } remove { _eventHandler -= value; } }

    #endregion

    #region ReplayEventHandler

    public event DynamicsEvent ReplayEventHandler { add { _replayEventHandler -= value; _replayEventHandler += value; } remove { _replayEventHandler -= value; } }

    #endregion

    #endregion

    #region EngineFxEvent

    #region FxEventHandler

    public event EventHandler<BaseEventArgs> FxEventHandler { add { _fxEventHandler -= value; _fxEventHandler += value; } remove { _fxEventHandler -= value; } }

    #endregion

    #region HasToRaiseFxEvent

    /// <summary>
    /// Checks only for subscribers and data extraction; TryRaiseFxEvent additionally requires
    /// AreFxEventsRaised.
    /// </summary>
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool HasToRaiseFxEvent { get { return _fxEventHandler != null && !HasDataExtracted; } }

    #endregion

    #endregion

    #region CheckpointCrossed

    #region CheckpointCrossedEventHandler

    public event EventHandler<CheckpointCrossedEventArgs> CheckpointCrossedEventHandler { add { _checkpointCrossedEventHandler -= value; _checkpointCrossedEventHandler += value; } remove { _checkpointCrossedEventHandler -= value; } }

    #endregion

    #endregion

    #endregion

    #endregion

    #region Methods

    #region Utils

    internal static bool TryGetInstance(Rigidbody rigidbody, out Dynamics dynamics)
    {
      // A missing entry and an entry that compares equal to null both yield false; a null
      // rigidbody key makes the dictionary lookup throw.
      if (!InstanceByRigidbody.TryGetValue(rigidbody, out dynamics))
      {
        dynamics = null;
        return false;
      }

      return dynamics != null;
    }

    #endregion

    #region Enable / Disable

    /// <summary>
    /// Called when the dynamics is activated.
    /// </summary>
    protected void OnEnable()
    {
      VehicleCommon.Initialize();
      // The callback locks before running, whereas the synchronous path in FixedUpdate calls
      // _FixedUpdate directly.
      _fixedUpdateCallback = obj => { lock (_fixedUpdateLocker) _FixedUpdate(); };
    }

    /// <summary>
    /// Called when the dynamics is not active.
    /// </summary>
    protected void OnDisable()
    {
    }

    public void HandleTimeScaleChangeEvent()
    {
      float timeScale = UnityEngine.Time.timeScale;
      // Only a change of Unity's time scale is propagated.
      if (timeScale != TimeScale)
      {
        bool isTimeScaleLocked = IsTimeScaleLocked;

        // The lock is lifted just for this assignment and then restored, so the simulation scale
        // follows Unity's global scale even when locked.
        IsTimeScaleLocked = false;
        TimeScale = timeScale;
        IsTimeScaleLocked = isTimeScaleLocked;

        if (HasReplayReader)
        {
          // Reassigning runs the reader's setter again with its own value; after the lock is
          // restored it is ignored while locked.
          ReplayReaderTimeScale = ReplayReaderTimeScale;
        }

        // The sub-step rate follows the scaled fixed step: FixedDeltaTime 0.02 at scale 0.5 gives
        // 0.01 s and 100 Hz, so one fixed update still spans one sub-step.
        Frequency = 1f / ScaledFixedDeltaTime;
      }
    }

    #endregion

    #region Events

    internal bool TryRaiseEvent(EventType eventType)
    {
      DynamicsEvent dynamicsEvent = _eventHandler;
      // The handler is copied first so a concurrent unsubscribe cannot null it between the check
      // and the call; while data is extracted only Update events pass.
      if (dynamicsEvent == null || (HasDataExtracted && eventType != EventType.Update))
      {
        return false;
      }

      try
      {
        dynamicsEvent.Invoke(this, eventType);
      }
      catch (Exception exception)
      {
        // Listener exceptions are logged as warnings and swallowed, and the method still reports
        // true.
        Debug.LogWarning(String.Format("TryRaiseEvent exception: {0}", exception));
      }

      return true;
    }

    internal bool TryRaiseReplayEvent(EventType eventType)
    {
      // No data-extraction filter here, unlike TryRaiseEvent.
      DynamicsEvent replayEvent = _replayEventHandler;
      if (replayEvent == null)
      {
        return false;
      }

      try
      {
        replayEvent.Invoke(this, eventType);
      }
      catch (Exception exception)
      {
        Debug.LogWarning(String.Format("TryRaiseReplayEvent exception: {0}", exception));
      }

      return true;
    }

    internal bool TryRaiseFxEvent(BaseEventArgs eventArgs)
    {
      EventHandler<BaseEventArgs> fxEvent = _fxEventHandler;
      // FX events need subscribers, FX enabled for this vehicle, and no data extraction.
      if (fxEvent == null || !AreFxEventsRaised || HasDataExtracted)
      {
        return false;
      }

      try
      {
        fxEvent.Invoke(this, eventArgs);
      }
      catch (Exception exception)
      {
        Debug.LogWarning(String.Format("TryRaiseFxEvent exception: {0}", exception));
      }

      return true;
    }

    internal void RaiseCheckpointCrossedEvent(bool isNextCheckPoint, float distance, int raceLapCount, int raceLapIndex, int checkpointIndex, float elapsedTime, bool isLapFinished, bool isRaceFinished, int nextCheckpointIndex, bool willStartNewLap, bool willFinishRace, int farthestCheckpointCrossedIndex)
    {
      // Only crossings flagged as the next checkpoint are recorded, and only while writing and not
      // rewinding.
      if (IsWritingReplay && !_replayWriter.IsRewinding)
      {
        if (isNextCheckPoint)
        {
          _replayWriter.TryAddCheckpoint(checkpointIndex, distance);
        }
      }
      // Reuses one of the argument objects preallocated in Reset while the pool is not empty, and
      // allocates a new one otherwise. Each item returns to the pool after dispatch in
      // RaiseCheckpointCrossedEvents.
      var item = _checkpointCrossedEventArgsStack.Count > 0 ? _checkpointCrossedEventArgsStack.Dequeue() : new CheckpointCrossedEventArgs();
      // The time is the frame time minus elapsedTime: frame 500 at 0.02 s gives 10 s, and
      // elapsedTime 0.005 leaves 9.995 s.
      item.Time = _frameCount * FixedDeltaTime - elapsedTime;
      item.RaceLapCount = raceLapCount;
      item.RaceLapIndex = raceLapIndex;
      item.CheckpointIndex = checkpointIndex;
      item.IsLapFinished = isLapFinished;
      item.IsRaceFinished = isRaceFinished;
      item.NextCheckpointIndex = nextCheckpointIndex;
      item.WillStartNewLap = willStartNewLap;
      item.WillFinishRace = willFinishRace;
      item.FarthestCheckpointCrossedIndex = farthestCheckpointCrossedIndex;
      Checkpoint checkpoint;
      // Unknown checkpoint indices yield a default Plane; the analyzer must exist here.
      item.Checkpoint = RacingLineAnalyzer.TryGetCheckpoint(checkpointIndex, out checkpoint) ? checkpoint.Plane : new Plane();
      item.NextCheckpoint = RacingLineAnalyzer.TryGetCheckpoint(nextCheckpointIndex, out checkpoint) ? checkpoint.Plane : new Plane();
      item.FarthestCheckpoint = RacingLineAnalyzer.TryGetCheckpoint(farthestCheckpointCrossedIndex, out checkpoint) ? checkpoint.Plane : new Plane();
      // Only appended here; Update dispatches it later under the same lock.
      lock (_checkpointCrossedEventArgsLocker) _checkpointCrossedEventArgs.Add(item);
    }

    #endregion

    #region Description

    /// <summary>
    /// Returns the bytes produced by SerializeDescription, with the writer's header updated before
    /// the buffer is copied out so the header is part of the result.
    /// </summary>
    public byte[] GetCompressedDescriptionContent()
    {
      Serialization.Serialization.SetEnvironmentVariables();
      MemoryStream memoryStream = new MemoryStream();
      Serialization.SerializationWriter writer = new Serialization.SerializationWriter(memoryStream);
      SerializeDescription(writer);
      writer.UpdateHeader();
      byte[] compressedDescriptionContent = memoryStream.ToArray();
      memoryStream.Close();
      writer.Close();
      return compressedDescriptionContent;
    }

    protected virtual void SerializeDescription(Serialization.SerializationWriter writer)
    {
      // The field order here is the description format: DeserializeDescription and
      // DeserializeOutdatedDescription read the same sequence, so any change must be mirrored in
      // all three.
      writer.Write(_descriptionVersion);
      writer.Write(_activationTime);
      writer.Write(_deactivationTime);
      writer.Write((byte)_mode);
      writer.Write(_frequency);
      _engine.SerializeDescriptionRec(writer);
      writer.Write(_antiPitchCoefficient);
      writer.Write(_antiRollCoefficient);
      writer.Write(_startMass);
      writer.Write(_endMass);
      writer.WriteObject(_startInertiaTensorSize);
      writer.WriteObject(_endInertiaTensorSize);
      writer.WriteObject(_localBounds);
      writer.Write(_minVelocity);
      writer.Write(_startMaxVelocityInKmph);
      writer.Write(_endMaxVelocityInKmph);
      writer.Write((object[])_startStraightLineMotionData);
      writer.WriteObject(_startCurveMaxVelocityData);
      writer.WriteObject(_startSlopeMaxVelocityData);
      writer.Write((object[])_endStraightLineMotionData);
      writer.WriteObject(_endCurveMaxVelocityData);
      writer.WriteObject(_endSlopeMaxVelocityData);
      _brain.SerializeDescription(writer);
      writer.Write(_autoSteeringControlMaxPenaltyCoefficient);
      writer.Write(_stabilityAssistanceMaxPenaltyCoefficient);
      _brakingControl.SerializeDescription(writer);
      _steeringControl.SerializeDescription(writer);
      _startContext.SerializeDescription(writer);
      _normalContext.SerializeDescription(writer);
      _airContext.SerializeDescription(writer);
      _collisionInvolvingHeroContext.SerializeDescription(writer);
      _driftContext.SerializeDescription(writer);
    }

    public bool TryDeserializeDescription(byte[] compressedDescriptionContent, out bool isContentOutdated)
    {
      // Null or empty content counts as outdated and fails without touching any field.
      if (compressedDescriptionContent == null || compressedDescriptionContent.Length == 0)
      {
        isContentOutdated = true;
        return false;
      }
      Serialization.Serialization.SetEnvironmentVariables();
      byte[] buffer = compressedDescriptionContent;

      MemoryStream memoryStream = new MemoryStream(buffer);
      try
      {
        using (Serialization.SerializationReader reader = new Serialization.SerializationReader(memoryStream))
        {
          // The current format is tried first; any exception falls through to the outdated reader.
          DeserializeDescription(reader);
        }
        isContentOutdated = false;
      }
      catch (Exception exception)
      {
        Debug.LogWarning(String.Format("TryDeserializeDescription exception: {0}", exception));
        isContentOutdated = true;
        try
        {
          // A fresh stream over the same buffer restarts reading from the first byte.
          memoryStream = new MemoryStream(buffer);
          using (Serialization.SerializationReader reader = new Serialization.SerializationReader(memoryStream))
          {
            DeserializeOutdatedDescription(reader);
          }
        }
        catch
        {
          // If the outdated format fails too, the method returns false and
          // PostDeserializeDescription is not run.
          return false;
        }
      }
      memoryStream.Close();
      // Runs after either format succeeded, turning the loaded ranges and stored levels into the
      // live derived values.
      PostDeserializeDescription();
      return true;
    }

    protected virtual void DeserializeDescription(Serialization.SerializationReader reader)
    {
      _descriptionVersion = reader.ReadByte();
      _activationTime = reader.ReadSingle();
      _deactivationTime = reader.ReadSingle();
      _mode = (DynamicsMode)reader.ReadByte();
      // Assigned through the property, so the sub-step length and weight impulse are recomputed;
      // the other fields are assigned raw, and the levels are applied in
      // PostDeserializeDescription.
      Frequency = reader.ReadSingle();
      _engine.DeserializeDescriptionRec(reader);
      _antiPitchCoefficient = reader.ReadSingle();
      _antiRollCoefficient = reader.ReadSingle();
      _startMass = reader.ReadSingle();
      _endMass = reader.ReadSingle();
      _startInertiaTensorSize = (Vector3)reader.ReadObject();
      _endInertiaTensorSize = (Vector3)reader.ReadObject();
      _localBounds = (Bounds)reader.ReadObject();
      _minVelocity = reader.ReadSingle();
      _startMaxVelocityInKmph = reader.ReadSingle();
      _endMaxVelocityInKmph = reader.ReadSingle();
      _startStraightLineMotionData = reader.ReadObjectArray<LinearMotionData>();
      _startCurveMaxVelocityData = (AnimationCurve)reader.ReadObject();
      _startSlopeMaxVelocityData = (AnimationCurve)reader.ReadObject();
      _endStraightLineMotionData = reader.ReadObjectArray<LinearMotionData>();
      _endCurveMaxVelocityData = (AnimationCurve)reader.ReadObject();
      _endSlopeMaxVelocityData = (AnimationCurve)reader.ReadObject();
      _brain.DeserializeDescription(reader);
      _autoSteeringControlMaxPenaltyCoefficient = reader.ReadSingle();
      _stabilityAssistanceMaxPenaltyCoefficient = reader.ReadSingle();
      _brakingControl.DeserializeDescription(reader);
      _steeringControl.DeserializeDescription(reader);
      _startContext.DeserializeDescription(reader);
      _normalContext.DeserializeDescription(reader);
      _airContext.DeserializeDescription(reader);
      _collisionInvolvingHeroContext.DeserializeDescription(reader);
      _driftContext.DeserializeDescription(reader);
    }

    protected virtual void DeserializeOutdatedDescription(Serialization.SerializationReader reader)
    {
      // Same field layout as the current reader; the difference lies only in the sub-objects'
      // outdated readers.
      _descriptionVersion = reader.ReadByte();
      _activationTime = reader.ReadSingle();
      _deactivationTime = reader.ReadSingle();
      _mode = (DynamicsMode)reader.ReadByte();
      Frequency = reader.ReadSingle();
      _engine.DeserializeOutdatedDescriptionRec(reader);
      _antiPitchCoefficient = reader.ReadSingle();
      _antiRollCoefficient = reader.ReadSingle();
      _startMass = reader.ReadSingle();
      _endMass = reader.ReadSingle();
      _startInertiaTensorSize = (Vector3)reader.ReadObject();
      _endInertiaTensorSize = (Vector3)reader.ReadObject();
      _localBounds = (Bounds)reader.ReadObject();
      _minVelocity = reader.ReadSingle();
      _startMaxVelocityInKmph = reader.ReadSingle();
      _endMaxVelocityInKmph = reader.ReadSingle();
      _startStraightLineMotionData = reader.ReadObjectArray<LinearMotionData>();
      _startCurveMaxVelocityData = (AnimationCurve)reader.ReadObject();
      _startSlopeMaxVelocityData = (AnimationCurve)reader.ReadObject();
      _endStraightLineMotionData = reader.ReadObjectArray<LinearMotionData>();
      _endCurveMaxVelocityData = (AnimationCurve)reader.ReadObject();
      _endSlopeMaxVelocityData = (AnimationCurve)reader.ReadObject();
      _brain.DeserializeOutdatedDescription(reader);
      _autoSteeringControlMaxPenaltyCoefficient = reader.ReadSingle();
      _stabilityAssistanceMaxPenaltyCoefficient = reader.ReadSingle();
      _brakingControl.DeserializeOutdatedDescription(reader);
      _steeringControl.DeserializeOutdatedDescription(reader);
      _startContext.DeserializeOutdatedDescription(reader);
      _normalContext.DeserializeOutdatedDescription(reader);
      _airContext.DeserializeOutdatedDescription(reader);
      _collisionInvolvingHeroContext.DeserializeOutdatedDescription(reader);
      _driftContext.DeserializeOutdatedDescription(reader);
    }

    public virtual void PostDeserializeDescription()
    {
      // Reapplying the stored levels derives the live values from the newly read ranges: mass
      // level 0.5 between 1000 and 1400 kg gives 1200 kg.
      MassLevel = _massLevel;
      InertiaTensorSizeLevel = _inertiaTensorSizeLevel;
      MaxVelocityLevel = _maxVelocityLevel;
      _engine.PostDeserializeDescriptionRec();
      _brain.PostDeserializeDescription();
      _brakingControl.PostDeserializeDescription();
      _steeringControl.PostDeserializeDescription();
      _startContext.PostDeserializeDescription();
      _normalContext.PostDeserializeDescription();
      _airContext.PostDeserializeDescription();
      _collisionInvolvingHeroContext.PostDeserializeDescription();
      _driftContext.PostDeserializeDescription();
    }

    #endregion

    #region Initialization

    internal virtual void OnDestroy()
    {
      // Teardown begins by nulling the stopwatch, which is what IsDestroyed reports.
      _timer = null;

      // Flags
      _flags = null;

      // ReplayWriter
      TryStopWritingReplay();
      // The writer was stopped and disposed by TryStopWritingReplay before the reference is
      // dropped.
      _replayWriter = null;

      // ReplayReader
      TryDisposeReplayReader();

      // MeshColliderToMaterial
      _meshColliderToMaterial = null;

      // Collider
      if (_collider != null)
      {
        _collider.Destroy();
        _collider = null;
      }

      // Owner
      _transform = null;

      if (_rigidbody != null)
      {
        // Removing the map entry stops TryGetInstance from returning this instance after teardown.
        InstanceByRigidbody.Remove(_rigidbody);
        _rigidbody = null;
      }

      // Engine
      if (_engine != null)
      {
        _engine.DestroyRec();
        _engine = null;
      }

      // Clutch
      _clutch = null;

      // GearBox
      _gearBox = null;

      // InitialMotion
      _initialMotion = null;

      // LowPassFilters
      if (_velocityFilter != null)
      {
        _velocityFilter.Destroy();
        _velocityFilter = null;
      }
      if (_angularVelocityFilter != null)
      {
        _angularVelocityFilter.Destroy();
        _angularVelocityFilter = null;
      }
      if (_positionFilter != null)
      {
        _positionFilter.Destroy();
        _positionFilter = null;
      }

      // DynamicSettings
      if (_dynamicSettings != null)
      {
        _dynamicSettings.Destroy();
        _dynamicSettings = null;
      }

      // StartStraightLineMotionData
      if (_startStraightLineMotionData != null)
      {
        foreach (LinearMotionData motionData in _startStraightLineMotionData)
        {
          motionData.Destroy();
        }
        _startStraightLineMotionData = null;
      }

      // StartCurveMaxVelocityData
      _startCurveMaxVelocityData = null;

      // StartSlopeMaxVelocityData
      _startSlopeMaxVelocityData = null;

      // EndStraightLineMotionData
      if (_endStraightLineMotionData != null)
      {
        foreach (LinearMotionData motionData in _endStraightLineMotionData)
        {
          motionData.Destroy();
        }
        _endStraightLineMotionData = null;
      }

      // EndCurveMaxVelocityData
      _endCurveMaxVelocityData = null;

      // EndSlopeMaxVelocityData
      _endSlopeMaxVelocityData = null;

      // Brain
      if (_brain != null)
      {
        _brain.Destroy();
        _brain = null;
      }

      // Input
      _inputs = null;

      // BrakingControl
      if (_brakingControl != null)
      {
        _brakingControl.Destroy();
        _brakingControl = null;
      }

      // SteeringControl
      if (_steeringControl != null)
      {
        _steeringControl.Destroy();
        _steeringControl = null;
      }

      // Contexts
      _previousContext = null;
      _currentContext = null;

      if (_normalContext != null)
      {
        _normalContext.Destroy();
        _normalContext = null;
      }

      if (_airContext != null)
      {
        _airContext.Destroy();
        _airContext = null;
      }

      if (_collisionInvolvingHeroContext != null)
      {
        _collisionInvolvingHeroContext.Destroy();
        _collisionInvolvingHeroContext = null;
      }

      if (_driftContext != null)
      {
        _driftContext.Destroy();
        _driftContext = null;
      }

      if (_rollingStartContext != null)
      {
        _rollingStartContext.Destroy();
        _rollingStartContext = null;
      }

      // RewinderUserData
      if (_rewinderUserData != null)
      {
        _rewinderUserData.Clear();
        _rewinderUserData = null;
      }

      // FxEvents
      if (_aeroEventArgs != null)
      {
        _aeroEventArgs.Destroy();
        _aeroEventArgs = null;
      }


      if (_checkpointCrossedEventArgsStack != null)
      {
        _checkpointCrossedEventArgsStack.Clear();
        _checkpointCrossedEventArgsStack = null;
      }
      if (_checkpointCrossedEventArgs != null)
      {
        _checkpointCrossedEventArgs.Clear();
        _checkpointCrossedEventArgs = null;
      }


      _opponentRaceDataArray = null;
      _heroRaceData = null;
      _lateralOpponentRaceData = null;
      _frontOpponentRaceData = null;
      _heroLateralOpponentRaceData = null;
      _heroFrontOpponentRaceData = null;
    }

    #region Validity

    internal bool IsDriveTrainValidRec()
    {
      return _engine.IsValidRec();
    }

    #endregion

    #region Reset

    internal virtual void Reset()
    {
      // Each call appends this instance again, adding sizeof(float) + sizeof(bool) = 5 to the
      // rewinder buffer size.
      AddRewinderUserData(this);

      _transform = transform;
      _rigidbody = GetComponent<Rigidbody>();
      // Only the first Dynamics registered for a rigidbody is kept.
      if (!InstanceByRigidbody.ContainsKey(_rigidbody))
      {
        InstanceByRigidbody.Add(_rigidbody, this);
      }

      _engine = new Engine(this);
      _clutch = new Clutch(this);
      _gearBox = new GearBox(this);
      _brain = new Brain(this);
      _brakingControl = new BrakingControl(this);
      _steeringControl = new SteeringControl(this);
      _normalContext = new NormalContext(this);
      _airContext = new AirContext(this);
      _collisionInvolvingHeroContext = new CollisionInvolvingHeroContext(this);
      _driftContext = new DriftContext(this);

      // The pool and pending list exist from Reset on, so RaiseCheckpointCrossedEvent and _Start
      // need Reset to have run.
      _checkpointCrossedEventArgsStack = new Queue<CheckpointCrossedEventArgs>();
      for (int i = 0; i < CheckpointCrossedEventArgsStackSize; i++)
      {
        _checkpointCrossedEventArgsStack.Enqueue(new CheckpointCrossedEventArgs());
      }
      _checkpointCrossedEventArgs = new List<CheckpointCrossedEventArgs>(CheckpointCrossedEventArgsStackSize);
    }

    public virtual void Initialize(bool isColliderSimplified)
    {
      // The base only marks the flag; the collider argument is left to overrides.
      IsInitialized = true;
    }

    internal virtual void SetDynamicSettings(DynamicSettings settings)
    {
      // Level, mass level and inertia size level come from the settings; the max velocity level is
      // not touched here.
      _levelCoefficient = settings.Level;
      MassLevel = settings.MassLevel;
      InertiaTensorSizeLevel = settings.InertiaTensorSizeLevel;

      _engine.SetDynamicSettings(settings);
      _gearBox.SetDynamicSettings(settings);

      _aeroEventArgs.DampingLevel = settings.AeroDampingLevel;
      _aeroEventArgs.LateralDampingLevel = settings.AeroLateralDampingLevel;
      _aeroEventArgs.LoadLevel = settings.AeroLoadLevel;
      _aeroEventArgs.GroundLoadLevel = settings.AeroGroundLoadLevel;
    }

    internal void AddDynamicSettingsLevel(float additionalDynamicSettingsLevel)
    {
      // The scratch copy receives the extra level, so _dynamicSettings keeps its base values and a
      // later LevelCoefficient or DynamicSettings assignment starts from them.
      _otherDynamicSettings.Set(_dynamicSettings);
      _otherDynamicSettings.Add(additionalDynamicSettingsLevel);
      SetDynamicSettings(_otherDynamicSettings);
    }

    public LevelingDataRange GetLevelingDataRange()
    {
      // A new range object is filled by UpdateLevelingDataRange, which overrides extend with their
      // own ranges.
      LevelingDataRange levelingDataRange = new LevelingDataRange();
      UpdateLevelingDataRange(levelingDataRange);
      return levelingDataRange;
    }

    protected virtual void UpdateLevelingDataRange(LevelingDataRange levelingDataRange)
    {
      levelingDataRange.StartMass = _startMass;
      levelingDataRange.EndMass = _endMass;
      levelingDataRange.StartInertiaTensorSize = _startInertiaTensorSize;
      levelingDataRange.EndInertiaTensorSize = _endInertiaTensorSize;

      _engine.UpdateLevelingDataRange(levelingDataRange);
      _gearBox.UpdateLevelingDataRange(levelingDataRange);
    }

    internal virtual float[] ComputeAeroLoadsInKg(float[] velocitiesInKmph)
    {
      // Base vehicles report no aero table.
      return null;
    }

    #endregion

    #region Loop

    #region Awake

    internal virtual void Awake()
    {
      // Reset runs only when the control objects are missing.
      if (_brakingControl == null || _steeringControl == null)
      {
        Reset();
      }

      TryRaiseEvent(EventType.Awake);
    }

    #endregion

    #region Start

    protected virtual void _Start()
    {
      // FixedDeltaTime must already be set: 0.02 gives 50 Hz and a 0.02 s sub-step.
      Frequency = 1f / FixedDeltaTime;
      // Resets the scale to 1, which also writes FixedDeltaTime back into Unity's fixed delta
      // time.
      TimeScale = 1f;
      _elapsedTime = 0f;
      _totalElapsedTime = 0;
      _timer.Start();
      _fixedUpdateTime = _timer.ElapsedMilliseconds;
      // A run starts locked and deactivated; UpdateMotionLockedState later unlocks it into
      // Activation.
      IsMotionLocked = true;
      IsStateLocked = false;
      State = DynamicsState.Deactivated;
      IsJumping = false;
      IsLanding = false;
      _collider.Start();
      // Gravity is added internally by PostSimulateStep through the weight impulse, so PhysX must
      // not add it as well.
      _rigidbody.useGravity = false;
      _rigidbody.collisionDetectionMode = CollisionDetectionMode.Discrete;
      _rigidbody.interpolation = RigidbodyInterpolation.None;
      _engine.StartRec();
      _brakingControl.Start();
      _engine.PedalPosition = 0f;
      _steeringControl.Start();
      _previousContext = null;
      _currentContext = null;
      _frameCount = 0f;
      // Material bounciness and friction are zeroed on every collider.
      BouncinessCoefficient = 0f;
      FrictionCoefficient = 0f;
      _brain.TryUpdateDynamicSettings();
      _brain.Start();
      // The start context stays off until the host clears this flag.
      IsStartContextDisabled = true;
      _startContext.Start();
      _normalContext.Start();
      _airContext.Start();
      _collisionInvolvingHeroContext.Start();
      _driftContext.Start();

      // The normal context owns the vehicle at the start of a run.
      _currentContext = _normalContext;

      _aeroEventArgs.Clear();
      // Pending checkpoint events from a previous run are discarded.
      _checkpointCrossedEventArgs.Clear();
    }

    internal void Start()
    {
      lock (_fixedUpdateLocker) _Start();
    }

    #endregion

    #region Restart

    protected virtual void _Restart()
    {
      _elapsedTime = 0f;
      _totalElapsedTime = 0;
      // Unlike _Start, the stopwatch is zeroed, the initial motion is reapplied, and the filters
      // and distance are cleared; frequency, time scale, materials and the start context are left
      // as they were.
      _timer.Reset();
      _timer.Start();
      _fixedUpdateTime = _timer.ElapsedMilliseconds;
      IsMotionLocked = true;
      IsStateLocked = false;
      State = DynamicsState.Deactivated;
      IsJumping = false;
      IsLanding = false;
      _collider.Start();
      _rigidbody.useGravity = false;
      _engine.StartRec();
      _brakingControl.Start();
      _engine.PedalPosition = 0f;
      _steeringControl.Start();
      _previousContext = null;
      _currentContext = null;
      _frameCount = 0f;
      TryApplyInitialMotion();
      ClearVelocityFilters();
      _distance = 0f;
      // Uses the validity from before this restart; IsMotionValid is recomputed only at the end.
      TryUpdatePhysXMotion(true);
      _brain.Start();
      _normalContext.Start();
      _airContext.Start();
      _collisionInvolvingHeroContext.Start();
      _driftContext.Start();

      _aeroEventArgs.Clear();
      _checkpointCrossedEventArgs.Clear();


      var motion = Motion;
      // The current state is captured into Motion to decide whether the restored motion is valid.
      SaveMotion(motion);
      IsMotionValid = motion.IsValid();
    }

    public virtual void Restart()
    {
      lock (_fixedUpdateLocker) _Restart();
    }

    #endregion

    #region Pause

    public void GamePaused()
    {
      if (!IsGamePaused)
      {
        lock (_fixedUpdateLocker)
        {
          IsGamePaused = true;

          // PhysX velocity is zeroed and the transform set to the internal pose before the body
          // turns kinematic, so PhysX leaves it in place while paused.
          ClearPhysXVelocity();
          _transform.position = Position;
          _transform.rotation = Rotation;

          _rigidbody.isKinematic = true;
          // Stopping the stopwatch freezes the sub-step gap that GetTime adds.
          _timer.Stop();
        }
      }
    }

    public void GameResumed()
    {
      if (IsGamePaused)
      {
        lock (_fixedUpdateLocker)
        {
          _rigidbody.isKinematic = false;
          // PhysX receives the internal motion again with a forced transform.
          TryUpdatePhysXMotion(true);

          IsGamePaused = false;

          _timer.Start();
          // Restamping makes the gap measured by GetTime restart at zero.
          _fixedUpdateTime = _timer.ElapsedMilliseconds;
        }
      }
    }

    #endregion

    #region Collisions

    internal void OnCollisionEnter(Collision collision)
    {
      // Collision callbacks take the lock because a thread-pool fixed update may be running.
      lock (_fixedUpdateLocker) _collider.OnCollisionEnter(collision);
    }

    internal void OnCollisionStay(Collision collision)
    {
      lock (_fixedUpdateLocker) _collider.OnCollisionStay(collision);
    }

    internal void OnCollisionExit(Collision collision)
    {
      lock (_fixedUpdateLocker) _collider.OnCollisionExit(collision);
    }

    #endregion

    #region Stop

    protected virtual void _Stop()
    {
      IsMotionValid = false;
      TryRaiseEvent(EventType.Stop);
    }

    public void Stop()
    {
      lock (_fixedUpdateLocker) _Stop();
    }

    #endregion

    #region Update

    private void RaiseCheckpointCrossedEvents()
    {
      // Without subscribers the pending events are kept and the pool is not refilled.
      EventHandler<CheckpointCrossedEventArgs> checkpointCrossedEvent = _checkpointCrossedEventHandler;
      if (checkpointCrossedEvent != null)
      {
        lock (_checkpointCrossedEventArgsLocker)
        {
          for (int i = 0; i < _checkpointCrossedEventArgs.Count; i++)
          {
            CheckpointCrossedEventArgs eventArg = _checkpointCrossedEventArgs[i];
            try
            {
              // Each handler runs under the lock; exceptions are logged and the argument object
              // still returns to the pool.
              checkpointCrossedEvent.Invoke(this, eventArg);
            }
            catch (Exception exception)
            {
              Debug.LogWarning(String.Format("RaiseCheckpointCrossedEvents exception: {0}", exception));
            }
            _checkpointCrossedEventArgsStack.Enqueue(eventArg);
          }
          _checkpointCrossedEventArgs.Clear();
        }
      }
    }

    protected virtual void _Update()
    {
      // Nothing is reconciled while paused or with an invalid motion; previous velocities and
      // filters keep their values.
      if (IsGamePaused || !IsMotionValid)
      {
        return;
      }

      // Per rendered frame, unlike the scaled fixed step used by the simulation.
      float deltaTime = UnityEngine.Time.deltaTime;

      // Change made by the fixed updates since the last rendered frame; UpdateVelocityFromPhysX
      // may trim it before the acceleration is derived.
      _deltaVelocity = _velocity - _previousVelocity;
      _deltaAngularVelocity = _angularVelocity - _previousAngularVelocity;

      if (IsMotionInitialized && !HasDataExtracted)
      {
        if (!IsMotionLocked)
        {
          // Checkpoint events are dispatched only while motion is unlocked; while locked they keep
          // accumulating.
          RaiseCheckpointCrossedEvents();
        }

        if (IsRewinding)
        {
          // Engine FX keep running during a rewind.
          if (AreFxEventsRaised)
          {
            _engine.UpdateRec(deltaTime);
          }

          if (HasPhysXCollision)
          {
            // With PhysX collisions the internal pose follows the rigidbody.
            SetTransform(_rigidbody.position, _rigidbody.rotation);
            OnGameObjectTransformUpdated();
          }

          // PhysX velocity is zeroed and the rigidbody is moved to the internal pose with
          // MovePosition and MoveRotation.
          ClearPhysXVelocity();
          UpdatePhysXTransform(false);
        }
        else
        {
          bool isMotionAppliedToPhysX;
          // The collider reports whether it already applied the motion to PhysX.
          _collider.Update(out isMotionAppliedToPhysX);

          if (AreFxEventsRaised)
          {
            _engine.UpdateRec(deltaTime);

            // Aero FX carry the absolute forward speed in km/h.
            _aeroEventArgs.AbsVelocityInKmph = Mathf.Abs(LongitudinalVelocity) * Constants.MpsToKmph;
            TryRaiseFxEvent(_aeroEventArgs);
          }

          if (IsReadingReplay)
          {
            // During replay playback PhysX follows the internal motion.
            TryUpdatePhysXMotion(false);
          }
          else
          {
            // Only when colliding, active and not already handled by the collider is the velocity
            // change PhysX produced merged into the internal velocity.
            if (_collider.IsColliding && IsActive && !isMotionAppliedToPhysX)
            {
              UpdateVelocityFromPhysX();
            }

            // The merged velocity goes back to PhysX and the internal pose is read from the
            // rigidbody, so the rigidbody's position is authoritative after each rendered frame.
            TryUpdatePhysXVelocity();
            SetTransform(_rigidbody.position, _rigidbody.rotation);
            OnGameObjectTransformUpdated();
          }
        }
      }
      else if (IsMotionAppliedToPhysX)
      {
        // Without simulation, motion can still be pushed to PhysX when IsMotionAppliedToPhysX is
        // set.
        TryUpdatePhysXMotion(false);
      }

      // Accelerations use the possibly trimmed deltas, then the current velocities become the
      // previous ones for the next frame.
      _acceleration = _deltaVelocity / deltaTime;
      _previousVelocity = _velocity;

      _angularAcceleration = _deltaAngularVelocity / deltaTime;
      _previousAngularVelocity = _angularVelocity;

      // The filters receive this frame's velocity, angular velocity and position with the frame
      // delta.
      _velocityFilter.AddValue(_velocity, deltaTime);
      _angularVelocityFilter.AddValue(_angularVelocity, deltaTime);
      _positionFilter.AddValue(_position, deltaTime);
    }

    internal void Update()
    {
      lock (_fixedUpdateLocker) _Update();
    }

    #endregion

    #region LateUpdate

    internal void LateUpdate()
    {
      // Not locked, unlike Update.
      _collider.LateUpdate();
    }

    #endregion

    internal void UpdateMotionLockedState()
    {
      IsMotionLockedPreviousUpdate = IsMotionLocked;

      // A pending change is applied once: locking goes straight to Deactivated, unlocking enters
      // Activation and waits ActivationTime. State changes are ignored while IsStateLocked, but
      // the lock flag still changes.
      if (IsMotionLockedNextUpdate != IsMotionLocked)
      {
        if (IsMotionLockedNextUpdate)
        {
          State = DynamicsState.Deactivated;
        }
        else
        {
          State = DynamicsState.Activation;
        }

        IsMotionLocked = IsMotionLockedNextUpdate;
      }
    }

    private void UpdateControls(float deltaTime)
    {
      // Controls default to zero when neither the brain nor the inputs provide them.
      float enginePedalPosition = 0f;
      float handBrakePosition = 0f;
      float brakingControlPedalPosition = 0f;
      float steeringControlPosition = 0f;

      // Priority: automatic mode, then a finished race, both fully brain-driven; then human inputs
      // adjusted by the aids; raw inputs only when the brain update fails. Each condition calls
      // TryUpdateControls, so a failing automatic update is followed by another brain update in
      // the same call.
      if (IsAutomatic && _brain.TryUpdateControls(1f, true, deltaTime))
      {
        enginePedalPosition = _brain.EnginePedalPosition;
        handBrakePosition = _brain.HandBrakePosition;
        brakingControlPedalPosition = _brain.BrakingControlPedalPosition;
        steeringControlPosition = _brain.SteeringControlPosition;
      }
      else if (IsRaceFinished && _brain.TryUpdateControls(1f, false, deltaTime))
      {
        enginePedalPosition = _brain.EnginePedalPosition;
        handBrakePosition = _brain.HandBrakePosition;
        brakingControlPedalPosition = _brain.BrakingControlPedalPosition;
        steeringControlPosition = _brain.SteeringControlPosition;
      }
      else if (_brain.TryUpdateControls(1f, false, deltaTime))
      {
        if (_inputs != null)
        {
          enginePedalPosition = _inputs.GetEnginePedalPosition();
          brakingControlPedalPosition = _inputs.GetBrakingControlPedalPosition();
          handBrakePosition = _inputs.GetHandBrakePosition();
          steeringControlPosition = _inputs.GetSteeringControlPosition();
        }

        // Before a start-context race start, while motion is locked and the engine is not manually
        // driven, brain pedals replace the inputs; steering and hand brake stay manual.
        if (IsStartContextDisabled && IsMotionLocked && (_inputs == null || _inputs.IsEngineAutomaticallyControlled()))
        {
          enginePedalPosition = _brain.EnginePedalPosition;
          brakingControlPedalPosition = _brain.BrakingControlPedalPosition;
        }
        else if (IsBrainEnabled && (IsMovingVerySlowly || !RacingLineAnalyzer.IsOnWrongWay))
        {
          // The aids apply when the brain is enabled and the vehicle is either nearly stopped or
          // not on the wrong way. Auto velocity takes precedence over auto braking.
          if (HasAutoVelocity)
          {
            // Auto velocity only raises the pedals: input 0.2, brain 0.8 and strength 0.5 give
            // max(0.2, 0.5) = 0.5.
            enginePedalPosition = Mathf.Max(enginePedalPosition, Common.Utils.Lerp(enginePedalPosition, _brain.EnginePedalPosition, _autoVelocityCoefficient));

            brakingControlPedalPosition = Mathf.Max(brakingControlPedalPosition, Common.Utils.Lerp(brakingControlPedalPosition, _brain.BrakingControlPedalPosition, _autoVelocityCoefficient));
          }
          else if (HasAutoBraking)
          {
            // Auto braking can only lower the throttle and raise the brake: throttle 1, brain 0.3
            // and strength 0.5 give 0.65.
            enginePedalPosition = Mathf.Min(enginePedalPosition, Common.Utils.Lerp(enginePedalPosition, _brain.EnginePedalPosition, _autoBrakingCoefficient));
            brakingControlPedalPosition = Mathf.Max(brakingControlPedalPosition, Common.Utils.Lerp(brakingControlPedalPosition, _brain.BrakingControlPedalPosition, _autoBrakingCoefficient));
          }

          // Steering assistance applies only when the driver already steers, in the same direction
          // as the brain.
          if (HasAutoSteeringControl && steeringControlPosition != 0f && Mathf.Sign(steeringControlPosition) == Mathf.Sign(_brain.SteeringControlPosition))
          {
            // Strength 0 to 1 maps to a blend of at most 0.125: at full strength, input 0.4 and
            // brain 0.8 give 0.45.
            float autoSteeringControlCoefficient = Common.Utils.ClampedIntervalLerp(_autoSteeringControlCoefficient, 0f, 1f, 0f, 0.125f);
            steeringControlPosition = Common.Utils.Lerp(steeringControlPosition, _brain.SteeringControlPosition, autoSteeringControlCoefficient);

            // Assisted steering costs throttle by the penalty coefficient.
            enginePedalPosition *= 1f - AutoSteeringControlPenaltyCoefficient;
          }
        }
      }
      else if (_inputs != null)
      {
        enginePedalPosition = _inputs.GetEnginePedalPosition();
        brakingControlPedalPosition = _inputs.GetBrakingControlPedalPosition();
        handBrakePosition = _inputs.GetHandBrakePosition();
        steeringControlPosition = _inputs.GetSteeringControlPosition();
      }

      // Inputs can cut the engine; no inputs means enabled.
      _engine.PedalPosition = _inputs == null || _inputs.IsEngineEnabled() ? enginePedalPosition : 0f;

      _brakingControl.HandBrakePosition = handBrakePosition;
      // Locked motion holds the brake fully on, unless the inputs disable braking, which forces 0.
      _brakingControl.PedalPosition = _inputs == null || _inputs.IsBrakingControlEnabled() ? (IsMotionLocked ? 1f : brakingControlPedalPosition) : 0f;

      // Reversal flips the sign before quantization onto the replay steering scale.
      SetSteeringControlPosition(_isSteeringControlReversed ? -steeringControlPosition : steeringControlPosition);
    }

    private void ReplayFixedUpdate(float deltaTime, float deltaFrameCount = 1f)
    {
      try
      {
        // Reads up to this frame count. A determinist replay then resimulates from the restored
        // inputs, optionally recording into a writer at the same time.
        _replayReader.TryRead(deltaFrameCount);

        if (IsReadingDeterministReplay)
        {
          if (IsWritingReplay)
          {
            _replayWriter.TryWrite(deltaFrameCount);
          }

          Simulate(deltaTime);
        }
        else if (IsReadingKeyframeReplay)
        {
          // Keyframe replays take the pose from the replay and only update the braking and
          // steering controls.
          PostReadKeyframe(deltaTime);
        }
        // The frame count follows the reader.
        _frameCount = _replayReader.FrameCount;
      }
      catch (Exception exception)
      {
        // Errors are logged and the fixed update carries on.
        Debug.LogWarning(String.Format("ReplayFixedUpdate exception: {0}", exception));
      }
    }

    /// <summary>
    /// The fixed update.
    /// </summary>
    private void _FixedUpdate()
    {
      // Applied before the pause check, so a pending lock change takes effect even on fixed
      // updates that do nothing else.
      UpdateMotionLockedState();

      if (IsGamePaused || !IsMotionValid)
      {
        return;
      }

      // A hidden vehicle that finished its race skips simulation and collider work but still
      // counts frames.
      bool isVisibleOrNotRaceFinished = IsVisible || !IsRaceFinished;
      // Scaled step: FixedDeltaTime 0.02 at scale 0.5 gives 0.01 s.
      float deltaTime = ScaledFixedDeltaTime;

      if (IsMotionInitialized && !HasDataExtracted && !IsRewinding)
      {
        bool isTimeShifting = IsTimeLocked;

        if (!isTimeShifting)
        {
          _totalElapsedTime += deltaTime;
          // Frame count in unscaled units: 1.0 scaled second over 0.02 gives 50, and at scale 0.5
          // each fixed update adds half a frame.
          _frameCount = _totalElapsedTime / FixedDeltaTime;
        }

        if (isVisibleOrNotRaceFinished)
        {
          TryUpdateOpponentsData();
          _collider.PreSimulate(deltaTime);
        }


        // 0.01 / 0.02 = 0.5 in that example, the amount the replay objects advance per call.
        float deltaFrameCount = deltaTime / FixedDeltaTime;

        if (IsReadingReplay)
        {
          ReplayFixedUpdate(deltaTime, deltaFrameCount);
        }
        else
        {
          if (HasReplayReader)
          {
            // A reader that is not playing still advances its rewinder.
            _replayReader.UpdateRewinder(deltaFrameCount);
          }

          // Controls are not sampled while a rolling start context is active, so the previous
          // positions stay in force.
          if (!IsRollingStartContextActive)
          {
            UpdateControls(deltaTime);
          }

          if (IsWritingReplay)
          {
            // The frame is recorded before simulating, and the frame count follows the writer.
            _replayWriter.TryWrite(deltaFrameCount);
            _frameCount = _replayWriter.FrameCount;
          }

          if (isVisibleOrNotRaceFinished)
          {
            Simulate(deltaTime);
          }
        }

        if (isVisibleOrNotRaceFinished)
        {
          _collider.PostSimulate(deltaTime);
        }

        if (!isTimeShifting)
        {
          // Stamps the real time of the last simulated fixed update for GetTime; skipped while
          // time is locked.
          _fixedUpdateTime = _timer.ElapsedMilliseconds;
        }

        if (isVisibleOrNotRaceFinished)
        {
          // Raised only when the vehicle actually simulated; FixedUpdate below is raised on every
          // pass that got past the pause check.
          TryRaiseEvent(EventType.ValidFixedUpdate);
        }
      }
      else if (IsRewinding)
      {
        // During a rewind only the brain's control positions advance.
        _brain.ForceUpdateControlPositions(deltaTime);
      }

      TryRaiseEvent(EventType.FixedUpdate);
    }

    internal void FixedUpdate()
    {
      // Only simplified, initialized vehicles go to the thread pool; the call then returns before
      // the work runs, and the lock orders it against Update and the other locked calls.
      if (IsMultiThreaded && IsMotionInitialized && IsSimulationSimplified)
      {
        ThreadPool.QueueUserWorkItem(_fixedUpdateCallback);
      }
      else
      {
        _FixedUpdate();
      }
    }

    #endregion

    #region Simulate

    /// <summary>
    /// Same stepping as Simulate without the brain hooks and Pre/PostSimulate events;
    /// InitializeTransform uses it to settle a vehicle.
    /// </summary>
    private void SimulateInitialization(float deltaTime)
    {
      // PreSimulate
      PreSimulate(deltaTime);

      // Simulate
      _elapsedTime += deltaTime;
      // Sub-steps run until the time budget is spent and the overshoot is carried: a 0.02 s step
      // with 0.03 s runs two steps and leaves -0.01, so the next 0.03 s runs one.
      while (_elapsedTime > 0f)
      {
        PreSimulateStep(_timeStep);
        SimulateStep(_timeStep);
        PostSimulateStep(_timeStep);

        _elapsedTime -= _timeStep;
      }

      // PostSimulate
      PostSimulate(deltaTime);
    }

    internal void Simulate()
    {
      if (IsMotionInitialized)
      {
        // Advances exactly one sub-step's worth of time.
        Simulate(_timeStep);
      }
    }

    private void Simulate(float deltaTime)
    {
      // PreSimulate
      PreSimulate(deltaTime);
      // Same loop as SimulateInitialization plus the brain hooks and the PreSimulate and
      // PostSimulate events.
      _brain.PreSimulate(deltaTime);
      TryRaiseEvent(EventType.PreSimulate);

      // Simulate
      _elapsedTime += deltaTime;
      while (_elapsedTime > 0f)
      {
        PreSimulateStep(_timeStep);
        SimulateStep(_timeStep);
        PostSimulateStep(_timeStep);

        _elapsedTime -= _timeStep;
      }

      // PostSimulate
      PostSimulate(deltaTime);
      _brain.PostSimulate(deltaTime);
      TryRaiseEvent(EventType.PostSimulate);
    }

    protected virtual void PreSimulate(float deltaTime)
    {
      _engine.PreSimulate(deltaTime);
    }

    protected virtual void PreSimulateStep(float deltaTime)
    {
      // Squared comparisons: 2 m/s means the squared speed is at most 4.
      IsMovingSlowly = IsSlowerThan(2f);
      IsMovingVerySlowly = IsSlowerThan(0.1f);

      // State timers advance by the sub-step before the controls and engine update.
      UpdateState(deltaTime);

      _brakingControl.Update(deltaTime);
      _steeringControl.Update(deltaTime);
      _engine.Update(deltaTime);
    }

    protected virtual void SimulateStep(float deltaTime)
    {
      // A context being phased out keeps simulating alongside the new one until it reports
      // disabled.
      TrySimulatePreviousContext(deltaTime);

      if (IsActive)
      {
        // Normal and air contexts compete for _currentContext each sub-step; each is simulated
        // when it became current this step or is still active.
        if (IsActiveContext(_normalContext))
        {
          _normalContext.Simulate(deltaTime);
        }

        if (IsActiveContext(_airContext))
        {
          _airContext.Simulate(deltaTime);
        }

        // Collision and drift contexts run on top of the current context whenever they activate or
        // are active.
        if (_collisionInvolvingHeroContext.TryActivate() || _collisionInvolvingHeroContext.IsActive)
        {
          _collisionInvolvingHeroContext.Simulate(deltaTime);
        }

        if (_driftContext.TryActivate() || _driftContext.IsActive)
        {
          _driftContext.Simulate(deltaTime);
        }

        // The start context runs once the host enables it (IsStartContextDisabled is set at Start).
        if (!IsStartContextDisabled && (_startContext.TryActivate() || _startContext.IsActive))
        {
          _startContext.Simulate(deltaTime);
        }
      }

      // The rolling start context runs even when the vehicle is deactivated.
      if (_rollingStartContext != null)
      {
        if (_rollingStartContext.TryActivate() || _rollingStartContext.IsActive)
        {
          _rollingStartContext.Simulate(deltaTime);
        }
      }
    }

    protected virtual void PostSimulateStep(float deltaTime)
    {
      if (IsActive)
      {
        // Gravity as a per-step impulse: 1000 kg at 0.02 s gives (0, -196.2, 0) N·s, a velocity
        // change of -0.196 m/s.
        AddImpulse(_weightImpulse);
      }
    }

    protected virtual void PostSimulate(float deltaTime)
    {
      // Damping and the longitudinal velocity clamp run once per call with the full call delta,
      // not per sub-step.
      ApplyExtraDampingCoefficient(deltaTime);

      if (IsDeactivated)
      {
        // Deactivated vehicles end every call at rest.
        Velocity = Vector3.zero;
        AngularVelocity = Vector3.zero;
      }
      else
      {
        // Explicit Euler over the whole call delta.
        Position += Velocity * deltaTime;

        float angularVelocityNorm = AngularVelocity.magnitude;
        // Near-zero spin is skipped, avoiding a division by a tiny norm.
        if (angularVelocityNorm > Mathf.Epsilon)
        {
          float angle = angularVelocityNorm * deltaTime;
          Vector3 axis = AngularVelocity / angularVelocityNorm;
          // World-frame rotation applied on the left: (0, π, 0) rad/s over 0.02 s turns about 3.6
          // degrees around the world up axis.
          Rotation = Quaternion.AngleAxis(angle * Constants.RadToDeg, axis) * Rotation;
        }
        // Hook for subclasses to propagate the new pose.
        UpdateTransform();
      }

      // Integrated even when deactivated, where the velocity is zero.
      _distance += LongitudinalVelocity * deltaTime;
    }

    protected virtual void PostReadKeyframe(float deltaTime)
    {
      _brakingControl.Update(deltaTime);
      _steeringControl.Update(deltaTime);
    }

    #endregion

    #region Serialization

    internal virtual void SerializeVariables(Serialization.SerializationWriter writer)
    {
      // The order must match DeserializeVariables exactly.
      writer.Write(_elapsedTime);
      _flags.Serialize(writer);
      writer.Write((byte)_state);
      writer.Write(_stateTimer);
      _engine.SerializeVariablesRec(writer);
      // Motion is captured into Motion before being written.
      SerializeMotion(writer);
      _brakingControl.SerializeVariables(writer);
      _steeringControl.SerializeVariables(writer);
      writer.Write(_convertedSteeringControlPosition);
      _startContext.SerializeVariables(writer);
      _normalContext.SerializeVariables(writer);
      _airContext.SerializeVariables(writer);
      _collisionInvolvingHeroContext.SerializeVariables(writer);
      _driftContext.SerializeVariables(writer);
    }

    internal virtual void DeserializeVariables(Serialization.SerializationReader reader)
    {
      _elapsedTime = reader.ReadSingle();
      _flags.Deserialize(reader);
      _state = (DynamicsState)reader.ReadByte();
      _stateTimer = reader.ReadSingle();
      _engine.DeserializeVariablesRec(reader);
      DeserializeMotion(reader);
      _brakingControl.DeserializeVariables(reader);
      _steeringControl.DeserializeVariables(reader);
      _convertedSteeringControlPosition = reader.ReadInt32();
      _startContext.DeserializeVariables(reader);
      _normalContext.DeserializeVariables(reader);
      _airContext.DeserializeVariables(reader);
      _collisionInvolvingHeroContext.DeserializeVariables(reader);
      _driftContext.DeserializeVariables(reader);
    }

    internal virtual void PostDeserializeVariables()
    {
      UpdateTransform();
      _startContext.PostDeserializeVariables();
      _normalContext.PostDeserializeVariables();
      _airContext.PostDeserializeVariables();
      _collisionInvolvingHeroContext.PostDeserializeVariables();
      _driftContext.PostDeserializeVariables();
      // Only air or normal can be restored as the current context; the previous context is not
      // restored.
      if (_airContext.IsActive) { _currentContext = _airContext; }
      else { _currentContext = _normalContext; }
    }

    internal virtual void SerializeDebug(Serialization.SerializationWriter writer)
    {
      writer.Write(_elapsedTime);
      writer.WriteObject(_flags);
      writer.Write((byte)_state);
      writer.Write(_stateTimer);
      writer.WriteObject(_velocity);
      writer.WriteObject(_angularVelocity);
      writer.WriteObject(_localToWorld);
      writer.WriteObject(_position);
      writer.WriteObject(_rotation);
      _brakingControl.SerializeDebug(writer);
      writer.Write(_engine.PedalPosition);
      writer.Write(_brakingControl.PedalPosition);
      _steeringControl.SerializeDebug(writer);
      writer.Write(_steeringControl.Position);
      writer.Write(_convertedSteeringControlPosition);
      _engine.SerializeDebugRec(writer);
      _startContext.SerializeDebug(writer);
      _normalContext.SerializeDebug(writer);
      _airContext.SerializeDebug(writer);
      _collisionInvolvingHeroContext.SerializeDebug(writer);
      _driftContext.SerializeDebug(writer);
    }

    internal virtual void DeserializeDebug(Serialization.SerializationReader reader)
    {
      // Discards this level's debug fields in the order and types SerializeDebug writes them,
      // while the sub-objects read their own.
      reader.ReadSingle();
      reader.ReadObject();
      reader.ReadByte();
      reader.ReadSingle();
      reader.ReadObject();
      reader.ReadObject();
      reader.ReadObject();
      reader.ReadObject();
      reader.ReadObject();
      _brakingControl.DeserializeDebug(reader);
      reader.ReadSingle();
      reader.ReadSingle();
      _steeringControl.DeserializeDebug(reader);
      reader.ReadSingle();
      reader.ReadInt32();
      _engine.DeserializeDebugRec(reader);
      _startContext.DeserializeDebug(reader);
      _normalContext.DeserializeDebug(reader);
      _airContext.DeserializeDebug(reader);
      _collisionInvolvingHeroContext.DeserializeDebug(reader);
      _driftContext.DeserializeDebug(reader);
    }

    #endregion

    #region Contexts Update

    private bool TrySimulatePreviousContext(float deltaTime)
    {
      // Returns false when there is no previous context; once it reports disabled it is dropped.
      if (_previousContext == null)
      {
        return false;
      }

      _previousContext.Simulate(deltaTime);

      if (_previousContext.IsDisabled)
      {
        _previousContext = null;
      }

      return true;
    }

    private bool TryUpdateCurrentContext(BaseContext context)
    {
      // A context that cannot activate does not change ownership.
      if (!context.TryActivate())
      {
        return false;
      }

      if (_currentContext != null && _currentContext != context)
      {
        // If the old context deactivates it becomes the previous one; otherwise it stays current.
        // Either way the method returns true, so IsActiveContext still reports the requested
        // context as active and SimulateStep simulates it.
        if (_currentContext.TryDeactivate())
        {
          _previousContext = _currentContext;
        }
        else
        {
          context = _currentContext;
        }
      }

      _currentContext = context;
      return true;
    }

    private bool IsActiveContext(BaseContext context)
    {
      return TryUpdateCurrentContext(context) || context.IsActive;
    }

    #endregion

    #region HeroState

    private void HasHeroStateChanged()
    {
      bool hasHeroState = IsHero;

      // FX events follow hero status, and the PhysX mass and inertia switch between the hero and
      // opponent formulas.
      AreFxEventsRaised = hasHeroState;

      TryUpdatePhysXInertia();

      if (hasHeroState)
      {
        Hero = this;
      }
      else
      {
        // Non-hero vehicles get damped steering; becoming hero does not undo it here.
        _steeringControl.IsDamped = true;
      }
    }

    #endregion

    #region State

    internal bool TryActivate()
    {
      // Activation only starts from Deactivated; TryDeactivate only starts from Activated.
      if (IsActive)
      {
        return false;
      }

      State = DynamicsState.Activation;
      return true;
    }

    internal bool TryDeactivate()
    {
      if (!IsActivated)
      {
        return false;
      }

      State = DynamicsState.Deactivation;
      return true;
    }

    /// <summary>
    /// Forces <see cref="State"/> to the specified state.
    /// </summary>
    internal void ForceState(DynamicsState state)
    {
      bool isStateLocked = IsStateLocked;

      // Temporarily unlocks so the assignment takes effect, then restores the lock.
      IsStateLocked = false;
      State = state;
      IsStateLocked = isStateLocked;
    }

    private void UpdateState(float deltaTime)
    {
      switch (_state)
      {
        case DynamicsState.Activation:
          _stateTimer += deltaTime;
          // ActivationTime 0.5 s with 0.02 s sub-steps reaches Activated on the 25th step; 0
          // promotes at the first step.
          if (_stateTimer >= _activationTime)
          {
            State = DynamicsState.Activated;
          }
          break;

        case DynamicsState.Deactivation:
          _stateTimer += deltaTime;
          if (_stateTimer >= _deactivationTime)
          {
            State = DynamicsState.Deactivated;
          }
          break;
      }
    }

    #endregion

    #region Mass

    private void UpdateInertiaTensor()
    {
      // Solid box: Ix = m/12 (sy² + sz²) and likewise for y and z; size (2, 1, 4) m at 1200 kg
      // gives (1700, 2000, 500).
      Vector3 inertiaTensor = _inertiaTensorSize.Multiply(_inertiaTensorSize);
      InertiaTensor = (_mass / 12f) * new Vector3((inertiaTensor.y + inertiaTensor.z), (inertiaTensor.x + inertiaTensor.z), (inertiaTensor.x + inertiaTensor.y));
    }

    private void UpdateInertiaTensorSize()
    {
      // Inverse of the box formula: 6/m times (-Ix + Iy + Iz) equals sx²; for the tensor above at
      // 1200 kg, x gives sqrt(0.005 × 800) = 2.
      _inertiaTensorSize = Mathf.Sqrt(6f * _invMass) * new Vector3(Mathf.Sqrt(-_inertiaTensor.x + _inertiaTensor.y + _inertiaTensor.z), Mathf.Sqrt(_inertiaTensor.x - _inertiaTensor.y + _inertiaTensor.z), Mathf.Sqrt(_inertiaTensor.x + _inertiaTensor.y - _inertiaTensor.z));
    }

    private void UpdatePhysXInertiaTensor()
    {
      if (IsHero)
      {
        // For the hero, pitch and roll inertia (local x and z) are 50 times larger in PhysX:
        // (1700, 2000, 500) becomes (85000, 2000, 25000).
        _rigidbody.inertiaTensor = new Vector3(50f * _inertiaTensor.x, _inertiaTensor.y, 50f * _inertiaTensor.z);
      }
      else
      {
        // Opponents scale the whole tensor by the opponent mass coefficient.
        _rigidbody.inertiaTensor = _opponentMassCoefficient * _inertiaTensor;
      }

      // Identity rotation keeps the principal axes on the body's local axes.
      _rigidbody.inertiaTensorRotation = Quaternion.identity;
    }

    private bool TryUpdatePhysXInertia()
    {
      if (_rigidbody == null)
      {
        return false;
      }

      if (IsHero)
      {
        // The hero's PhysX mass is the real mass; opponents use the scaled mass.
        _rigidbody.mass = _mass;
        _rigidbody.inertiaTensor = new Vector3(50f * _inertiaTensor.x, _inertiaTensor.y, 50f * _inertiaTensor.z);
      }
      else
      {
        _rigidbody.mass = _opponentMassCoefficient * _mass;
        _rigidbody.inertiaTensor = _opponentMassCoefficient * _inertiaTensor;
      }

      _rigidbody.inertiaTensorRotation = Quaternion.identity;

      return true;
    }

    protected virtual void UpdateWeightImpulse()
    {
      // Weight times the sub-step length.
      _weightImpulse = Weight * _timeStep;
    }

    #endregion

    #region Velocity

    internal float GetMaxDampingImpulse(Vector3 axis)
    {
      // Impulse that would cancel the velocity component along the axis: 1000 kg at 5 m/s gives
      // 5000 N·s.
      return Mathf.Abs(_mass * _velocity.DotProduct(axis));
    }

    internal float GetMaxLocalDampingImpulse(Axis localAxis)
    {
      Vector3 localVelocity = GetLocalVelocity();
      return Mathf.Abs(_mass * localVelocity[(int)localAxis]);
    }

    internal float GetMaxLocalDampingImpulse(Vector3 localAxis)
    {
      return GetMaxDampingImpulse(GetVector(localAxis));
    }

    internal float GetMaxLocalAngularDampingImpulse(Axis localAxis)
    {
      Vector3 localAngularVelocity = GetLocalAngularVelocity();
      // Angular counterpart: inertia about the axis times spin about it.
      return Mathf.Abs(_inertiaTensor[(int)localAxis] * localAngularVelocity[(int)localAxis]);
    }

    internal float GetMaxLocalAngularDampingImpulse(Vector3 localAxis)
    {
      Vector3 localAngularVelocity = GetLocalAngularVelocity();
      // For a unit local axis this dots the tensor diagonal with the axis.
      return Mathf.Abs(_inertiaTensor.DotProduct(localAxis) * localAngularVelocity.DotProduct(localAxis));
    }

    internal void AddImpulseAtAnchor(Vector3 impulse, Vector3 anchor, bool applyFilter, float antiPitchCoefficient = -1f, float antiRollCoefficient = -1f)
    {
      // The anchor is relative to the centre of mass in world axes; the linear part is applied
      // unfiltered.
      AddImpulse(impulse);

      Vector3 angularImpulse = anchor.CrossProduct(impulse);
      AddAngularImpulse(angularImpulse, applyFilter, antiPitchCoefficient, antiRollCoefficient);
    }

    internal void AddImpulseAtPosition(Vector3 impulse, Vector3 position, bool applyFilter, float antiPitchCoefficient = -1f, float antiRollCoefficient = -1f)
    {
      // Uses the rigidbody's world centre of mass, whose height comes from the rigidbody rather
      // than from _localCenterOfMass.
      Vector3 anchor = position - _rigidbody.worldCenterOfMass;
      AddImpulseAtAnchor(impulse, anchor, applyFilter, antiPitchCoefficient, antiRollCoefficient);
    }

    internal void AddImpulse(Vector3 impulse)
    {
      // Velocity change is the impulse over the mass.
      Velocity += GetVelocityOffset(impulse);
    }

    internal void ApplyDampingImpulse(float damping, float deltaTime, float maxValueScale = 1f)
    {
      float velocityNorm = _velocity.magnitude;
      // Zero damping or a stationary vehicle does nothing.
      if (damping != 0f && velocityNorm > Mathf.Epsilon)
      {
        // Compute the magnitude of the impulse to add to the current _velocity
        float forceNorm = damping * velocityNorm * deltaTime;

        // Compute the max magnitude of the impulse to add to the current _velocity
        float forceNormMax = _mass * velocityNorm * maxValueScale;

        // Avoid oscillation around 0.
        // Don't simplify the code with condition forceNorm < forceNormMax
        if (forceNorm <= forceNormMax)
        {
          // Damping 100 kg/s at 10 m/s over 0.02 s gives 20 N·s; at 1000 kg the cap is 10000, so
          // velocity drops by 0.02 m/s. Beyond the cap the vehicle stops.
          AddImpulse(-forceNorm * (_velocity / velocityNorm));
        }
        else
        {
          Velocity = Vector3.zero;
        }
      }
    }

    internal void ApplyAnisotropicDampingImpulse(float damping, float deltaTime, Vector3 appliedVelocityAxis, float appliedVelocityDirection, Vector3 unappliedVelocityAxis, float unappliedVelocityDirection, float maxValueScale = 1f)
    {
      float velocityNorm = _velocity.magnitude;
      if (damping != 0f && velocityNorm > Mathf.Epsilon)
      {
        // Compute the magnitude of the impulse to add to the current _velocity
        float forceNorm = damping * velocityNorm * deltaTime;

        // Compute the max magnitude of the impulse to add to the current _velocity
        float forceNormMax = _mass * velocityNorm * maxValueScale;

        // Avoid oscillation around 0.
        // Don't simplify the code with condition forceNorm < forceNormMax
        if (forceNorm <= forceNormMax)
        {
          // Opposes the velocity like ApplyDampingImpulse, then shapes the impulse per axis.
          Vector3 impulse = -forceNorm * (_velocity / velocityNorm);

          // unapplied _velocity
          if (unappliedVelocityAxis != Vector3.zero)
          {
            float impulseNorm = unappliedVelocityAxis.DotProduct(impulse);
            // The unapplied axis component is removed when its sign differs from the given
            // direction, and always for direction 0.
            if (unappliedVelocityDirection == 0f || Math.Sign(impulseNorm) != Math.Sign(unappliedVelocityDirection))
            { // unappliedVelocityAxis is aligned with -_velocity
              impulse -= unappliedVelocityAxis * impulseNorm;
            }
          }

          // applied _velocity
          if (appliedVelocityAxis != Vector3.zero)
          {
            float impulseNorm = appliedVelocityAxis.DotProduct(impulse);
            if (appliedVelocityDirection == 0f || Math.Sign(impulseNorm) != Math.Sign(appliedVelocityDirection))
            { // appliedVelocityAxis is aligned with impulse
              // The impulse is reduced to its projection on the applied axis when its sign differs
              // from the direction, and always for direction 0; otherwise it is kept whole.
              impulse = appliedVelocityAxis * appliedVelocityAxis.DotProduct(impulse);
            }
          }

          AddImpulse(impulse);
        }
        else
        {
          // Beyond the cap the whole velocity is the change, shaped by the same rules and added
          // directly without dividing by mass.
          Vector3 impulse = -_velocity;

          // unapplied _velocity
          if (unappliedVelocityAxis != Vector3.zero)
          {
            float impulseNorm = unappliedVelocityAxis.DotProduct(impulse);
            if (unappliedVelocityDirection == 0f || Math.Sign(impulseNorm) != Math.Sign(unappliedVelocityDirection))
            { // unappliedVelocityAxis is aligned with -_velocity
              impulse -= unappliedVelocityAxis * impulseNorm;
            }
          }

          // applied _velocity
          if (appliedVelocityAxis != Vector3.zero)
          {
            float impulseNorm = appliedVelocityAxis.DotProduct(impulse);
            if (appliedVelocityDirection == 0f || Math.Sign(impulseNorm) != Math.Sign(appliedVelocityDirection))
            { // appliedVelocityAxis is aligned with impulse
              impulse = appliedVelocityAxis * impulseNorm;
            }
          }

          _velocity += impulse;
        }
      }
    }

    #endregion

    #region AngularVelocity

    internal void AddAngularImpulse(Vector3 angularImpulse, bool applyFilter, float antiPitchCoefficient = -1f, float antiRollCoefficient = -1f)
    {
      if (applyFilter)
      {
        Vector3 right = _localToWorld.GetRight();
        // -1 selects the instance's default anti-pitch.
        if (antiPitchCoefficient == -1f) { antiPitchCoefficient = _antiPitchCoefficient; }
        // Removes a fraction of the component about the world right axis: coefficient 1 cancels
        // pitch entirely.
        angularImpulse -= right * antiPitchCoefficient * right.DotProduct(angularImpulse);

        Vector3 forward = _localToWorld.GetForward();
        // The default anti-roll moves toward 1 with skiing: 0.4 at skiing 0.5 gives 0.7.
        if (antiRollCoefficient == -1f) { antiRollCoefficient = Common.Utils.Lerp(_antiRollCoefficient, 1f, SkiingCoefficient); }
        angularImpulse -= forward * antiRollCoefficient * forward.DotProduct(angularImpulse);
      }
      // The angular velocity change is the impulse divided per local axis by the inertia.
      AngularVelocity += GetAngularVelocityOffset(angularImpulse);
    }

    internal void ApplyAngularDampingImpulse(float angularDamping, float deltaTime, float maxValueScale = 1f)
    {
      if (angularDamping != 0f)
      {
        Vector3 localAngularVelocity = GetLocalAngularVelocity();
        // Damping is computed in local axes; the cap is the impulse that would stop the spin along
        // its own axis.
        float angularVelocityNorm = localAngularVelocity.magnitude;
        if (angularVelocityNorm > Mathf.Epsilon)
        {
          Vector3 angularVelocityAxis = localAngularVelocity / angularVelocityNorm;

          // Compute the max magnitude of the impulse to add to the current _angularVelocity
          float angularForceNormMax = Mathf.Abs(_inertiaTensor.DotProduct(angularVelocityAxis) * angularVelocityNorm * maxValueScale);

          // Compute the magnitude of the impulse to add to the current _angularVelocity
          float angularForceNorm = angularDamping * angularVelocityNorm * deltaTime;

          // Avoid oscillation around 0.
          if (angularForceNorm <= angularForceNormMax)
          {
            // The impulse is converted to world before GetAngularVelocityOffset turns it back to
            // local and divides by inertia.
            Vector3 localAngularImpulse = GetVector(-angularForceNorm * angularVelocityAxis);
            AngularVelocity += GetAngularVelocityOffset(localAngularImpulse);
          }
          else
          {
            // A damping impulse above the cap stops all rotation.
            AngularVelocity = Vector3.zero;
          }
        }
      }
    }

    internal void ApplyAngularDampingImpulse(float angularDamping, float deltaTime, Vector3 localAxisFilter, float maxValueScale = 1f)
    {
      if (angularDamping != 0f)
      {
        Vector3 localAngularVelocity = GetLocalAngularVelocity();
        float angularVelocityNorm = localAngularVelocity.magnitude;
        if (angularVelocityNorm > Mathf.Epsilon)
        {
          Vector3 angularVelocityAxis = localAngularVelocity / angularVelocityNorm;

          // Compute the max magnitude of the impulse to add to the current _angularVelocity
          float angularForceNormMax = Mathf.Abs(_inertiaTensor.DotProduct(angularVelocityAxis) * angularVelocityNorm * maxValueScale);

          // Compute the magnitude of the impulse to add to the current _angularVelocity
          float angularForceNorm = angularDamping * angularVelocityNorm * deltaTime;

          // The default change stops all spin; it is replaced by the damped change when within the
          // cap.
          Vector3 localAngularImpulse = -_angularVelocity;

          // Avoid oscillation around 0.
          if (angularForceNorm <= angularForceNormMax)
          {
            Vector3 localAngularDampingImpulse = GetVector(-angularForceNorm * angularVelocityAxis);
            localAngularImpulse = GetAngularVelocityOffset(localAngularDampingImpulse);
          }
          Vector3 angularFilter = GetVector(localAxisFilter);
          // For a unit filter axis, its component is removed from the change, so filter (0, 1, 0)
          // leaves yaw spin untouched.
          localAngularImpulse -= angularFilter * angularFilter.DotProduct(localAngularImpulse);
          AngularVelocity += localAngularImpulse;
        }
      }
    }

    internal void ApplyAngularDampingImpulse(float angularDamping, Vector3 localAxis, float deltaTime, float maxValueScale = 1f)
    {
      if (angularDamping != 0f)
      {
        // Only the spin about this local axis is considered; the signed damping force follows its
        // sign.
        float angularVelocity = GetLocalAngularVelocity().DotProduct(localAxis);
        if (Mathf.Abs(angularVelocity) > Mathf.Epsilon)
        {
          // Compute the max magnitude of the impulse to add to the current _angularVelocity
          float angularForceNormMax = Mathf.Abs(_inertiaTensor.DotProduct(localAxis) * angularVelocity * maxValueScale);

          // Compute the magnitude of the impulse to add to the current _angularVelocity
          float angularForceNorm = angularDamping * angularVelocity * deltaTime;

          // Avoid oscillation around 0.
          if (Mathf.Abs(angularForceNorm) <= angularForceNormMax)
          {
            // Within the cap, the damping impulse about the axis is applied through the inertia.
            Vector3 impulse = GetVector(-angularForceNorm * localAxis);
            AngularVelocity += GetAngularVelocityOffset(impulse);
          }
          else
          {
            Vector3 impulseOnLocalAxis = GetVector(localAxis);
            // Beyond it, the spin about that axis is removed entirely.
            AngularVelocity -= impulseOnLocalAxis * impulseOnLocalAxis.DotProduct(_angularVelocity);
          }
        }
      }
    }

    #endregion

    #region VelocityOffset and AngularVelocityOffset

    internal Vector3 GetVelocityOffset(Vector3 impulse)
    {
      // 1000 N·s on 1000 kg gives 1 m/s.
      return _invMass * impulse;
    }

    internal Vector3 GetVelocityOffsetAtPosition(Vector3 impulse, Vector3 velocityOffsetAnchor, Vector3 angularVelocityOffset)
    {
      // Velocity change at a point is the linear change plus the angular change crossed with the
      // point's offset.
      return GetVelocityOffset(impulse) + angularVelocityOffset.CrossProduct(velocityOffsetAnchor);
    }

    internal Vector3 GetAngularVelocityOffset(Vector3 angularImpulse)
    {
      Vector3 localAngularImpulse = GetLocalVector(angularImpulse);
      // Component-wise division by the diagonal inertia in local axes, then back to world.
      Vector3 localAngularVelocityOffset = localAngularImpulse.Multiply(_invInertiaTensor);
      return GetVector(localAngularVelocityOffset);
    }

    internal void GetVelocityOffset(Vector3 impulseIn, Vector3 angularImpulseIn, ref Vector3 velocityOffsetOut, ref Vector3 angularVelocityOffsetOut)
    {
      velocityOffsetOut = GetVelocityOffset(impulseIn);
      angularVelocityOffsetOut = GetAngularVelocityOffset(angularImpulseIn);
    }

    internal void GetVelocityOffset(Vector3 impulseAnchorIn, Vector3 impulseIn, Vector3 velocityOffsetAnchorIn, ref Vector3 velocityOffsetOut, ref Vector3 angularVelocityOffsetOut)
    {
      // Anchor cross impulse gives the angular impulse; the resulting spin then adds its effect at
      // the velocity anchor.
      Vector3 angularImpulse = impulseAnchorIn.CrossProduct(impulseIn);
      angularVelocityOffsetOut = GetAngularVelocityOffset(angularImpulse);
      velocityOffsetOut = GetVelocityOffsetAtPosition(impulseIn, velocityOffsetAnchorIn, angularVelocityOffsetOut);
    }

    internal void GetVelocityOffset(Vector3 impulseAnchorIn, Vector3 impulseIn, Vector3 angularImpulseIn, Vector3 velocityOffsetAnchorIn, ref Vector3 velocityOffsetOut, ref Vector3 angularVelocityOffsetOut)
    {
      Vector3 angularImpulse = angularImpulseIn + impulseAnchorIn.CrossProduct(impulseIn);
      angularVelocityOffsetOut = GetAngularVelocityOffset(angularImpulse);
      velocityOffsetOut = GetVelocityOffsetAtPosition(impulseIn, velocityOffsetAnchorIn, angularVelocityOffsetOut);
    }

    internal void GetVelocityOffset(Vector3 impulseAnchorIn, Vector3 impulseIn, Vector3 angularImpulseIn, Vector3 velocityOffsetAnchorIn, ref Vector3 velocityOffsetOut)
    {
      Vector3 angularImpulse = angularImpulseIn + impulseAnchorIn.CrossProduct(impulseIn);
      Vector3 angularVelocityOffset = GetAngularVelocityOffset(angularImpulse);
      velocityOffsetOut = GetVelocityOffsetAtPosition(impulseIn, velocityOffsetAnchorIn, angularVelocityOffset);
    }

    #endregion

    #region Velocity to stop

    public Vector3 GetVelocity(MotionType type)
    {
      if (type == MotionType.Linear)
      {
        return _velocity;
      }
      else
      {
        return _angularVelocity;
      }
    }

    public Vector3 GetVelocityAtAnchor(Vector3 anchor)
    {
      // Rigid-body point velocity: spin (0, 1, 0) rad/s at offset (1, 0, 0) adds (0, 0, -1) m/s.
      return _velocity + _angularVelocity.CrossProduct(anchor);
    }

    public Vector3 GetVelocityAtPosition(Vector3 position)
    {
      // The world point is made relative to the rigidbody's world centre of mass.
      Vector3 anchor = position - _rigidbody.worldCenterOfMass;
      return GetVelocityAtAnchor(anchor);
    }

    public Vector3 GetVelocityAtLocalAnchor(Vector3 localAnchor)
    {
      return GetVelocityAtAnchor(GetVector(localAnchor));
    }

    public Vector3 GetLocalVelocity()
    {
      return GetLocalVector(_velocity);
    }

    public Vector3 GetLocalAngularVelocity()
    {
      return GetLocalVector(_angularVelocity);
    }

    internal void SetLocalVelocity(Vector3 localVelocity)
    {
      Velocity = GetVector(localVelocity);
    }

    internal void SetLocalAngularVelocity(Vector3 localAngularVelocity)
    {
      AngularVelocity = GetVector(localAngularVelocity);
    }

    internal void AddLocalVelocity(Vector3 localVelocity)
    {
      Velocity += GetVector(localVelocity);
    }

    internal void AddLocalAngularVelocity(Vector3 localAngularVelocity)
    {
      AngularVelocity += GetVector(localAngularVelocity);
    }

    internal float GetLocalVelocity(Axis localAxis)
    {
      return GetLocalVelocity()[(int)localAxis];
    }

    internal float GetLocalAngularVelocity(Axis localAxis)
    {
      return GetLocalAngularVelocity()[(int)localAxis];
    }

    internal void SetLocalVelocity(Axis localAxis, float localAxisVelocity)
    {
      Vector3 localVelocity = GetLocalVelocity();
      // Edits one local component and rebuilds the world vector, leaving the others unchanged.
      localVelocity[(int)localAxis] = localAxisVelocity;
      SetLocalVelocity(localVelocity);
    }

    internal void SetLocalAngularVelocity(Axis localAxis, float localAxisAngularVelocity)
    {
      Vector3 localAngularVelocity = GetLocalAngularVelocity();
      localAngularVelocity[(int)localAxis] = localAxisAngularVelocity;
      SetLocalAngularVelocity(localAngularVelocity);
    }

    internal Vector3 GetLocalVelocityAtAnchor(Vector3 anchor)
    {
      Vector3 velocity = GetVelocityAtAnchor(anchor);
      return GetLocalVector(velocity);
    }

    internal Vector3 GetLocalVelocityAtLocalAnchor(Vector3 localAnchor)
    {
      Vector3 velocity = GetVelocityAtLocalAnchor(localAnchor);
      return GetLocalVector(velocity);
    }

    internal void AddVelocityAtAnchor(Vector3 velocityOffset, Vector3 anchor, bool applyFilter, float antiPitchCoefficient = -1f, float antiRollCoefficient = -1f)
    {
      float velocityOffsetNorm = velocityOffset.magnitude;
      // Near-zero requests are ignored.
      if (velocityOffsetNorm > Mathf.Epsilon)
      {
        Vector3 velocityOffsetAxis = velocityOffset / velocityOffsetNorm;
        // Impulse needed at the anchor to change the anchor's velocity along the direction by the
        // requested amount: at the centre of mass the coefficient is 1/m, so 0.5 m/s on 1000 kg
        // needs 500 N·s. Filtering in AddImpulseAtAnchor may remove part of the resulting spin.
        Vector3 impulse = velocityOffsetAxis * (velocityOffsetNorm / GetImpulseToVelocityCoefficient(anchor, velocityOffsetAxis, anchor, velocityOffsetAxis));
        AddImpulseAtAnchor(impulse, anchor, applyFilter, antiPitchCoefficient, antiRollCoefficient);
      }
    }

    internal void AddVelocityAtPosition(Vector3 velocityOffset, Vector3 position, bool applyFilter, float antiPitchCoefficient = -1f, float antiRollCoefficient = -1f)
    {
      Vector3 anchor = position - _rigidbody.worldCenterOfMass;
      AddVelocityAtAnchor(velocityOffset, anchor, applyFilter, antiPitchCoefficient, antiRollCoefficient);
    }

    private void ClearPhysXVelocity()
    {
      _rigidbody.velocity = Vector3.zero;
      _rigidbody.angularVelocity = Vector3.zero;
    }

    private void UpdatePhysXVelocity()
    {
      Vector3 velocity = _velocity;
      Vector3 angularVelocity = _angularVelocity;

      // A kinematic body is briefly made dynamic so the velocities can be written, then made
      // kinematic again.
      if (_rigidbody.isKinematic)
      {
        _rigidbody.isKinematic = false;
        _rigidbody.velocity = velocity;
        _rigidbody.angularVelocity = angularVelocity;
        _rigidbody.isKinematic = true;
      }
      else
      {
        _rigidbody.velocity = velocity;
        _rigidbody.angularVelocity = angularVelocity;
      }
    }

    private bool TryUpdatePhysXVelocity()
    {
      // Invalid motion is never pushed to PhysX.
      if (!IsMotionValid)
      {
        return false;
      }

      UpdatePhysXVelocity();
      return true;
    }

    private void UpdateVelocityFromPhysX()
    {
      // PhysX's change relative to the velocity at the previous rendered frame.
      Vector3 deltaLinearVelocity = _rigidbody.velocity - _previousVelocity;
      float deltaLinearVelocityNorm = deltaLinearVelocity.magnitude;
      if (deltaLinearVelocityNorm > 0f)
      {
        // make sure there's no bias...
        // dot product between the accumulated internal forces and new external
        // forces (thrust+aero+gravity) gives the bias power
        Vector3 externalForceDirection = deltaLinearVelocity / deltaLinearVelocityNorm;
        // The part of the internal change pointing along the PhysX change is treated as already
        // contained in it, because the internal velocity was pushed to PhysX earlier.
        float _biasPower = _deltaVelocity.DotProduct(externalForceDirection);
        // Previous (0, 0, 10), internal change (0, 0, 1) and PhysX velocity (0, 0, 11): the bias 1
        // is removed, giving (0, 0, 11) rather than (0, 0, 12). If PhysX reports (0, 0, 5), the
        // bias is negative and both changes add: (0, 0, 6).
        if (_biasPower > 0f)
        { // accumulated internal forces are in the same direction
          // as new external forces so substract the bias power
          _deltaVelocity -= externalForceDirection * _biasPower;

          // adjust acceleration to magnitude of change from PhysX
          deltaLinearVelocity = (externalForceDirection * Mathf.Max(deltaLinearVelocityNorm, _biasPower));
        }
      }

      // update linear velocity
      Velocity = _previousVelocity + _deltaVelocity + deltaLinearVelocity;

      // Spin gets the same treatment.
      Vector3 deltaAngularVelocity = _rigidbody.angularVelocity - _previousAngularVelocity;
      float deltaAngularVelocityNorm = deltaAngularVelocity.magnitude;
      if (deltaAngularVelocityNorm > 0f)
      {
        // make sure there's no bias...
        // dot product between the accumulated internal torque and new external
        // torques (ignored) gives the bias power
        Vector3 externalTorqueDirection = deltaAngularVelocity / deltaAngularVelocityNorm;
        float _biasAngularPower = _deltaAngularVelocity.DotProduct(externalTorqueDirection);
        if (_biasAngularPower > 0f)
        { // accumulated internal torques are in the same direction
          // as new external torques so substract the bias power
          _deltaAngularVelocity -= externalTorqueDirection * _biasAngularPower;

          // adjust acceleration to magnitude of change from PhysX
          deltaAngularVelocity = externalTorqueDirection * Mathf.Max(deltaAngularVelocityNorm, _biasAngularPower);
        }
      }

      // update angular velocity
      AngularVelocity = _previousAngularVelocity + _deltaAngularVelocity + deltaAngularVelocity;
    }

    public bool IsSlowerThan(float velocityThreshold)
    {
      // Comparing squared speed avoids a square root.
      return _velocity.DotProduct(_velocity) <= velocityThreshold.Square();
    }

    public bool IsStrictlySlowerThan(float velocityThreshold)
    {
      return _velocity.DotProduct(_velocity) < velocityThreshold.Square();
    }

    public bool IsFasterThan(float velocityThreshold)
    {
      return _velocity.DotProduct(_velocity) >= velocityThreshold.Square();
    }

    public bool IsStrictlyFasterThan(float velocityThreshold)
    {
      return _velocity.DotProduct(_velocity) > velocityThreshold.Square();
    }

    public bool IsSlowerThan(float velocityThreshold, Axis localAxis)
    {
      // Signed local component, so IsMovingBack(0) is true when stationary or reversing.
      return GetLocalVelocity(localAxis) <= velocityThreshold;
    }

    public bool IsStrictlySlowerThan(float velocityThreshold, Axis localAxis)
    {
      return GetLocalVelocity(localAxis) < velocityThreshold;
    }

    public bool IsFasterThan(float velocityThreshold, Axis localAxis)
    {
      return GetLocalVelocity(localAxis) >= velocityThreshold;
    }

    public bool IsStrictlyFasterThan(float velocityThreshold, Axis localAxis)
    {
      return GetLocalVelocity(localAxis) > velocityThreshold;
    }

    public bool IsMovingForward(float velocityThreshold)
    {
      return IsFasterThan(velocityThreshold, Axis.Longitudinal);
    }

    public bool IsStrictlyMovingForward(float velocityThreshold)
    {
      return IsStrictlyFasterThan(velocityThreshold, Axis.Longitudinal);
    }

    public bool IsMovingBack(float velocityThreshold)
    {
      return IsSlowerThan(velocityThreshold, Axis.Longitudinal);
    }

    public bool IsStrictlyMovingBack(float velocityThreshold)
    {
      return IsStrictlySlowerThan(velocityThreshold, Axis.Longitudinal);
    }

    internal void ApplyExtraDampingCoefficient(float deltaTime)
    {
      Vector3 localVelocity = GetLocalVector(_velocity);
      // Only the longitudinal component is damped and clamped.
      float longitudinalVelocity = localVelocity.z;

      // Compute impulse
      float extraForceNorm = -longitudinalVelocity * Mathf.Min(_extraDampingCoefficient * deltaTime, _mass);
      // The impulse never exceeds cancelling the component: 500 kg/s over 0.02 s on 1000 kg takes
      // 30 m/s to 29.7 m/s. The result is then clamped to MinVelocity and MaxVelocity.
      longitudinalVelocity += _invMass * extraForceNorm;

      // max velocity reached
      localVelocity.z = Mathf.Clamp(longitudinalVelocity, _minVelocity, _maxVelocity);
      Velocity = GetVector(localVelocity);
    }

    internal void ClearVelocityFilters()
    {
      _velocityFilter.Clear(Vector3.zero);
      _angularVelocityFilter.Clear(Vector3.zero);
      _positionFilter.Clear(Vector3.zero);
    }

    #endregion

    internal float ComputeMaxVelocityInKmph(float maxVelocityLevel)
    {
      // Level 0.5 between 200 and 300 km/h gives 250.
      return Common.Utils.Lerp(_startMaxVelocityInKmph, _endMaxVelocityInKmph, maxVelocityLevel);
    }

    internal virtual void ForceGround(Vector3 normal, float distance)
    {
    }

    internal virtual void ForceGround(Vector3 normal, Vector3 point)
    {
    }

    public Vector3 GetAxis(Axis localAxis)
    {
      // World axes from the local-to-world matrix; an unknown axis yields zero.
      switch (localAxis)
      {
        case Axis.Lateral:
          return _localToWorld.GetRight();
        case Axis.Vertical:
          return _localToWorld.GetUp();
        case Axis.Longitudinal:
          return _localToWorld.GetForward();
        default:
          return Vector3.zero;
      }
    }

    #region Position and Rotation

    internal void SetPosition(Vector3 position)
    {
      // The UpdatePosition and UpdateRotation hooks let subclasses follow direct pose changes.
      Position = position;
      UpdatePosition();
    }

    internal void SetRotation(Quaternion rotation)
    {
      Rotation = rotation;
      UpdateRotation();
    }

    internal virtual void UpdatePosition()
    {
    }

    internal virtual void UpdateRotation()
    {
    }

    #endregion

    #region Motion

    #region Initial Motion

    private void InitializeTransform(int simulationIterationCount)
    {
      // State and lock are saved and restored around the settling run.
      bool isStateLocked = IsStateLocked;
      DynamicsState state = _state;

      IsStateLocked = false;
      // Activated so weight impulses apply while settling.
      State = DynamicsState.Activated;
      ClearVelocity();
      // The vehicle collider stays off during settling.
      _collider.Deactivate();
      RacingLineAnalyzer?.Initialize(false, false, false, null);

      bool isSimulationsimplified = IsSimulationSimplified;
      // Settling runs simplified; afterwards ground forcing follows the caller's original
      // simplified setting.
      IsSimulationSimplified = true;
      while (simulationIterationCount-- > 0)
      {
        // With _elapsedTime at zero, each call runs exactly one sub-step: 50 iterations at 50 Hz
        // settle for one simulated second.
        SimulateInitialization(_timeStep);
      }
      IsSimulationSimplified = isSimulationsimplified;
      IsGroundForced = isSimulationsimplified;

      // Settling velocities are discarded before the saved state returns; restoring Deactivated
      // also zeroes them through the State setter.
      ClearVelocity();
      State = state;
      IsStateLocked = isStateLocked;
    }

    internal void SetInitialMotion(BaseMotion initialMotion)
    {
      // Stored for _Restart; the previous velocities match the applied motion so the first frame
      // reports zero acceleration.
      _initialMotion = initialMotion;
      SetMotion(initialMotion);
      _previousVelocity = _velocity;
      _previousAngularVelocity = _angularVelocity;
      _acceleration = Vector3.zero;
      _angularAcceleration = Vector3.zero;
      TryRaiseEvent(EventType.MotionInitialized);
    }

    internal bool TryApplyInitialMotion()
    {
      if (_initialMotion == null)
      {
        return false;
      }

      SetMotion(_initialMotion);
      _previousVelocity = _velocity;
      _previousAngularVelocity = _angularVelocity;
      _acceleration = Vector3.zero;
      _angularAcceleration = Vector3.zero;
      return true;
    }
    #endregion

    public void SetTransform(Vector3 position, Quaternion rotation, Vector3 offset = default(Vector3))
    {
      // The offset is expressed in the new rotation's frame: (0, 0, 1) under a 90 degree turn
      // about up becomes (1, 0, 0).
      Position = position + rotation * offset;
      Rotation = rotation;
      UpdateTransform();
    }

    public RollingStartContext SetTransform(Vector3 position, Quaternion rotation, bool initializeTransform, bool isRestartTransform, Vector3 offset = default(Vector3), params float[] rollingStartContextParams)
    {
      SetTransform(position, rotation, offset);

      if (initializeTransform)
      {
        // Moves back by half the collider length along the new forward axis before settling for 50
        // sub-steps.
        Position -= GetAxis(Axis.Longitudinal) * _collider.LocalBounds.extents.z;
        UpdatePhysXMotion(true);
        InitializeTransform(50);
      }

      if (isRestartTransform)
      {
        // Captures the settled pose as the restart motion.
        SetInitialMotion(SaveMotion());
      }

      // Exactly three parameters create a rolling start context seeded with the analyzer's
      // distance and lateral coefficient; any other count removes it.
      if (rollingStartContextParams.Length == 3)
      {
        RacingLineAnalyzer racingLineAnalyzer = RacingLineAnalyzer;
        racingLineAnalyzer.Initialize(false, false, false, null);
        _rollingStartContext = new RollingStartContext(this, rollingStartContextParams[0], rollingStartContextParams[1], rollingStartContextParams[2], racingLineAnalyzer.MainDistance, racingLineAnalyzer.LateralCoefficient);
      }
      else
      {
        _rollingStartContext = null;
      }

      // The final pose goes to PhysX with a forced transform whatever the options.
      UpdatePhysXMotion(true);
      return _rollingStartContext;
    }

    public RollingStartContext SetTransform(Transform transform, bool initializeTransform, bool isRestartTransform, Vector3 offset = default(Vector3), params float[] rollingStartContextParams)
    {
      return SetTransform(transform.position, transform.rotation, initializeTransform, isRestartTransform, offset, rollingStartContextParams);
    }

    internal virtual void UpdateTransform()
    {
    }

    internal void UpdatePhysXTransform(bool forceTransform)
    {
      // Forced writes the Transform directly; otherwise the rigidbody is moved with MovePosition
      // and MoveRotation during the physics step.
      if (forceTransform)
      {
        _transform.position = Position;
        _transform.rotation = Rotation;
      }
      else
      {
        _rigidbody.MovePosition(Position);
        _rigidbody.MoveRotation(Rotation);
      }

      OnGameObjectTransformUpdated();
    }

    internal bool TryUpdatePhysXTransform(bool forceTransform)
    {
      if (!IsMotionValid)
      {
        return false;
      }

      UpdatePhysXTransform(forceTransform);
      return true;
    }


    internal virtual void OnGameObjectTransformUpdated()
    {
    }

    public Vector3 GetLocalPoint(Vector3 point)
    {
      // GetLocal methods map world to local and GetPoint and GetVector map local to world; the
      // vector forms ignore translation, for velocities, axes and anchors.
      return _localToWorld.PreMultiplyPoint3x4(point);
    }

    public Vector3 GetLocalVector(Vector3 vector)
    {
      return _localToWorld.PreMultiplyVector(vector);
    }

    public Vector3 GetPoint(Vector3 localVector)
    {
      return _localToWorld.PostMultiplyPoint3x4(localVector);
    }

    public Vector3 GetVector(Vector3 localVector)
    {
      return _localToWorld.PostMultiplyVector(localVector);
    }

    internal float GetRollAngleRelativeToGround()
    {
      // The base ComputeGroundNormal returns zero, so a meaningful angle needs a subclass.
      ComputeGroundNormal().TryGetAngle(_localToWorld.GetUp(), _localToWorld.GetForward(), out float rollAngle);
      return rollAngle;
    }

    public float GetRollAngle()
    {
      Vector3.up.TryGetAngle(_localToWorld.GetUp(), _localToWorld.GetForward(), out float rollAngle);
      return rollAngle;
    }

    internal void SetRollAngle(float rollAngle)
    {
      // Difference between the requested and current roll, converted to degrees for AngleAxis and
      // applied about the forward axis.
      float deltaRollAngle = (rollAngle - GetRollAngle()) * Constants.RadToDeg;

      Rotation = Quaternion.AngleAxis(deltaRollAngle, _localToWorld.GetForward()) * Rotation;
    }

    #endregion

    #region Motion Save

    internal virtual BaseMotion CreateMotionInstance()
    {
      return null;
    }

    internal virtual void ClearVelocity()
    {
      // Filters, velocities and every context's velocity state are cleared together.
      ClearVelocityFilters();
      Velocity = Vector3.zero;
      AngularVelocity = Vector3.zero;
      _startContext.ClearVelocity();
      _normalContext.ClearVelocity();
      _airContext.ClearVelocity();
      _collisionInvolvingHeroContext.ClearVelocity();
      _driftContext.ClearVelocity();
    }

    internal void UpdatePhysXMotion(bool forceTransform)
    {
      UpdatePhysXVelocity();
      UpdatePhysXTransform(forceTransform);
    }

    internal bool TryUpdatePhysXMotion(bool forceTransform)
    {
      if (!IsMotionValid)
      {
        return false;
      }

      UpdatePhysXMotion(forceTransform);
      return true;
    }

    internal void UpdateMotionFromPhysX()
    {
      UpdateVelocityFromPhysX();
      // Velocity is merged as in _Update, and the pose is read from the rigidbody.
      SetTransform(_rigidbody.position, _rigidbody.rotation);
    }

    internal void SerializeMotion(Serialization.SerializationWriter writer)
    {
      BaseMotion motion = Motion;
      // Captures the live state into Motion before writing, so the stream reflects the current
      // frame.
      SaveMotion(motion);
      motion.Serialize(writer);
    }

    internal void DeserializeMotion(Serialization.SerializationReader reader)
    {
      BaseMotion motion = Motion;
      motion.Deserialize(reader);
      SetMotion(motion);
    }

    internal LockedMotion SaveLockedMotion(LockedMotion motion)
    {
      motion.EngineVelocity = _engine.Velocity;
      motion.GearBoxRatioId = _gearBox.RatioId;
      motion.EnginePosition = _engine.Position;
      motion.BrakingControlPosition = _brakingControl.Position;
      motion.SteeringControlPosition = _steeringControl.PositionCommand;

      return motion;
    }

    internal virtual void SetLockedMotion(LockedMotion motion)
    {
      _engine.Velocity = motion.EngineVelocity;
      // Locked motion engages the clutch fully with 1, whereas _SetMotion sets it to 0.
      _clutch.Position = 1f;
      _gearBox.RatioId = motion.GearBoxRatioId;
      _engine.Position = motion.EnginePosition;
      _brakingControl.Position = motion.BrakingControlPosition;
      _steeringControl.PositionCommand = motion.SteeringControlPosition;
    }

    internal virtual void PostSetLockedMotion()
    {
      _engine.PostSetMotionRec();
    }

    internal virtual BaseMotion SaveMotion()
    {
      // The base returns null; SetTransform with isRestartTransform needs an override.
      return null;
    }

    protected virtual void SaveMotion(BaseMotion motion)
    {
      motion.EngineVelocity = _engine.Velocity;
      motion.GearBoxRatioId = _gearBox.RatioId;
      motion.Velocity = Velocity;
      motion.AngularVelocity = AngularVelocity;
      motion.Position = Position;
      motion.Rotation = Rotation;
      motion.EnginePosition = _engine.Position;
      motion.ClutchPosition = _clutch.Position;
      motion.BrakingControlPosition = _brakingControl.Position;
      motion.SteeringControlPosition = _steeringControl.PositionCommand;
    }

    internal void SetMotion(BaseMotion motion)
    {
      _SetMotion(motion);
      PostSetMotion();
    }

    protected virtual void _SetMotion(BaseMotion motion)
    {
      _engine.Velocity = motion.EngineVelocity;
      _gearBox.RatioId = motion.GearBoxRatioId;
      Velocity = motion.Velocity;
      AngularVelocity = motion.AngularVelocity;
      Position = motion.Position;
      Rotation = motion.Rotation;
      _engine.Position = motion.EnginePosition;
      // The clutch is not restored from the motion; it is set to 0.
      _clutch.Position = 0f;
      _brakingControl.Position = motion.BrakingControlPosition;
      _steeringControl.PositionCommand = motion.SteeringControlPosition;
    }

    protected virtual void PostSetMotion()
    {
      _engine.PostSetMotionRec();
    }

    #endregion

    #region StraightLine

    private LinearMotionData GetStartStraightLineMotionData(float longitudinalVelocity)
    {
      for (int i = 0; i < _startStraightLineMotionData.Length; i++)
      {
        LinearMotionData motionData = _startStraightLineMotionData[i];
        // First entry strictly faster than the query, else the last: with entries at 10, 20 and 30
        // m/s, 15 gives 20, 20 gives 30 and 35 gives 30.
        if (motionData.LongitudinalVelocity > longitudinalVelocity)
        {
          return motionData;
        }
      }

      return _startStraightLineMotionData[_startStraightLineMotionData.Length - 1];
    }

    private bool TryGetStartStraightLineMotionData(float longitudinalVelocity, out LinearMotionData motionData)
    {
      if (_startStraightLineMotionData == null || _startStraightLineMotionData.Length == 0)
      {
        motionData = null;
        return false;
      }

      motionData = GetStartStraightLineMotionData(longitudinalVelocity);
      return true;
    }

    private LinearMotionData GetEndStraightLineMotionData(float longitudinalVelocity)
    {
      for (int i = 0; i < _endStraightLineMotionData.Length; i++)
      {
        LinearMotionData motionData = _endStraightLineMotionData[i];
        if (motionData.LongitudinalVelocity > longitudinalVelocity)
        {
          return motionData;
        }
      }

      return _endStraightLineMotionData[_endStraightLineMotionData.Length - 1];
    }


    private bool TryGetEndStraightLineMotionData(float longitudinalVelocity, out LinearMotionData motionData)
    {
      if (_endStraightLineMotionData == null || _endStraightLineMotionData.Length == 0)
      {
        motionData = null;
        return false;
      }

      motionData = GetEndStraightLineMotionData(longitudinalVelocity);
      return true;
    }

    private bool TryGetStraightLineMotionData(ref LinearMotionData motionData, float longitudinalVelocity, float coefficient)
    {
      // Both tables must be present; the result interpolates the two chosen entries by the
      // coefficient into the caller's object.
      if (!TryGetStartStraightLineMotionData(longitudinalVelocity, out LinearMotionData startMotionData) || !TryGetEndStraightLineMotionData(longitudinalVelocity, out LinearMotionData endMotionData))
      {
        return false;
      }

      motionData.Lerp(startMotionData, endMotionData, coefficient);

      return true;
    }

    internal bool TryGetStraightLineMotionData(ref LinearMotionData motionData, float longitudinalVelocity)
    {
      return TryGetStraightLineMotionData(ref motionData, longitudinalVelocity, _levelCoefficient);
    }
    #endregion

    #region Curve

    private float GetStartCurveMaxVelocity(float absCurvatureRadius)
    {
      // A near-zero radius returns MinVelocity, which is zero or negative.
      if (absCurvatureRadius < Mathf.Epsilon)
      {
        return _minVelocity;
      }

      float lowVelocityMaxVelocityThreshold = 10f;

      // The curve is keyed by curvature: a 50 m radius is looked up at 0.02.
      float maxVelocity = _startCurveMaxVelocityData.Evaluate(1f / absCurvatureRadius);

      if (IsSlowerThan(lowVelocityMaxVelocityThreshold))
      {
        // Below 10 m/s the limit blends from _maxVelocity at standstill toward the curve value at
        // 10 m/s.
        maxVelocity = Common.Utils.IntervalLerp(_velocity.magnitude, 0f, lowVelocityMaxVelocityThreshold, _maxVelocity, maxVelocity);
      }

      return maxVelocity;
    }

    private bool TryGetStartCurveMaxVelocity(float absCurvatureRadius, out float maxVelocity)
    {
      if (_startCurveMaxVelocityData == null)
      {
        // Missing data means no limit and false.
        maxVelocity = float.MaxValue;
        return false;
      }

      maxVelocity = GetStartCurveMaxVelocity(absCurvatureRadius);
      return true;
    }

    private float GetEndCurveMaxVelocity(float absCurvatureRadius)
    {
      if (absCurvatureRadius < Mathf.Epsilon)
      {
        return _minVelocity;
      }

      float lowVelocityMaxVelocityThreshold = 10f;

      float maxVelocity = _endCurveMaxVelocityData.Evaluate(1f / absCurvatureRadius);

      if (IsSlowerThan(lowVelocityMaxVelocityThreshold))
      {
        maxVelocity = Common.Utils.IntervalLerp(_velocity.magnitude, 0f, lowVelocityMaxVelocityThreshold, _maxVelocity, maxVelocity);
      }

      return maxVelocity;
    }

    private bool TryGetEndCurveMaxVelocity(float absCurvatureRadius, out float maxVelocity)
    {
      if (_endCurveMaxVelocityData == null)
      {
        maxVelocity = float.MaxValue;
        return false;
      }

      maxVelocity = GetEndCurveMaxVelocity(absCurvatureRadius);
      return true;
    }

    private bool TryGetCurveMaxVelocity(float absCurvatureRadius, float coefficient, out float maxVelocity)
    {
      if (!TryGetStartCurveMaxVelocity(absCurvatureRadius, out float startMaxVelocity) || !TryGetEndCurveMaxVelocity(absCurvatureRadius, out float endMaxVelocity))
      {
        maxVelocity = float.MaxValue;
        return false;
      }

      // Mathf.Lerp clamps the level to 0 to 1.
      maxVelocity = Mathf.Lerp(startMaxVelocity, endMaxVelocity, coefficient);

      return true;
    }

    internal bool TryGetCurveMaxVelocity(float absCurvatureRadius, out float maxVelocity)
    {
      return TryGetCurveMaxVelocity(absCurvatureRadius, _levelCoefficient, out maxVelocity);
    }

    #endregion

    #region Slope

    private float GetStartSlopeMaxVelocity(float slopeRadius)
    {
      // A zero or positive radius means no limit.
      if (slopeRadius >= 0f)
      {
        return float.MaxValue;
      }

      float lowVelocityMaxVelocityThreshold = 10f;

      // A negative radius is looked up at -1 / r: -100 gives 0.01.
      float maxVelocity = _startSlopeMaxVelocityData.Evaluate(-1f / slopeRadius);
      if (IsSlowerThan(lowVelocityMaxVelocityThreshold))
      {
        maxVelocity = Common.Utils.IntervalLerp(_velocity.magnitude, 0f, lowVelocityMaxVelocityThreshold, _maxVelocity, maxVelocity);
      }
      return maxVelocity;
    }

    private bool TryGetStartSlopeMaxVelocity(float slopeRadius, out float maxVelocity)
    {
      if (_startSlopeMaxVelocityData == null)
      {
        maxVelocity = float.MaxValue;
        return false;
      }

      maxVelocity = GetStartSlopeMaxVelocity(slopeRadius);
      return true;
    }

    private float GetEndSlopeMaxVelocity(float slopeRadius)
    {
      if (slopeRadius >= 0f)
      {
        return float.MaxValue;
      }

      float lowVelocityMaxVelocityThreshold = 10f;

      float maxVelocity = _endSlopeMaxVelocityData.Evaluate(-1f / slopeRadius);
      if (IsSlowerThan(lowVelocityMaxVelocityThreshold))
      {
        maxVelocity = Common.Utils.IntervalLerp(_velocity.magnitude, 0f, lowVelocityMaxVelocityThreshold, _maxVelocity, maxVelocity);
      }

      return maxVelocity;
    }

    private bool TryGetEndSlopeMaxVelocity(float slopeRadius, out float maxVelocity)
    {
      if (_endSlopeMaxVelocityData == null)
      {
        maxVelocity = float.MaxValue;
        return false;
      }

      maxVelocity = GetEndSlopeMaxVelocity(slopeRadius);
      return true;
    }

    private bool TryGetSlopeMaxVelocity(float slopeRadius, float coefficient, out float maxVelocity)
    {
      if (!TryGetStartSlopeMaxVelocity(slopeRadius, out float startMaxVelocity) || !TryGetEndSlopeMaxVelocity(slopeRadius, out float endMaxVelocity))
      {
        maxVelocity = float.MaxValue;
        return false;
      }

      maxVelocity = Mathf.Lerp(startMaxVelocity, endMaxVelocity, coefficient);

      return true;
    }

    internal bool TryGetSlopeMaxVelocity(float slopeRadius, out float maxVelocity)
    {
      return TryGetSlopeMaxVelocity(slopeRadius, _levelCoefficient, out maxVelocity);
    }

    #endregion

    #region SteeringControlPosition

    internal void SetSteeringControlPosition(float steeringControlPosition)
    {
      // A position from -1 to 1 becomes an integer on the replay scale, truncated by the cast, and
      // the property maps it back, so steering commands are quantized.
      ConvertedSteeringControlPosition = (int)Common.Utils.ClampedIntervalLerp(steeringControlPosition, -1f, 1f, 0, Replay.SteeringControlMaxPosition);
    }

    internal virtual Vector3 GetSteeringControlOrigin()
    {
      return _position;
    }

    internal virtual float GetSteeringControlPositionFromDirection(Vector3 directionCommand)
    {
      return 0f;
    }

    internal void SetSteeringControlPositionFromDirection(Vector3 directionCommand)
    {
      SetSteeringControlPosition(GetSteeringControlPositionFromDirection(directionCommand));
    }

    internal virtual float GetSteeringControlPositionFromTarget(Vector3 positionCommand)
    {
      return 0f;
    }

    internal void SetSteeringControlPositionFromTarget(Vector3 positionCommand)
    {
      SetSteeringControlPosition(GetSteeringControlPositionFromTarget(positionCommand));
    }

    internal virtual float GetCurvatureRadiusFromSteeringAngle(float steeringAngle)
    {
      return 0f;
    }

    internal virtual float GetSteeringAngleFromCurvatureRadius(float curvatureRadius)
    {
      return 0f;
    }

    internal float GetSteeringControlPositionFromCurvatureRadius(float curvatureRadius)
    {
      float steeringAngle = GetSteeringAngleFromCurvatureRadius(curvatureRadius);

      // The base returns 0 for the angle, so subclasses supply the geometry.
      return _steeringControl.GetPositionFromAngle(steeringAngle);
    }

    #endregion

    internal void ComputeConstraint(JointConstraint constraint)
    {
      // Velocity change at the anchor along the constraint vector per unit impulse there.
      float impulseToVelocityCoefficient = GetImpulseToVelocityCoefficient(constraint.FirstAnchor, constraint.Vector, constraint.FirstAnchor, constraint.Vector);
      if (Mathf.Abs(impulseToVelocityCoefficient) > Mathf.Epsilon)
      {
        // Impulse reaching the requested velocity offset, clamped to plus or minus MaxImpulse: at
        // the centre of mass of 1000 kg, 0.5 m/s needs 500 N·s.
        constraint.ImpulseNorm = Mathf.Clamp(constraint.VelocityOffset / impulseToVelocityCoefficient, -constraint.MaxImpulse, constraint.MaxImpulse);
      }
    }

    internal void ComputeConstraints(JointConstraint firstConstraint, JointConstraint secondConstraint)
    {
      float impulseToVelocityCoefficient = GetImpulseToVelocityCoefficient(firstConstraint.FirstAnchor, firstConstraint.Vector, firstConstraint.FirstAnchor, firstConstraint.Vector);
      float impulseToVelocityCrossCoefficient = GetImpulseToVelocityCoefficient(secondConstraint.FirstAnchor, secondConstraint.Vector, firstConstraint.FirstAnchor, firstConstraint.Vector);
      float inverseDualImpulseToVelocityCrossCoefficient = GetImpulseToVelocityCoefficient(secondConstraint.FirstAnchor, secondConstraint.Vector, secondConstraint.FirstAnchor, secondConstraint.Vector);

      // Two coupled constraints solved by Cramer's rule with one shared cross term: k11 = k22 =
      // 0.002, k12 = 0.001 and offsets 1 and 0 give impulses 666.7 and -333.3.
      float determinant = (impulseToVelocityCoefficient * inverseDualImpulseToVelocityCrossCoefficient) - (impulseToVelocityCrossCoefficient * impulseToVelocityCrossCoefficient);
      // Nearly singular systems leave both impulses unchanged.
      if (Mathf.Abs(determinant) > Mathf.Epsilon)
      {
        float impulseNorm = ((firstConstraint.VelocityOffset * inverseDualImpulseToVelocityCrossCoefficient) - (secondConstraint.VelocityOffset * impulseToVelocityCrossCoefficient)) / determinant;
        // Each result is clamped separately after solving.
        firstConstraint.ImpulseNorm = Mathf.Clamp(impulseNorm, -firstConstraint.MaxImpulse, firstConstraint.MaxImpulse);

        impulseNorm = ((secondConstraint.VelocityOffset * impulseToVelocityCoefficient) - (firstConstraint.VelocityOffset * impulseToVelocityCrossCoefficient)) / determinant;
        secondConstraint.ImpulseNorm = Mathf.Clamp(impulseNorm, -secondConstraint.MaxImpulse, secondConstraint.MaxImpulse);
      }
    }

    internal void ApplyConstraint(JointConstraint constraint, bool applyFilter, float antiPitchCoefficient = -1f, float antiRollCoefficient = -1f)
    {
      // Applied at the first anchor with the optional pitch and roll filter.
      AddImpulseAtAnchor(constraint.Impulse, constraint.FirstAnchor, applyFilter, antiPitchCoefficient, antiRollCoefficient);
    }

    internal float GetImpulseToVelocityCoefficient(Vector3 impulseAnchor, Vector3 impulseVector, Vector3 velocityOffsetAnchor, Vector3 velocityOffsetVector)
    {
      // Unit-impulse response projected on the requested direction.
      Vector3 velocityOffset = default(Vector3), angularVelocityOffset = default(Vector3);
      GetVelocityOffset(impulseAnchor, impulseVector, velocityOffsetAnchor, ref velocityOffset, ref angularVelocityOffset);
      return velocityOffset.DotProduct(velocityOffsetVector);
    }

    #region Wheel

    public virtual int GetWheelCount()
    {
      return 0;
    }

    public virtual Wheel[] GetWheels()
    {
      return null;
    }

    public virtual int GetWheelCountOnGround()
    {
      return 0;
    }

    public virtual bool AllWheelsOnGround()
    {
      return false;
    }

    public virtual bool NoWheelOnGround()
    {
      return false;
    }

    public virtual bool AllDrivenWheelsOnGround()
    {
      return false;
    }

    public virtual int GetWheelCountFarFromGround()
    {
      return 0;
    }

    public virtual bool AllWheelsFarFromGround()
    {
      return false;
    }

    public virtual bool NoWheelFarFromGround()
    {
      return false;
    }

    internal virtual Vector3 ComputeGroundNormal()
    {
      // Zero means no ground data in the base class.
      return Vector3.zero;
    }

    internal bool AreWheelsForcedAtRest()
    {
      return _flags.GetBit((int)DynamicsFlag.WheelsForcedAtRest);
    }

    internal virtual void ForceWheelsAtRest(bool areWheelsForcedAtRest)
    {
      _flags.SetBit((int)DynamicsFlag.WheelsForcedAtRest, areWheelsForcedAtRest);
    }

    internal bool AreWheelsForcedAtClampedLowerStop()
    {
      return _flags.GetBit((int)DynamicsFlag.WheelsForcedAtClampedLowerStop);
    }

    internal virtual void ForceWheelsAtClampedLowerStop(bool areWheelsForcedAtClampedLowerStop)
    {
      _flags.SetBit((int)DynamicsFlag.WheelsForcedAtClampedLowerStop, areWheelsForcedAtClampedLowerStop);
    }

    internal bool AreWheelsForcedAtUpperStop()
    {
      return _flags.GetBit((int)DynamicsFlag.WheelsForcedAtUpperStop);
    }

    internal virtual void ForceWheelsAtUpperStop(bool areWheelsForcedAtUpperStop)
    {
      _flags.SetBit((int)DynamicsFlag.WheelsForcedAtUpperStop, areWheelsForcedAtUpperStop);
    }

    #endregion

    #region Replay

    public float GetDeltaTime(float frameCount)
    {
      float simulationDelta = 0f;
      if (!IsGamePaused && !IsTimeLocked && !IsRewinding)
      {
        // Real time since the last simulated fixed update: 8 ms adds 0.008 s; frozen while paused,
        // time-locked or rewinding.
        simulationDelta = 0.001f * (_timer.ElapsedMilliseconds - _fixedUpdateTime);
      }

      if (HasReplayWriter)
      {
        return _replayWriter.GetDeltaTime(frameCount) + simulationDelta;
      }

      if (HasReplayReader)
      {
        return _replayReader.GetDeltaTime(frameCount) + simulationDelta;
      }
      // Without replay objects, 50 frames back at 0.02 s is 1 s plus the gap.
      return (_frameCount - frameCount) * FixedDeltaTime + simulationDelta;
    }

    public float GetTime()
    {
      float simulationDelta = 0f;
      if (!IsGamePaused && !IsTimeLocked && !IsRewinding)
      {
        simulationDelta = 0.001f * (_timer.ElapsedMilliseconds - _fixedUpdateTime);
      }

      // Frame 500 at 0.02 s with an 8 ms gap gives 10.008 s.
      return FrameCount * FixedDeltaTime + simulationDelta;
    }

    public float GetExpectedRaceTime(float frameCount)
    {
      if (HasReplayWriter)
      {
        return _replayWriter.ComputeExpectedRaceTime(frameCount);
      }

      if (HasReplayReader)
      {
        return _replayReader.ComputeExpectedRaceTime(frameCount);
      }

      // Elapsed time scaled by the completed fraction: 30 s at 0.25 gives 120 s.
      return _frameCount * FixedDeltaTime / RacingLineAnalyzer.RaceCompleteCoefficient;
    }

    public void StartWritingReplay(ReplayMode replayMode, bool writeReplayDebug)
    {
      lock (_fixedUpdateLocker)
      {
        // Any previous writer is stopped first and its content discarded.
        TryStopWritingReplay();

        if (_rewinderUserData.Count != 0)
        {
          // The writer gets a snapshot of the rewinder list, so data added later is not recorded.
          _replayWriter = BaseReplayWriter.CreateInstance(this, replayMode, IsOpponent, _rewinderUserData.ToArray(), _rewinderUserDataBufferSize, writeReplayDebug);
        }
        else
        {
          _replayWriter = BaseReplayWriter.CreateInstance(this, replayMode, IsOpponent, null, 0, writeReplayDebug);
        }
      }
    }


    private bool TryStopWritingReplay()
    {
      byte[] replayContent;
      float duration;
      return TryStopWritingReplay(out replayContent, out duration);
    }


    public bool TryStopWritingReplay(out byte[] replayContent, out float duration)
    {
      if (_replayWriter == null)
      {
        replayContent = null;
        duration = -1f;
        return false;
      }

      lock (_fixedUpdateLocker)
      {
        // The writer is disposed but stays referenced, so HasReplayWriter stays true until a new
        // writer replaces it.
        bool isSuccess = _replayWriter.TryStop(out replayContent);
        duration = _replayWriter.Duration;
        _replayWriter.Dispose();
        return isSuccess;
      }
    }

    private void DisposeReplayWriter()
    {
      lock (_fixedUpdateLocker)
      {
        _replayWriter.Dispose();
        _replayWriter = null;
      }
    }

    private bool TryDisposeReplayWriter()
    {
      if (_replayWriter == null)
      {
        return false;
      }

      DisposeReplayWriter();
      return true;
    }

    public void StartReadingReplay(byte[] replayContent, bool isMotionLocked, bool readReplayDebug)
    {
      lock (_fixedUpdateLocker)
      {
        // The vehicle is restarted through _Start, then the first frame is read at the unscaled
        // step and the rigidbody moved there.
        Start();
        TryDisposeReplayReader();

        try
        {
          if (_rewinderUserData.Count != 0)
          {
            _replayReader = BaseReplayReader.CreateInstance(this, replayContent, _rewinderUserData.ToArray(), _rewinderUserDataBufferSize, readReplayDebug);
          }
          else
          {
            _replayReader = BaseReplayReader.CreateInstance(this, replayContent, null, 0, readReplayDebug);
          }

          ReplayFixedUpdate(FixedDeltaTime);
          UpdatePhysXTransform(false);
          // Set directly; the next UpdateMotionLockedState overrides it when
          // IsMotionLockedNextUpdate differs.
          IsMotionLocked = isMotionLocked;
        }
        catch (Exception exception)
        {
          // On failure the reader is dropped and the vehicle restarts from its initial motion.
          Debug.LogWarning(String.Format("StartReadingReplay exception: {0}", exception));
          TryDisposeReplayReader();
          Restart();
        }
      }
    }

    public void RestartReadingReplay(bool isMotionLocked)
    {
      lock (_fixedUpdateLocker)
      {
        Restart();
        // Requires a reader; TryRestartReadingReplay checks for one.
        _replayReader.Restart();
        ReplayFixedUpdate(FixedDeltaTime);
        UpdatePhysXTransform(false);
        IsMotionLocked = isMotionLocked;
      }
    }

    public bool TryRestartReadingReplay(bool isMotionLocked)
    {
      if (_replayReader == null)
      {
        return false;
      }

      RestartReadingReplay(isMotionLocked);
      return true;
    }

    public bool TryStopReadingReplay(bool disposeReplayReader)
    {
      if (_replayReader == null)
      {
        return false;
      }

      lock (_fixedUpdateLocker)
      {
        bool isSuccess = _replayReader.TryStop();
        // The stop result is reported even when the reader is disposed.
        if (disposeReplayReader)
        {
          DisposeReplayReader();
        }
        return isSuccess;
      }
    }

    private void DisposeReplayReader()
    {
      lock (_fixedUpdateLocker)
      {
        _replayReader.Dispose();
        _replayReader = null;
      }
    }

    private bool TryDisposeReplayReader()
    {
      if (_replayReader == null)
      {
        return false;
      }

      DisposeReplayReader();
      return true;
    }

    #endregion

    #region Rewind

    public void Destroy()
    {
    }

    public int GetBufferSize()
    {
      // Sized for the float and bool TryWrite writes: 4 + 1 = 5 bytes.
      return sizeof(float) + sizeof(bool);
    }

    public bool TryWrite(Serialization.SerializationWriter writer)
    {
      writer.Write(_totalElapsedTime);
      writer.Write(_hasCollision);
      return true;
    }

    public bool TryRead(Serialization.SerializationReader reader, float timeOffset)
    {
      _totalElapsedTime = reader.ReadSingle();
      _hasCollision = reader.ReadBoolean();
      return true;
    }

    public void StartRewinding()
    {
      bool hasCollision = _hasCollision;

      // Collision is turned off for the rewind while the remembered flag is kept, so StopRewinding
      // can reapply it, possibly as rewound by TryRead.
      HasCollision = false;
      _hasCollision = hasCollision;
    }

    public void StopRewinding()
    {
      HasCollision = _hasCollision;
    }

    private bool TryStartRewinding()
    {
      lock (_fixedUpdateLocker)
      {
        // Each setter acts only on an existing writer or reader; with neither, nothing rewinds and
        // false is returned.
        IsReplayWriterRewinding = true;
        IsReplayReaderRewinding = true;

        if (!IsRewinding)
        {
          return false;
        }

        // Real time stops so GetTime adds no gap during the rewind.
        _timer.Stop();
        TryRaiseEvent(EventType.StartRewinding);

        return true;
      }
    }

    public void AddRewinderUserData(IRewinderUserData userData)
    {
      // Must be registered before a writer or reader is created, since they take a snapshot of the
      // list.
      _rewinderUserData.Add(userData);
      _rewinderUserDataBufferSize += userData.GetBufferSize();
    }

    private bool TryRewindReplayWriter(float timeShift)
    {
      return IsReplayWriterRewinding && _replayWriter.TryRewind(timeShift);
    }

    private bool TryRewindReplayReader(float timeShift)
    {
      return IsReplayReaderRewinding && _replayReader.TryRewind(timeShift);
    }

    public bool TryRewind(float timeShift)
    {
      lock (_fixedUpdateLocker)
      {
        // A non-short-circuit OR makes both the writer and the reader rewind even when the first
        // succeeds.
        return TryRewindReplayWriter(timeShift) |
               TryRewindReplayReader(timeShift);
      }
    }

    private bool TryStopRewinding()
    {
      lock (_fixedUpdateLocker)
      {
        IsReplayWriterRewinding = false;
        IsReplayReaderRewinding = false;

        if (IsRewinding)
        {
          return false;
        }

        // PhysX is snapped to the rewound motion before simulation resumes.
        UpdatePhysXMotion(true);

        // reset time in order to avoid oscillation around the predited position
        _elapsedTime = 0f;
        _timer.Start();
        TryRaiseEvent(EventType.StopRewinding);

        return true;
      }
    }

    #endregion

    public void ComputeRelativeRaceDataFrom(Dynamics opponentDynamics, ref OpponentRaceData opponentRaceData)
    {
      opponentRaceData.Dynamics = opponentDynamics;
      // Valid only once the opponent has a non-negative racing line distance.
      opponentRaceData.IsValid = opponentDynamics.RacingLineDistance >= 0f;
      opponentRaceData.LongitudinalVelocity = opponentDynamics.LongitudinalVelocity;
      // Relative velocity in this vehicle's local axes.
      opponentRaceData.LocalRelativeVelocity = GetLocalVector(opponentDynamics.Velocity - Velocity);
      opponentRaceData.SteeringControlPosition = opponentDynamics.SteeringControl.Position;
      opponentRaceData.RacingLineLateralDeviation = opponentDynamics.RacingLineLateralDeviation - RacingLineLateralDeviation;
      // Gap along the racing line minus both half-lengths: 1020 against 1000 m on a 3000 m lap
      // with half-lengths 2.2 and 2.3 gives 15.5 m. C# % keeps the dividend's sign, so an opponent
      // behind gives a negative gap.
      float racingLineDistanceOffset = ((opponentDynamics.RacingLineDistance - RacingLineDistance) % RaceLapLength) - (opponentDynamics.Collider.LocalBounds.extents.z + _collider.LocalBounds.extents.z);
      opponentRaceData.RacingLineLapDistanceOffset = racingLineDistanceOffset;
      Vector3 localOffset;
      Vector3 localOverlappingCoefficient;
      // The collider computes the offset and overlap coefficients in local axes.
      _collider.ComputeOverlappingData(opponentDynamics, out localOffset, out localOverlappingCoefficient);
      opponentRaceData.LocalOffset = localOffset;
      opponentRaceData.LocalOverlappingCoefficient = localOverlappingCoefficient;
    }

    private bool TryUpdateOpponentsData()
    {
      // reset hero & opponent data
      _heroRaceData = null;
      // Selections are cleared first, so a skipped scan leaves them null.
      _lateralOpponentRaceData = null;
      _frontOpponentRaceData = null;
      _heroLateralOpponentRaceData = null;
      _heroFrontOpponentRaceData = null;

      // early return on opponent count
      int opponentCount = OpponentCount;
      // Without opponents nothing else is computed.
      if (opponentCount == 0)
      {
        return false;
      }

      // reorder opponent array
      Array.Sort(_opponentRaceDataArray);

      // update hero data
      if (IsHero)
      {
        // Hero only: after sorting, the first OpponentCountWithFx opponents get FX and the static
        // colliding flag is recomputed.
        IsHeroHasOpponentColliding = false;
        for (int i = 0; i < OpponentCount; i++)
        {
          Dynamics opponentDynamics = _opponentRaceDataArray[i].Dynamics;
          opponentDynamics.AreFxEventsRaised = i < _opponentCountWithFx;
          IsHeroHasOpponentColliding |= opponentDynamics.Collider.IsColliding;
        }
      }

      // The nearest-opponent search runs only when vehicle collisions are enabled.
      if (!BaseCollider.IsCollisionBetweenVehiclesEnabled)
      {
        return true;
      }

      OpponentRaceData lateralOpponentRaceData = null;
      OpponentRaceData frontOpponentRaceData = null;
      float lateralDistance = float.MaxValue;
      float frontDistance = float.MaxValue;

      for (int i = 0; i < opponentCount; i++)
      {
        OpponentRaceData opponentRaceData = _opponentRaceDataArray[i];

        // Opponents not yet on the racing line are skipped.
        if (!opponentRaceData.IsValid)
        {
          continue;
        }

        // update lateral data
        if (Mathf.Abs(opponentRaceData.LocalOverlappingCoefficient.x) <= 0.05f && Mathf.Abs(opponentRaceData.LocalOverlappingCoefficient.z) > 0f)
        {
          // Side-by-side test: lateral overlap coefficient within 0.05 and some longitudinal
          // overlap; the smallest lateral offset wins.
          float absLocalOffsetX = Mathf.Abs(opponentRaceData.LocalOffset.x);
          if (absLocalOffsetX < lateralDistance)
          {
            lateralDistance = absLocalOffsetX;
            lateralOpponentRaceData = opponentRaceData;
          }

          if (opponentRaceData.IsHero)
          {
            _heroLateralOpponentRaceData = opponentRaceData;
          }
        }

        // update longitudinal data
        if (opponentRaceData.LocalOffset.z >= 0f && Mathf.Abs(opponentRaceData.LocalOverlappingCoefficient.x) > 0f && opponentRaceData.LocalOverlappingCoefficient.z >= 0f)
        {
          // Ahead test: non-negative longitudinal offset, some lateral overlap and non-negative
          // longitudinal overlap; the smallest forward offset wins.
          if (opponentRaceData.LocalOffset.z < frontDistance)
          {
            frontDistance = opponentRaceData.LocalOffset.z;
            frontOpponentRaceData = opponentRaceData;
          }

          if (opponentRaceData.IsHero)
          {
            _heroFrontOpponentRaceData = opponentRaceData;
          }
        }

        if (opponentRaceData.IsHero)
        {
          _heroRaceData = opponentRaceData;
        }
      }

      // The winners are published only after the whole scan.
      _lateralOpponentRaceData = lateralOpponentRaceData;
      _frontOpponentRaceData = frontOpponentRaceData;

      return true;
    }

    #endregion

    #endregion
  }
}
