/*
 * Simulates a gearbox that links an input shaft, held through an anchor, to an output shaft it
 * creates and owns. For each gear id it stores a ratio together with precomputed inverse, square
 * and inverse-square values, and combines the current ratio with the final ratio into global
 * ratios. These ratios are used to pass velocities and reflected inertias between the two far
 * shaft anchors. Each Update call first derives pedal, neutral and declutch decisions, then
 * dispatches on the Reverse, Neutral, Drive, ShiftingDown or ShiftingUp state. A shift request
 * records a target in _shiftedRatioId and enters a shifting state; UpdateShifting applies that
 * target once the clutch and timer allow. Applying a gear rebuilds the drivetrain data through
 * UpdateDataRec, while description and variable serialization read and write fields in a fixed
 * order.
 */
using UnityEngine;

using Drasario.Common;
using Drasario.Serialization;

using Object = UnityEngine.Object;

namespace Drasario.Vehicle
{
	public sealed class GearBox : BaseMechanism
	{
		/// <summary>
		/// Starts at the Count sentinel, so IsAutomatic, IsManual and IsSemiAutomatic are all false
		/// until a description is deserialized.
		/// </summary>
		private GearBoxType _type = GearBoxType.Count;

		private GearBoxMode _mode;

		private GearBoxState _state = GearBoxState.Neutral;

		/// <summary>
		/// The input shaft belongs to a neighbouring component and is only referenced through this
		/// anchor; the output shaft is constructed here and destroyed in DestroyRec.
		/// </summary>
		private ShaftAnchor _inputShaftAnchor;

		private Shaft _outputShaft;

		private Engine _engine;

		private Clutch _clutch;

		private BrakingControl _brakingControl;

		/// <summary>
		/// Current efficiency, kept equal to the interpolation between _startEfficiency and
		/// _endEfficiency at _efficiencyLevel by the EfficiencyLevel setter.
		/// </summary>
		private float _efficiency = 1.0f;

		private float _startEfficiency = 1.0f;

		private float _endEfficiency = 1.0f;

		private float _efficiencyLevel;

		/// <summary>
		/// Indexed by GearBoxGear and null until a description is deserialized, so the inertia
		/// getters and UpdateInputRec/UpdateOutputRec need that to have happened first.
		/// </summary>
		private float[] _gearInertiaArray;

		/// <summary>
		/// Four parallel arrays indexed by GearBoxRatio; SetRatio keeps the inverse, square and
		/// inverse-square entries consistent with the raw ratio, so write ratios only through it.
		/// </summary>
		private float[] _ratioArray = new float[(int)GearBoxRatio.Count];

		private float[] _invRatioArray = new float[(int)GearBoxRatio.Count];

		private float[] _sqrRatioArray = new float[(int)GearBoxRatio.Count];

		private float[] _invSqrRatioArray = new float[(int)GearBoxRatio.Count];

		/// <summary>
		/// Holds Ratio*FinalRatio and its inverse for the currently applied gear;
		/// UpdateGlobalRatios must run after every gear or ratio change before these values are
		/// read.
		/// </summary>
		private float[] _globalRatioArray = new float[(int)GearBoxGlobalRatio.Count];

		/// <summary>
		/// Per-gear longitudinal velocity reached at engine red line, refilled by UpdateData and
		/// compared against vehicle speed for automatic up-shifts.
		/// </summary>
		private float[] _longitudinalVelocityAtRedLineArray;

		private float _startShiftTimeDown = 1.0f;

		private float _endShiftTimeDown = 1.0f;

		private float _startShiftTimeUp = 1.0f;

		private float _endShiftTimeUp = 1.0f;

		/// <summary>
		/// Interpolation level for the shift times; the two _shiftTime fields below are derived
		/// from it by the ShiftingLevel setter.
		/// </summary>
		private float _shiftingLevel;

		private float _shiftTimeDown;

		private float _shiftTimeUp;

		/// <summary>
		/// Shared timer: the Neutral state counts it toward _reverseTime and UpdateShifting counts
		/// it toward the shift time; TrySetShiftedRatioId resets it whenever a new target is
		/// accepted.
		/// </summary>
		private float _elapsedTime;

		private float _reverseTime;

		/// <summary>
		/// Fraction of red line used as the down-shift threshold in UpdateShiftingFlags; the
		/// up-shift coefficient below scales the red-line longitudinal velocity instead.
		/// </summary>
		private float _autoShiftDownCoefficient = 0.8f;

		private float _autoShiftUpCoefficient = 0.8f;

		/// <summary>
		/// Both bounds start at the Count sentinel and are set by deserialization;
		/// TrySetShiftedRatioId clamps every requested gear into [_minRatioId, _maxRatioId].
		/// </summary>
		private GearBoxRatio _minRatioId = GearBoxRatio.Count;

		private GearBoxRatio _maxRatioId = GearBoxRatio.Count;

		/// <summary>
		/// _ratioId is the gear actually applied to the drivetrain, while _shiftedRatioId is the
		/// pending target; the two are equal whenever no shift is in progress.
		/// </summary>
		private GearBoxRatio _ratioId = GearBoxRatio.Neutral;

		private GearBoxRatio _shiftedRatioId = GearBoxRatio.Neutral;

		/// <summary>
		/// Smooths Rpm, which UpdateRec feeds every tick, and supplies the OutputShaftRpm reported
		/// in events.
		/// </summary>
		private ValueLowPassFilter _rpmFilter = new ValueLowPassFilter(5, 0.0f);

		/// <summary>
		/// A single instance is reused for every event raised, so its fields carry the latest state
		/// rather than a per-event copy.
		/// </summary>
		private GearBoxEventArgs _eventArgs = new GearBoxEventArgs();

		internal GearBox(Dynamics dynamics):
			base(dynamics)
		{
			_inputShaftAnchor            = new ShaftAnchor(this);
			_outputShaft                 = new Shaft(this);
			// Sized to every GearBoxRatio so UpdateData can index any gear id, including Final.
			_longitudinalVelocityAtRedLineArray = new float[(int)GearBoxRatio.Count];
		}

		[FieldColor(0.8f, 0.5f, 0.5f)] public bool IsAutoReverseEnabled
		{
			get
			{
				// Reports false unless Reverse is also the lowest allowed gear, so excluding
				// reverse from the range disables automatic reversing even with the flag set.
				return _flags.GetBit((int)GearBoxFlag.AutoReverseEnabled) && _minRatioId == GearBoxRatio.Reverse;
			}
			set
			{
				_flags.SetBit((int)GearBoxFlag.AutoReverseEnabled, value);
			}
		}

		[ShowInDebug] [FieldColor(0.4f, 0.6f, 0.8f)] public bool IsNeutralStateForced
		{
			get
			{
				return _flags.GetBit((int)GearBoxFlag.NeutralStateForced);
			}
			set
			{
				_flags.SetBit((int)GearBoxFlag.NeutralStateForced, value);
			}
		}

		/// <summary>
		/// This and the following four shifting flags are recomputed by UpdateShiftingFlags on each
		/// velocity update and cleared by TrySetRatioId whenever the applied gear changes.
		/// </summary>
		[ShowInDebug] [FieldColor(0.4f, 0.6f, 0.8f)] public bool IsShiftingToReverseEnabled
		{
			get
			{
				return _flags.GetBit((int)GearBoxFlag.ShiftingToReverseEnabled);
			}
			set
			{
				_flags.SetBit((int)GearBoxFlag.ShiftingToReverseEnabled, value);
			}
		}

		[ShowInDebug] [FieldColor(0.4f, 0.6f, 0.8f)] public bool IsShiftingToNeutralEnabled
		{
			get
			{
				return _flags.GetBit((int)GearBoxFlag.ShiftingToNeutralEnabled);
			}
			set
			{
				_flags.SetBit((int)GearBoxFlag.ShiftingToNeutralEnabled, value);
			}
		}

		[ShowInDebug] [FieldColor(0.4f, 0.6f, 0.8f)] public bool IsShiftingToDriveEnabled
		{
			get
			{
				return _flags.GetBit((int)GearBoxFlag.ShiftingToDriveEnabled);
			}
			set
			{
				_flags.SetBit((int)GearBoxFlag.ShiftingToDriveEnabled, value);
			}
		}

		[ShowInDebug] [FieldColor(0.4f, 0.6f, 0.8f)] public bool IsShiftingDownEnabled
		{
			get
			{
				return _flags.GetBit((int)GearBoxFlag.ShiftingDownEnabled);
			}
			set
			{
				_flags.SetBit((int)GearBoxFlag.ShiftingDownEnabled, value);
			}
		}

		[ShowInDebug] [FieldColor(0.4f, 0.6f, 0.8f)] public bool IsShiftingUpEnabled
		{
			get
			{
				return _flags.GetBit((int)GearBoxFlag.ShiftingUpEnabled);
			}
			set
			{
				_flags.SetBit((int)GearBoxFlag.ShiftingUpEnabled, value);
			}
		}

		/// <summary>
		/// Recomputed at the start of each Update; the Reverse and Drive handlers may then raise it
		/// again before Update uses it to push the automatic clutch open.
		/// </summary>
		[ShowInDebug] [FieldColor(0.4f, 0.6f, 0.8f)] public bool IsDeclutchForced
		{
			get
			{
				return _flags.GetBit((int)GearBoxFlag.DeclutchForced);
			}
			private set
			{
				_flags.SetBit((int)GearBoxFlag.DeclutchForced, value);
			}
		}

		/// <summary>
		/// Raised only inside UpdateShifting, when a manual box shifts while the clutch is still
		/// engaged; it is reset at the start of every UpdateShifting call.
		/// </summary>
		[FieldColor(0.4f, 0.6f, 0.8f)] public bool IsCracking
		{
			get
			{
				return _flags.GetBit((int)GearBoxFlag.Cracking);
			}
			private set
			{
				_flags.SetBit((int)GearBoxFlag.Cracking, value);
			}
		}

		/// <summary>
		/// Once set by a crack, this stays true until the target is neutral or equals the applied
		/// gear again, which blocks the manual shift from completing in the meantime.
		/// </summary>
		[ShowInDebug] [FieldColor(0.4f, 0.6f, 0.8f)] public bool IsShiftingLocked
		{
			get
			{
				return _flags.GetBit((int)GearBoxFlag.ShiftingLocked);
			}
			private set
			{
				_flags.SetBit((int)GearBoxFlag.ShiftingLocked, value);
			}
		}

		[FieldColor(0.4f, 0.6f, 0.8f)] public GearBoxType Type
		{
			get
			{
				return _type;
			}
			private set
			{
				// A locked type ignores changes made through this setter; deserialization writes
				// _type directly and so bypasses the lock.
				if (_type != value && !IsTypeLocked)
				{
					_type = value;
				}
			}
		}

		[ShowInDebug] [FieldColor(0.4f, 0.6f, 0.8f)] public bool IsTypeLocked
		{
			get
			{
				return _flags.GetBit((int)GearBoxFlag.TypeLocked);
			}
			internal set
			{
				_flags.SetBit((int)GearBoxFlag.TypeLocked, value);
			}
		}

		[ShowInDebug] [FieldColor(0.4f, 0.6f, 0.8f)] public bool IsAutomatic
		{
			get
			{
				return _type == GearBoxType.Automatic;
			}
		}

		[ShowInDebug] [FieldColor(0.4f, 0.6f, 0.8f)] public bool IsManual
		{
			get
			{
				return _type == GearBoxType.Manual;
			}
		}

		[ShowInDebug] [FieldColor(0.4f, 0.6f, 0.8f)] public bool IsSemiAutomatic
		{
			get
			{
				return _type == GearBoxType.SemiAutomatic;
			}
		}

		[ShowInDebug] [FieldColor(0.4f, 0.6f, 0.8f)] public GearBoxMode Mode
		{
			get
			{
				return _mode;
			}
			private set
			{
				_mode = value;
			}
		}

		[ShowInDebug] [FieldColor(0.4f, 0.6f, 0.8f)] public bool IsStandardMode
		{
			get
			{
				return _mode == GearBoxMode.Standard;
			}
		}

		[ShowInDebug] [FieldColor(0.4f, 0.6f, 0.8f)] public bool IsBurningMode
		{
			get
			{
				return _mode == GearBoxMode.Burning;
			}
		}

		[FieldColor(0.4f, 0.6f, 0.8f)] public GearBoxState State
		{
			get
			{
				return _state;
			}
			private set
			{
				_state = value;
			}
		}

		[ShowInDebug] [FieldColor(0.4f, 0.6f, 0.8f)] public bool IsReverseState
		{
			get
			{
				return _state == GearBoxState.Reverse;
			}
		}

		[ShowInDebug] [FieldColor(0.4f, 0.6f, 0.8f)] public bool IsDriveState
		{
			get
			{
				return _state == GearBoxState.Drive;
			}
		}
		
		[ShowInDebug] [ShowSubObjects] public Shaft InputShaft
		{
			get
			{
				return _inputShaftAnchor.Shaft;
			}
			internal set
			{
				_inputShaftAnchor.Shaft = value;
			}
		}

		[ShowInDebug] [ShowSubObjects] public Shaft OutputShaft
		{
			get
			{
				return _outputShaft;
			}
		}

		[HideInInspector] public ShaftAnchor InputShaftAnchor
		{
			get
			{
				return _inputShaftAnchor;
			}
		}

		/// <summary>
		/// This is the anchor on the gearbox end of the owned output shaft; the Other* anchors
		/// below sit at the far ends of the input and output shafts.
		/// </summary>
		[HideInInspector] public ShaftAnchor OutputShaftAnchor
		{
			get
			{
				return _outputShaft.InputShaftAnchor;
			}
		}

		[HideInInspector] public ShaftAnchor OtherInputShaftAnchor
		{
			get
			{
				return InputShaft.InputShaftAnchor;
			}
		}

		[HideInInspector] public ShaftAnchor OtherOutputShaftAnchor
		{
			get
			{
				return _outputShaft.OutputShaftAnchor;
			}
		}
		
		[FieldColor(0.4f, 0.6f, 0.8f)] public float Efficiency
		{
			get
			{
				return _efficiency;
			}
		}

		[FieldColor(0.8f, 0.0f, 0.5f)] public float EfficiencyLevel
		{
			get
			{
				return _efficiencyLevel;
			}
			private set
			{
				// Clamped to [0,1] so the efficiency never leaves the range between the start and
				// end bounds.
				var efficiencyLevel = Mathf.Clamp01(value);
				_efficiencyLevel    = efficiencyLevel;
				_efficiency         = Utils.Lerp(_startEfficiency, _endEfficiency, efficiencyLevel);
			}
		}

		[FieldColor(0.8f, 0.0f, 0.5f)] public float StartEfficiency
		{
			get
			{
				return _startEfficiency;
			}
			set
			{
				_startEfficiency = Mathf.Max(0.0f, value);
				// Re-assigning the current level recomputes _efficiency against the new bound;
				// EndEfficiency does the same.
				EfficiencyLevel  = _efficiencyLevel;
			}
		}

		[FieldColor(0.8f, 0.0f, 0.5f)] public float EndEfficiency
		{
			get
			{
				return _endEfficiency;
			}
			set
			{
				_endEfficiency  = Mathf.Max(0.0f, value);
				EfficiencyLevel = _efficiencyLevel;
			}
		}

		[FieldColor(0.4f, 0.6f, 0.8f)] public float InputInertia
		{
			get
			{
				// Adds the gearbox's own input gear inertia to the inertia seen at the far end of
				// the input shaft.
				return GetGearInertia(GearBoxGear.Input) + OtherInputShaftAnchor.Inertia;
			}
		}

		[FieldColor(0.4f, 0.6f, 0.8f)] public float OutputInertia
		{
			get
			{
				return GetGearInertia(GearBoxGear.Output) + OtherOutputShaftAnchor.Inertia;
			}
		}

		[FieldColor(0.8f, 0.5f, 0.5f)] public float ReverseRatio
		{
			get
			{
				return GetRatio(GearBoxRatio.Reverse);
			}
			set
			{
				// Reverse is forced to be zero or negative and forward gears to be zero or
				// positive, so the sign of a ratio tells direction; FinalRatio has no clamp.
				SetRatio(GearBoxRatio.Reverse, Mathf.Min(value, 0.0f));
			}
		}

		[FieldColor(0.8f, 0.5f, 0.5f)] public float FirstRatio
		{
			get
			{
				return GetRatio(GearBoxRatio.First);
			}
			set
			{
				SetRatio(GearBoxRatio.First, Mathf.Max(0.0f, value));
			}
		}

		[FieldColor(0.8f, 0.5f, 0.5f)] public float SecondRatio
		{
			get
			{
				return GetRatio(GearBoxRatio.Second);
			}
			set
			{
				SetRatio(GearBoxRatio.Second, Mathf.Max(0.0f, value));
			}
		}

		[FieldColor(0.8f, 0.5f, 0.5f)] public float ThirdRatio
		{
			get
			{
				return GetRatio(GearBoxRatio.Third);
			}
			set
			{
				SetRatio(GearBoxRatio.Third, Mathf.Max(0.0f, value));
			}
		}

		[FieldColor(0.8f, 0.5f, 0.5f)] public float FourthRatio
		{
			get
			{
				return GetRatio(GearBoxRatio.Fourth);
			}
			set
			{
				SetRatio(GearBoxRatio.Fourth, Mathf.Max(0.0f, value));
			}
		}

		[FieldColor(0.8f, 0.5f, 0.5f)] public float FifthRatio
		{
			get
			{
				return GetRatio(GearBoxRatio.Fifth);
			}
			set
			{
				SetRatio(GearBoxRatio.Fifth, Mathf.Max(0.0f, value));
			}
		}

		[FieldColor(0.8f, 0.5f, 0.5f)] public float SixthRatio
		{
			get
			{
				return GetRatio(GearBoxRatio.Sixth);
			}
			set
			{
				SetRatio(GearBoxRatio.Sixth, Mathf.Max(0.0f, value));
			}
		}

		[FieldColor(0.8f, 0.5f, 0.5f)] public float SeventhRatio
		{
			get
			{
				return GetRatio(GearBoxRatio.Seventh);
			}
			set
			{
				SetRatio(GearBoxRatio.Seventh, Mathf.Max(0.0f, value));
			}
		}

		[FieldColor(0.8f, 0.5f, 0.5f)] public float EighthRatio
		{
			get
			{
				return GetRatio(GearBoxRatio.Eighth);
			}
			set
			{
				SetRatio(GearBoxRatio.Eighth, Mathf.Max(0.0f, value));
			}
		}

		[ShowInDebug] [FieldColor(0.4f, 0.6f, 0.8f)] public float Ratio
		{
			get
			{
				return GetRatio(_ratioId);
			}
		}

		/// <summary>
		/// For a gear whose ratio is zero, such as neutral when it stores zero, the inverse and
		/// inverse-square values are zero rather than infinite; SetRatio enforces this.
		/// </summary>
		[HideInInspector] public float InvRatio
		{
			get
			{
				return GetInvRatio(_ratioId);
			}
		}

		[HideInInspector] public float SqrRatio
		{
			get
			{
				return GetSqrRatio(_ratioId);
			}
		}

		[HideInInspector] public float InvSqrRatio
		{
			get
			{
				return GetInvSqrRatio(_ratioId);
			}
		}

		[HideInInspector] public float DownRatio
		{
			get
			{
				// At the lowest id DownRatioId stays Reverse, so DownRatio then equals the reverse
				// ratio rather than a lower gear.
				return GetRatio(DownRatioId);
			}
		}

		[HideInInspector] public float UpRatio
		{
			get
			{
				return GetRatio(UpRatioId);
			}
		}

		[FieldColor(0.8f, 0.5f, 0.5f)] public float FinalRatio
		{
			get
			{
				return GetRatio(GearBoxRatio.Final);
			}
			set
			{
				SetRatio(GearBoxRatio.Final, value);
			}
		}

		[HideInInspector] public float InvFinalRatio
		{
			get
			{
				return GetInvRatio(GearBoxRatio.Final);
			}
		}

		[HideInInspector] public float SqrFinalRatio
		{
			get
			{
				return GetSqrRatio(GearBoxRatio.Final);
			}
		}

		[HideInInspector] public float InvSqrFinalRatio
		{
			get
			{
				return GetInvSqrRatio(GearBoxRatio.Final);
			}
		}

		[ShowInDebug] [FieldColor(0.4f, 0.6f, 0.8f)] public float InputOutputRatio
		{
			get
			{
				// Ratio times final ratio: with a 3.0 gear and a 4.0 final ratio this is 12, and
				// OutputInputRatio is then 1/12.
				return GetGlobalRatio(GearBoxGlobalRatio.InputOutput);
			}
		}

		[ShowInDebug] [FieldColor(0.4f, 0.6f, 0.8f)] public float OutputInputRatio
		{
			get
			{
				return GetGlobalRatio(GearBoxGlobalRatio.OutputInput);
			}
		}

		[ShowInDebug] [FieldColor(0.4f, 0.6f, 0.8f)] public bool IsOutputVelocityControlled
		{
			get
			{
				return _outputShaft.IsOutputVelocityControlled;
			}
		}

		[HideInInspector] public float Velocity
		{
			get
			{
				return _outputShaft.Velocity;
			}
		}

		[FieldColor(0.4f, 0.6f, 0.8f)] public float Rpm
		{
			get
			{
				// Derived from the owned output shaft's velocity, so it is the gearbox output
				// speed, not the engine speed.
				return Velocity*Constants.RpsToRpm;
			}
		}

		[HideInInspector] public float RpmFiltered
		{
			get
			{
				return _rpmFilter.FilteredValue;
			}
		}

		[FieldColor(0.4f, 0.6f, 0.8f)] public float LongitudinalVelocityAtRedLine
		{
			get
			{
				return GetLongitudinalVelocityAtRedLine(_ratioId);
			}
		}
		
		[FieldColor(0.8f, 0.0f, 0.5f)] public float ShiftingLevel
		{
			get
			{
				return _shiftingLevel;
			}
			private set
			{
				var shiftingLevel = Mathf.Clamp01(value);
				_shiftingLevel    = shiftingLevel;
				// Both shift times are interpolated from the one level, so down-shifts and
				// up-shifts scale together.
				_shiftTimeDown    = Utils.Lerp(_startShiftTimeDown, _endShiftTimeDown, shiftingLevel);
				_shiftTimeUp      = Utils.Lerp(_startShiftTimeUp, _endShiftTimeUp, shiftingLevel);
			}
		}

		[FieldColor(0.8f, 0.5f, 0.5f)] public float ShiftTimeDown
		{
			get
			{
				return _shiftTimeDown;
			}
		}

		[FieldColor(0.8f, 0.0f, 0.5f)] public float StartShiftTimeDown
		{
			get
			{
				return _startShiftTimeDown;
			}
			set
			{
				_startShiftTimeDown = Mathf.Max(0.0f, value);
				// Re-assigning the level refreshes the derived _shiftTimeDown and _shiftTimeUp
				// after a bound changes; the other three bound setters do the same.
				ShiftingLevel       = _shiftingLevel;
			}
		}

		[FieldColor(0.8f, 0.0f, 0.5f)] public float EndShiftTimeDown
		{
			get
			{
				return _endShiftTimeDown;
			}
			set
			{
				_endShiftTimeDown = Mathf.Max(0.0f, value);
				ShiftingLevel     = _shiftingLevel;
			}
		}

		[FieldColor(0.8f, 0.5f, 0.5f)] public float ShiftTimeUp
		{
			get
			{
				return _shiftTimeUp;
			}
		}

		[FieldColor(0.8f, 0.0f, 0.5f)] public float StartShiftTimeUp
		{
			get
			{
				return _startShiftTimeUp;
			}
			set
			{
				_startShiftTimeUp = Mathf.Max(0.0f, value);
				ShiftingLevel     = _shiftingLevel;
			}
		}

		[FieldColor(0.8f, 0.0f, 0.5f)] public float EndShiftTimeUp
		{
			get
			{
				return _endShiftTimeUp;
			}
			set
			{
				_endShiftTimeUp = Mathf.Max(0.0f, value);
				ShiftingLevel   = _shiftingLevel;
			}
		}

		[FieldColor(0.8f, 0.5f, 0.5f)] public float ReverseTime
		{
			get
			{
				return _reverseTime;
			}
			set
			{
				_reverseTime = Mathf.Max(0.0f, value);
			}
		}

		[FieldColor(0.8f, 0.5f, 0.5f)] public float AutoShiftDownCoefficient
		{
			get
			{
				return _autoShiftDownCoefficient;
			}
			set
			{
				_autoShiftDownCoefficient = Mathf.Clamp01(value);
			}
		}

		[FieldColor(0.8f, 0.5f, 0.5f)] public float AutoShiftUpCoefficient
		{
			get
			{
				return _autoShiftUpCoefficient;
			}
			set
			{
				_autoShiftUpCoefficient = Mathf.Clamp01(value);
			}
		}

		[ShowInDebug] [FieldColor(0.4f, 0.6f, 0.8f)] public bool IsAtReverseRatioId
		{
			get
			{
				return _ratioId == GearBoxRatio.Reverse;
			}
		}

		[ShowInDebug] [FieldColor(0.4f, 0.6f, 0.8f)] public bool IsAtNeutralRatioId
		{
			get
			{
				return _ratioId == GearBoxRatio.Neutral;
			}
		}

		[FieldColor(0.8f, 0.5f, 0.5f)] public GearBoxRatio MinRatioId
		{
			get
			{
				return _minRatioId;
			}
			set
			{
				// Clamped to Reverse..Eighth so Final can never become a selectable gear.
				_minRatioId = (GearBoxRatio)Mathf.Clamp((int)value, (int)GearBoxRatio.Reverse, (int)GearBoxRatio.Eighth);
			}
		}

		[FieldColor(0.8f, 0.5f, 0.5f)] public GearBoxRatio MaxRatioId
		{
			get
			{
				return _maxRatioId;
			}
			set
			{
				_maxRatioId = (GearBoxRatio)Mathf.Clamp((int)value, (int)GearBoxRatio.Reverse, (int)GearBoxRatio.Eighth);
			}
		}

		[FieldColor(0.4f, 0.6f, 0.8f)] public GearBoxRatio RatioId
		{
			get
			{
				return _ratioId;
			}
			set
			{
				// Goes through TryApplyRatioId, which applies the gear immediately without waiting
				// for the clutch or the shift timer.
				TryApplyRatioId(value);
			}
		}

		[ShowInDebug] [FieldColor(0.4f, 0.6f, 0.8f)] public GearBoxRatio DownRatioId
		{
			get
			{
				return (GearBoxRatio)Mathf.Max((int)_ratioId - 1, (int)GearBoxRatio.Reverse);
			}
		}

		[ShowInDebug] [FieldColor(0.4f, 0.6f, 0.8f)] public GearBoxRatio UpRatioId
		{
			get
			{
				// At Eighth the up id stays Eighth, so UpRatio then returns the current ratio.
				return (GearBoxRatio)Mathf.Min((int)_ratioId + 1, (int)GearBoxRatio.Eighth);
			}
		}

		[ShowInDebug] [FieldColor(0.4f, 0.6f, 0.8f)] public GearBoxRatio ShiftedRatioId
		{
			get
			{
				return _shiftedRatioId;
			}
			set
			{
				_shiftedRatioId = value;
			}
		}

		[ShowInDebug] [FieldColor(0.4f, 0.6f, 0.8f)] public bool IsShiftedRatioIdApplied
		{
			get
			{
				// Returns false while a shift is pending; the Reverse and Drive handlers wait for
				// true before engaging the clutch.
				return _shiftedRatioId == _ratioId;
			}
		}
		
		internal override void SerializeDescriptionRec(SerializationWriter writer)
		{
			// The field order written here must match DeserializeDescriptionRec and
			// DeserializeOutdatedDescriptionRec exactly; the output shaft's description follows
			// the gearbox fields.
			writer.Write((byte)_type);
			writer.Write(_startEfficiency);
			writer.Write(_endEfficiency);
			writer.Write(_gearInertiaArray);
			writer.Write(_ratioArray);
			writer.Write(_startShiftTimeDown);
			writer.Write(_endShiftTimeDown);
			writer.Write(_startShiftTimeUp);
			writer.Write(_endShiftTimeUp);
			writer.Write(_reverseTime);
			writer.Write(_autoShiftDownCoefficient);
			writer.Write(_autoShiftUpCoefficient);
			writer.Write((byte)_minRatioId);
			writer.Write((byte)_maxRatioId);

			_outputShaft.SerializeDescriptionRec(writer);
		}

		internal override void DeserializeDescriptionRec(SerializationReader reader)
		{
			_type               = (GearBoxType)reader.ReadByte();
			_startEfficiency    = reader.ReadSingle();
			_endEfficiency      = reader.ReadSingle();
			_gearInertiaArray   = reader.ReadSingleArray();
			_ratioArray         = reader.ReadSingleArray();
			// Derived arrays are recreated empty and then refilled through SetRatio; the stored
			// ratio array needs at least one entry per GearBoxRatio or the loop indexes past its
			// end.
			_invRatioArray      = new float[(int)GearBoxRatio.Count];
			_sqrRatioArray      = new float[(int)GearBoxRatio.Count];
			_invSqrRatioArray   = new float[(int)GearBoxRatio.Count];
			_globalRatioArray   = new float[(int)GearBoxGlobalRatio.Count];

			for (int i = (int)GearBoxRatio.Reverse; i < (int)GearBoxRatio.Count; i++)
			{
				SetRatio((GearBoxRatio)i, _ratioArray[i]);
			}

			_startShiftTimeDown = reader.ReadSingle();
			_endShiftTimeDown   = reader.ReadSingle();
			_startShiftTimeUp   = reader.ReadSingle();
			_endShiftTimeUp     = reader.ReadSingle();
			_reverseTime        = reader.ReadSingle();
			_autoShiftDownCoefficient = reader.ReadSingle();
			_autoShiftUpCoefficient   = reader.ReadSingle();
			_minRatioId         = (GearBoxRatio)reader.ReadByte();
			_maxRatioId         = (GearBoxRatio)reader.ReadByte();
			
			// Marked valid before the output shaft reads its own part, so IsValidRec still depends
			// on that shaft's result.
			IsValid             = true;

			_outputShaft.DeserializeDescriptionRec(reader);
		}

		/// <summary>
		/// Reads the same gearbox layout as the current format and differs only by delegating to
		/// the output shaft's outdated reader.
		/// </summary>
		internal override void DeserializeOutdatedDescriptionRec(SerializationReader reader)
		{
			_type               = (GearBoxType)reader.ReadByte();
			_startEfficiency    = reader.ReadSingle();
			_endEfficiency      = reader.ReadSingle();
			_gearInertiaArray   = reader.ReadSingleArray();
			_ratioArray         = reader.ReadSingleArray();
			_invRatioArray      = new float[(int)GearBoxRatio.Count];
			_sqrRatioArray      = new float[(int)GearBoxRatio.Count];
			_invSqrRatioArray   = new float[(int)GearBoxRatio.Count];
			_globalRatioArray   = new float[(int)GearBoxGlobalRatio.Count];

			for (int i = (int)GearBoxRatio.Reverse; i < (int)GearBoxRatio.Count; i++)
			{
				SetRatio((GearBoxRatio)i, _ratioArray[i]);
			}

			_startShiftTimeDown = reader.ReadSingle();
			_endShiftTimeDown   = reader.ReadSingle();
			_startShiftTimeUp   = reader.ReadSingle();
			_endShiftTimeUp     = reader.ReadSingle();
			_reverseTime        = reader.ReadSingle();
			_autoShiftDownCoefficient = reader.ReadSingle();
			_autoShiftUpCoefficient   = reader.ReadSingle();
			_minRatioId         = (GearBoxRatio)reader.ReadByte();
			_maxRatioId         = (GearBoxRatio)reader.ReadByte();
			
			IsValid             = true;

			_outputShaft.DeserializeOutdatedDescriptionRec(reader);
		}

		internal override void PostDeserializeDescriptionRec()
		{
			_outputShaft.PostDeserializeDescriptionRec();

			// After the output shaft finishes its own post-processing, the box selects First,
			// clamped to the allowed range; that runs TrySetRatioId and rebuilds drivetrain data
			// when the gear actually changes.
			TryApplyRatioId(GearBoxRatio.First);
		}

		internal override void DestroyRec()
		{
			// The base is destroyed first, then the owned output shaft, and the references to
			// borrowed components are only dropped, not destroyed.
			base.DestroyRec();
			
			if (_outputShaft != null)
			{
				_outputShaft.DestroyRec();
				_outputShaft = null;
			}

			_inputShaftAnchor                       = null;
			_engine                                 = null;
			_clutch                                 = null;
			_brakingControl                         = null;
			_gearInertiaArray                       = null;
			_ratioArray                             = null;
			_invRatioArray                          = null;
			_sqrRatioArray                          = null;
			_invSqrRatioArray                       = null;
			_globalRatioArray                       = null;
			_longitudinalVelocityAtRedLineArray     = null;

			if (_rpmFilter != null)
			{
				_rpmFilter.Destroy();
				_rpmFilter = null;
			}

			if (_eventArgs != null)
			{
				_eventArgs.Destroy();
				_eventArgs = null;
			}
		}

		internal override void Connect()
		{
			// Caches the engine, clutch and braking control from the dynamics object; Update,
			// UpdateData and the state handlers dereference them, so Connect must run before
			// those.
			_engine         = _dynamics.Engine;
			_clutch         = _dynamics.Clutch;
			_brakingControl = _dynamics.BrakingControl;
		}

		internal override bool IsValidRec()
		{
			return IsValid && _outputShaft.IsValidRec();
		}

		internal override void StartRec()
		{
			_outputShaft.StartRec();

			_rpmFilter.Clear(0.0f);
			_eventArgs.Clear();
		}

		internal override void UpdateDataRec()
		{
			// The flags checked below live on the far anchors of the two shafts, so a change
			// anywhere up- or downstream is noticed here.
			var inputShaftAnchor  = OtherInputShaftAnchor;
			var outputShaftAnchor = OtherOutputShaftAnchor;

			// A full rebuild handles outdated gearbox settings; otherwise only the side opposite
			// the anchor that changed is refreshed, and one branch at most runs per call.
			if (HasSettingsOutdated)
			{
				HasSettingsOutdated              = false;
				// Both far flags are cleared here because this branch already recomputes both
				// sides.
				inputShaftAnchor.HasSettingsUpdated = false;
				outputShaftAnchor.HasSettingsUpdated  = false;
				UpdateGlobalRatios();

				UpdateInputRec();
				UpdateOutputRec();
				
				UpdateData();
			}
			else if (inputShaftAnchor.HasSettingsUpdated)
			{
				inputShaftAnchor.HasSettingsUpdated = false;

				// In a zero-ratio gear no velocity is pushed across, since the shafts are then
				// decoupled.
				if (Ratio != 0.0f)
				{
					OutputShaftAnchor.SetVelocity(OutputInputRatio * _inputShaftAnchor.Velocity, false);
					
					_outputShaft.UpdateOutputVelocity();
				}
				UpdateGlobalRatios();
				
				UpdateOutputRec();
				
				UpdateData();
			}
			else if (outputShaftAnchor.HasSettingsUpdated)
			{
				outputShaftAnchor.HasSettingsUpdated = false;

				if (Ratio != 0.0f)
				{
					_inputShaftAnchor.SetVelocity(InputOutputRatio * OutputShaftAnchor.Velocity, false);

					InputShaft.UpdateInputVelocity();
				}
				UpdateGlobalRatios();

				UpdateInputRec();

				UpdateData();
			}
		}

		internal override void UpdateRec(float deltaTime)
		{
			// The filter is fed before the event is raised, so the event carries this tick's
			// filtered rpm.
			_rpmFilter.AddValue(Rpm, deltaTime);
			TryRaiseEvent();
			
			_outputShaft.UpdateRec(deltaTime);
		}

		internal override void PreSimulate(float deltaTime)
		{}

		internal override void Simulate(float deltaTime)
		{}

		internal override void PostSimulate(float deltaTime)
		{}

		/// <summary>
		/// Runtime variables follow the base class's data; DeserializeVariablesRec reads the same
		/// order.
		/// </summary>
		internal override void SerializeVariablesRec(SerializationWriter writer)
		{
			base.SerializeVariablesRec(writer);

			writer.Write((byte)_mode);
			writer.Write((byte)_state);
			_globalRatioArray.Serialize(writer);
			_longitudinalVelocityAtRedLineArray.Serialize(writer);
			writer.Write(_elapsedTime);
			writer.Write((byte)_ratioId);
			writer.Write((byte)_shiftedRatioId);

			_outputShaft.SerializeVariablesRec(writer);
		}

		internal override void DeserializeVariablesRec(SerializationReader reader)
		{
			base.DeserializeVariablesRec(reader);

			_mode        = (GearBoxMode)reader.ReadByte();
			_state       = (GearBoxState)reader.ReadByte();
			_globalRatioArray.Deserialize(reader);
			_longitudinalVelocityAtRedLineArray.Deserialize(reader);
			_elapsedTime = reader.ReadSingle();
			_ratioId     = (GearBoxRatio)reader.ReadByte();
			_shiftedRatioId = (GearBoxRatio)reader.ReadByte();

			_outputShaft.DeserializeVariablesRec(reader);
		}

		internal override void PostDeserializeVariablesRec()
		{
			_outputShaft.PostDeserializeVariablesRec();
		}

		internal override void SerializeDebugRec(SerializationWriter writer)
		{
			base.SerializeDebugRec(writer);

			writer.Write((byte)_mode);
			writer.Write((byte)_state);
			writer.Write(_globalRatioArray);
			writer.Write(_longitudinalVelocityAtRedLineArray);
			writer.Write(_elapsedTime);
			writer.Write((byte)_ratioId);
			writer.Write((byte)_shiftedRatioId);

			_outputShaft.SerializeDebugRec(writer);
		}

		internal override void DeserializeDebugRec(SerializationReader reader)
		{
			base.DeserializeDebugRec(reader);

			// Debug values are read and discarded only to keep the stream aligned for the output
			// shaft that follows.
			reader.ReadByte();
			reader.ReadByte();
			reader.ReadSingleArray();
			reader.ReadSingleArray();
			reader.ReadSingle();
			reader.ReadByte();
			reader.ReadByte();

			_outputShaft.DeserializeDebugRec(reader);
		}

		internal void SetDynamicSettings(DynamicSettings settings)
		{
			EfficiencyLevel     = settings.GearBoxEfficiencyLevel;
			ShiftingLevel       = settings.GearBoxShiftingLevel;

			// The clamped levels are copied into the event arguments so listeners see the values
			// actually applied.
			_eventArgs.EfficiencyLevel = _efficiencyLevel;
			_eventArgs.ShiftingLevel   = _shiftingLevel;
		}

		internal void UpdateLevelingDataRange(LevelingDataRange levelingDataRange)
		{
			levelingDataRange.StartGearBoxEfficiency = _startEfficiency;
			levelingDataRange.EndGearBoxEfficiency   = _endEfficiency;
			// Only the down-shift time bounds are reported as the shifting range.
			levelingDataRange.StartGearBoxShifting   = _startShiftTimeDown;
			levelingDataRange.EndGearBoxShifting     = _endShiftTimeDown;
		}

		private void UpdateInputRec()
		{
			var inputInertia = GetGearInertia(GearBoxGear.Input);
			
			// Reflects the downstream inertia to the input side by dividing by squared ratios:
			// with gear ratio 2, final ratio 4, input 0.1, idler 0.2 and output 16 this gives 0.1
			// + 0.25*(0.2 + 16/16) = 0.4.
			inputInertia += InvSqrRatio*
			                (GetGearInertia(GearBoxGear.Idler) + InvSqrFinalRatio*OutputInertia);
			
			// Chains the far anchor's own ratio onto this box's output-to-input ratio, so the
			// anchor receives the combined ratio.
			var outputRatio = OutputInputRatio*OtherOutputShaftAnchor.Ratio;

			_inputShaftAnchor.UpdateRec(inputInertia, outputRatio);
		}

		private void UpdateOutputRec()
		{
			var outputInertia = GetGearInertia(GearBoxGear.Output);

			// The mirror of UpdateInputRec: upstream inertia is multiplied by the squared gear and
			// final ratios to be seen from the output side.
			outputInertia += SqrFinalRatio*
			                (GetGearInertia(GearBoxGear.Idler) + SqrRatio*InputInertia);

			var inputRatio = InputOutputRatio*OtherInputShaftAnchor.Ratio;

			OutputShaftAnchor.UpdateRec(outputInertia, inputRatio);
		}

		internal void Update(float deltaTime)
		{
			// Neutral forcing is re-derived from the dynamics context each tick before the pedal
			// logic can add to it.
			IsNeutralStateForced = _dynamics.IsMotionLockedOrRollingStartContextActive;

			// Positions are reset from the pedals every tick; the state handlers below then
			// override them, such as swapping them in reverse or zeroing the engine during shifts.
			_engine.Position         = _engine.PedalPosition;
			_brakingControl.Position = _brakingControl.PedalPosition;

			// Both pedals pressed at low speed forces neutral on an automatic box and, in standard
			// mode, declutching with an automatic clutch.
			var isNeutralForcedByPedals = _dynamics.IsMovingSlowly &&
				_engine.IsPedalPressed && _brakingControl.IsPedalPressed;

			if (IsStandardMode || (IsBurningMode && IsReverseState))
			{
				IsNeutralStateForced |= IsAutomatic & isNeutralForcedByPedals;
			}

			bool isDeclutchForced = false;

			// Declutching is only forced with an automatic clutch; with a manual clutch the
			// driver's position is left alone.
			if (_clutch.IsAutomatic)
			{
				if (IsStandardMode)
				{
					isDeclutchForced |= isNeutralForcedByPedals;
				}
				else
				{
					isDeclutchForced |= _dynamics.IsMovingSlowly && _brakingControl.IsActive && !_engine.IsActive;
				}

				isDeclutchForced |= _dynamics.IsMotionLocked || _brakingControl.IsHandBrakeActive;
			}
			IsDeclutchForced = isDeclutchForced;

			// Handlers for the two shifting states run UpdateShifting, which can return the box to
			// Reverse, Neutral or Drive within this same tick.
			switch (_state)
			{
				case GearBoxState.Reverse:
					UpdateReverseState(deltaTime);
					break;
				case GearBoxState.Neutral:
					UpdateNeutralState(deltaTime);
					break;
				case GearBoxState.Drive:
					UpdateDriveState(deltaTime);
					break;
				case GearBoxState.ShiftingDown:
					UpdateShiftingDownState(deltaTime);
					break;
				case GearBoxState.ShiftingUp:
					UpdateShiftingUpState(deltaTime);
					break;
			}

			_brakingControl.IsStopped = IsAutomatic && IsNeutralStateForced;

			if (_clutch.IsAutomatic && IsDeclutchForced)
			{
				// Applied after the state handlers so their own IsDeclutchForced assignments also
				// open the clutch; 1.0 is the same position the Neutral handler holds.
				_clutch.Position = 1.0f;
			}

			// Clutch state is advanced last so it sees the positions and state requests set
			// earlier in this tick.
			_clutch.UpdateState(deltaTime);
		}

		private void UpdateReverseState(float deltaTime)
		{
			// The clutch starts engaging only once the reverse gear is actually applied and
			// nothing forces a declutch.
			if (!IsDeclutchForced && _clutch.IsNotEngaged && IsShiftedRatioIdApplied)
			{
				_clutch.TrySetState(ClutchState.Engaging);
			}

			if (IsAutomatic)
			{
				// In an automatic reverse the pedals are swapped: the brake pedal drives the
				// engine and the accelerator pedal brakes.
				var engineAndBrakingPosition = _engine.Position;
				_engine.Position         = _brakingControl.Position;
				_brakingControl.Position = engineAndBrakingPosition;

				if (_dynamics.AllDrivenWheelsOnGround() || _dynamics.IsMovingSlowly)
				{
					// After the swap, IsPedalReleased refers to the brake pedal that now acts as
					// throttle, so releasing it requests neutral when shifting to neutral is
					// enabled or the vehicle is slow.
					if (IsNeutralStateForced || (_brakingControl.IsPedalReleased && (IsShiftingToNeutralEnabled || _dynamics.IsMovingSlowly)))
					{
						TrySetShiftedRatioId(GearBoxRatio.Neutral);
					}

					// A fully pressed accelerator, now acting as brake, also applies the hand
					// brake fully.
					if (_brakingControl.Position == 1.0f)
					{
						_brakingControl.HandBrakePosition = 1.0f;
					}
				}
			}
			else if (_clutch.IsAutomatic && IsShiftingToNeutralEnabled)
			{
				IsDeclutchForced = true;
			}

			// Reactivates dynamics only when nothing holds the vehicle and power can reach the
			// wheels through a clutch that is not fully disengaged.
			if (!IsNeutralStateForced && !_brakingControl.IsHandBrakeActive && _clutch.IsNotDisengaged && _engine.IsActive)
			{
				_dynamics.TryActivate();
			}
		}

		private void UpdateNeutralState(float deltaTime)
		{
			if (_clutch.IsAutomatic)
			{
				// An automatic clutch is held open while in neutral.
				_clutch.Position = 1.0f;
			}

			if (IsAutomatic && _engine.IsRunning)
			{
				if (!IsNeutralStateForced)
				{
					if (_dynamics.AllDrivenWheelsOnGround() || _dynamics.IsMovingSlowly)
					{
						// Rolling back: a full brake either requests reverse or deactivates
						// dynamics; otherwise the brake is raised to at least the throttle
						// position, and only slow back motion allows pulling into First.
						if (_dynamics.IsStrictlyMovingBack(-0.1f))
						{
							if (_brakingControl.Position == 1.0f)
							{
								if (IsAutoReverseEnabled)
								{
									TrySetShiftedRatioId(GearBoxRatio.Reverse);
								}
								else
								{
									_dynamics.TryDeactivate();
								}

								_elapsedTime = 0.0f;
							}
							else
							{
								_brakingControl.Position = Mathf.Max(_brakingControl.Position, _engine.Position);

								if (IsShiftingToDriveEnabled && !_dynamics.IsStrictlyMovingBack(-0.3f))
								{
									TryApplyRatioId(GearBoxRatio.First);
								}
								else
								{
									_elapsedTime = 0.0f;
								}
							}
						}
						else
						{
							if (_engine.IsPedalReleased && _brakingControl.Position == 1.0f)
							{
								// Holding the brake fully with the throttle released accumulates
								// time; with _reverseTime 0.5 and ticks of 0.02 s, reverse is
								// requested after about 26 ticks because the test is strictly
								// greater.
								if (IsAutoReverseEnabled)
								{
									_elapsedTime += deltaTime;

									if (_elapsedTime > _reverseTime)
									{
										TrySetShiftedRatioId(GearBoxRatio.Reverse);
									}
								}
								else
								{
									_elapsedTime = 0.0f;

									if (_dynamics.IsMovingVerySlowly)
									{
										_dynamics.TryDeactivate();
									}
								}
							}
							else if (IsShiftingToDriveEnabled || _engine.IsPedalPressed)
							{
								// Pressing the accelerator, or shifting to drive being enabled,
								// reactivates dynamics and applies First immediately rather than
								// through a timed shift.
								_dynamics.TryActivate();

								TryApplyRatioId(GearBoxRatio.First);
							}
						}
					}
				}
				else
				{
					// While neutral is forced, throttle input is turned into braking and the
					// reverse timer is kept at zero.
					_brakingControl.Position = Mathf.Max(_brakingControl.Position, _engine.Position);
					_elapsedTime = 0.0f;
				}
			}
		}

		private void UpdateDriveState(float deltaTime)
		{
			if (!IsDeclutchForced && _clutch.IsNotEngaged && IsShiftedRatioIdApplied)
			{
				// Engine input is cut while engaging any gear except First at speed, so the clutch
				// does not close under throttle.
				if (_ratioId != GearBoxRatio.First && !_dynamics.IsMovingSlowly)
				{
					_engine.Position = 0.0f;
				}

				_clutch.TrySetState(ClutchState.Engaging);
			}

			if (IsAutomatic)
			{
				if (_dynamics.AllDrivenWheelsOnGround() || _dynamics.IsMovingSlowly)
				{
					if (IsNeutralStateForced)
					{
						TrySetShiftedRatioId(GearBoxRatio.Neutral);
					}
					else if (IsShiftingToNeutralEnabled)
					{
						if (_engine.IsPedalReleased)
						{
							TrySetShiftedRatioId(GearBoxRatio.Neutral);
						}
						else if (_dynamics.IsStrictlyMovingBack(-1.0f))
						{
							// When rolling back with throttle pressed, the throttle position is
							// also applied as braking.
							_brakingControl.Position = _engine.Position;
						}
					}
					else if (_dynamics.IsMovingSlowly && _brakingControl.IsPedalPressed && _engine.IsPedalReleased)
					{
						TrySetShiftedRatioId(GearBoxRatio.Neutral);
					}

					// At most one automatic shift is requested per tick, and an up-shift takes
					// priority over a down-shift.
					if (IsShiftingUpEnabled)
					{
						TryShiftUp(1);
					}
					else if (IsShiftingDownEnabled)
					{
						TryShiftDown(1);
					}
				}
			}
			else if (_clutch.IsAutomatic && IsShiftingToNeutralEnabled)
			{
				IsDeclutchForced = true;
			}

			if (!IsNeutralStateForced && !_brakingControl.IsHandBrakeActive && _clutch.IsNotDisengaged && _engine.IsActive)
			{
				_dynamics.TryActivate();
			}
		}

		private void UpdateShiftingFlags()
		{
			// Shifting to reverse, drive or up all require the engine to be at red line.
			var isShiftingToAnyRatioIdEnabled = _engine.IsAtRedLine;

			IsShiftingToReverseEnabled = isShiftingToAnyRatioIdEnabled;
			// Neutral is allowed only at or below First with the engine inactive and at idle
			// velocity.
			IsShiftingToNeutralEnabled = !_engine.IsActive && _ratioId <= GearBoxRatio.First && _engine.IsAtIdleVelocity;
			IsShiftingToDriveEnabled   = isShiftingToAnyRatioIdEnabled;

			var downVelocity         = DownRatio * FinalRatio * Velocity;

			IsShiftingDownEnabled = _ratioId > GearBoxRatio.First && downVelocity < _autoShiftDownCoefficient*_engine.RedLine;
			
			// Up-shifting needs vehicle speed above the given fraction of the current gear's
			// red-line speed, such as 0.8 × 40 = 32.
			IsShiftingUpEnabled = isShiftingToAnyRatioIdEnabled &&
			                      _dynamics.LongitudinalVelocity > _autoShiftUpCoefficient*LongitudinalVelocityAtRedLine;
		}

		private void UpdateShiftingDownState(float deltaTime)
		{
			// Engine input is cut during a shift with an automatic clutch unless the applied gear
			// is neutral.
			if (_clutch.IsAutomatic && _ratioId != GearBoxRatio.Neutral)
			{
				_engine.Position = 0.0f;
			}

			UpdateShifting(_shiftTimeDown, deltaTime);
		}

		private void UpdateShiftingUpState(float deltaTime)
		{
			if (IsAutomatic && IsAtReverseRatioId)
			{
				_brakingControl.Position = Mathf.Max(_brakingControl.Position, _engine.Position);
			}

			if (_clutch.IsAutomatic && !IsAtNeutralRatioId)
			{
				_engine.Position = 0.0f;
			}

			UpdateShifting(_shiftTimeUp, deltaTime);
		}

		/// <summary>
		/// Derives the steady state from the applied gear; this is what ends a ShiftingDown or
		/// ShiftingUp state.
		/// </summary>
		private void UpdateState()
		{
			if (IsAtReverseRatioId)
			{
				State = GearBoxState.Reverse;
			}
			else if (IsAtNeutralRatioId)
			{
				State = GearBoxState.Neutral;
			}
			else
			{
				State = GearBoxState.Drive;
			}
		}

		internal override void SetInputShaft(Shaft shaft)
		{
			_inputShaftAnchor.Shaft = shaft;
		}

		internal float GetEfficiency()
		{
			// A disengaged clutch or a zero ratio passes no torque through the gears, so no loss
			// is applied and 1.0 is returned.
			if (_clutch.IsDisengaged || Ratio == 0.0f)
			{
				return 1.0f;
			}
			return _efficiency;
		}

		internal override float GetHubRadiusRec()
		{
			return _outputShaft.GetHubRadiusRec();
		}

		private float GetGearInertia(GearBoxGear gear)
		{
			return _gearInertiaArray[(int)gear];
		}

		private void SetGearInertia(GearBoxGear gear, float inertia)
		{
			// Inertia is kept at least Mathf.Epsilon so reflected inertias never reach zero; a
			// valid drivetrain is rebuilt at once.
			_gearInertiaArray[(int)gear] = Mathf.Max(Mathf.Epsilon, inertia);
			HasSettingsOutdated          = true;

			if (IsDriveTrainValidRec())
			{
				UpdateDataRec();
			}
		}

		internal float GetRatio(GearBoxRatio ratioId)
		{
			return _ratioArray[(int)ratioId];
		}

		private void SetRatio(GearBoxRatio ratioId, float ratio)
		{
			// With ratio -3 the entries become -0.333, 9 and 0.111; a zero ratio stores zero
			// inverses instead of dividing by zero.
			_ratioArray[(int)ratioId] = ratio;

			if (ratio != 0.0f)
			{
				_invRatioArray[(int)ratioId] = 1.0f/ratio;
			}
			else
			{
				_invRatioArray[(int)ratioId] = 0.0f;
			}

			var sqrRatio = ratio*ratio;
			_sqrRatioArray[(int)ratioId] = sqrRatio;

			if (sqrRatio != 0.0f)
			{
				_invSqrRatioArray[(int)ratioId] = 1.0f/sqrRatio;
			}
			else
			{
				_invSqrRatioArray[(int)ratioId] = 0.0f;
			}
			// Only marks settings outdated; the rebuild happens on the next UpdateDataRec.
			HasSettingsOutdated = true;
		}

		internal float GetInvRatio(GearBoxRatio ratioId)
		{
			return _invRatioArray[(int)ratioId];
		}

		internal float GetSqrRatio(GearBoxRatio ratioId)
		{
			return _sqrRatioArray[(int)ratioId];
		}

		internal float GetInvSqrRatio(GearBoxRatio ratioId)
		{
			return _invSqrRatioArray[(int)ratioId];
		}

		internal float GetGlobalRatio(GearBoxGlobalRatio ratioId)
		{
			return _globalRatioArray[(int)ratioId];
		}

		private void SetGlobalRatio(GearBoxGlobalRatio ratioId, float ratio)
		{
			_globalRatioArray[(int)ratioId] = ratio;
		}

		private void UpdateGlobalRatios()
		{
			// Both values come from the applied gear, so they become stale when _ratioId changes
			// until this is called.
			SetGlobalRatio(GearBoxGlobalRatio.OutputInput, InvRatio*InvFinalRatio);
			SetGlobalRatio(GearBoxGlobalRatio.InputOutput, Ratio*FinalRatio);
		}

		internal override void ClearVelocityRec()
		{
			_outputShaft.ClearVelocityRec();
		}

		private bool TryUpdateInputVelocity()
		{
			// In a zero-ratio gear the shafts are decoupled and the input side is left untouched.
			if (Ratio == 0.0f)
			{
				return false;
			}
			var velocity = InputOutputRatio*OutputShaftAnchor.Velocity;

			// Whether the output is velocity-controlled is passed along with the velocity, so the
			// input side can tell how that velocity was set.
			_inputShaftAnchor.SetVelocity(velocity, IsOutputVelocityControlled);

			return true;
		}

		internal override void UpdateInputVelocityRec()
		{
			// The output shaft is updated first, then its velocity is carried back to the input,
			// and the shifting flags are re-evaluated from the new velocities.
			_outputShaft.UpdateInputVelocityRec();
			TryUpdateInputVelocity();

			UpdateShiftingFlags();
		}

		private bool TryUpdateOutputVelocity()
		{
			if (Ratio == 0.0f)
			{
				return false;
			}
			var velocity = OutputInputRatio*_inputShaftAnchor.Velocity;

			OutputShaftAnchor.SetVelocity(velocity, false);
			
			return true;
		}

		internal override void UpdateOutputVelocityRec()
		{
			// The opposite order of UpdateInputVelocityRec: this box's output velocity is set
			// before the output shaft continues the propagation downstream.
			TryUpdateOutputVelocity();
			_outputShaft.UpdateOutputVelocityRec();

			UpdateShiftingFlags();
		}

		internal float GetLongitudinalVelocityAtRedLine(GearBoxRatio ratioId)
		{
			return _longitudinalVelocityAtRedLineArray[(int)ratioId];
		}

		private void SetLongitudinalVelocityAtRedLine(GearBoxRatio ratioId, float longitudinalVelocityAtRedLine)
		{
			_longitudinalVelocityAtRedLineArray[(int)ratioId] = longitudinalVelocityAtRedLine;
		}

		internal override void PostSetMotionRec()
		{
			_outputShaft.PostSetMotionRec();

			TryUpdateInputVelocity();
		}

		internal bool TryApplyRatioId(GearBoxRatio ratioId)
		{
			// Applies the gear at once: the target is clamped and recorded, then
			// TryApplyShiftedRatioId applies it or restores the steady state.
			TrySetShiftedRatioId(ratioId);

			return TryApplyShiftedRatioId();
		}

		private bool TrySetRatioId(GearBoxRatio ratioId)
		{
			// Re-applying the same gear returns false and skips the rebuild.
			if (_ratioId == ratioId)
			{
				return false;
			}
			
			_ratioId        = ratioId;
			// Setting both ids together ends any pending shift, and clearing the flags stops
			// values computed for the old gear from triggering a shift.
			_shiftedRatioId = ratioId;

			UpdateState();
			IsShiftingToReverseEnabled = false;
			IsShiftingToNeutralEnabled = false;
			IsShiftingToDriveEnabled   = false;
			IsShiftingDownEnabled      = false;
			IsShiftingUpEnabled        = false;
			HasSettingsOutdated        = true;

			UpdateDataRec();

			return true;
		}

		private bool TryShift(int shiftCount)
		{
			if (shiftCount == 0)
			{
				return false;
			}
			// Enum arithmetic can step past the valid gears; TrySetShiftedRatioId clamps the
			// result into the allowed range.
			var shiftedRatioId = _ratioId + shiftCount;

			return TrySetShiftedRatioId(shiftedRatioId);
		}

		private bool TrySetShiftedRatioId(GearBoxRatio shiftedRatioId)
		{
			// With the range Reverse..Sixth, a request for Seventh becomes Sixth; the direction is
			// compared with the pending target, not with the applied gear.
			shiftedRatioId = (GearBoxRatio)Mathf.Clamp((int)shiftedRatioId, (int)_minRatioId, (int)_maxRatioId);

			if (_shiftedRatioId == shiftedRatioId)
			{
				return false;
			}

			if (_shiftedRatioId > shiftedRatioId)
			{
				State = GearBoxState.ShiftingDown;
			}
			else
			{
				State = GearBoxState.ShiftingUp;
			}
			_shiftedRatioId = shiftedRatioId;
			_elapsedTime    = 0.0f;

			return true;
		}

		private bool TryApplyShiftedRatioId()
		{
			if (TrySetRatioId(_shiftedRatioId))
			{
				return true;
			}

			// A shift cancelled back to the applied gear ends the shifting state.
			UpdateState();
			return false;
		}

		private void UpdateShifting(float shiftingTime, float deltaTime)
		{
			IsCracking = false;

			// Neutral targets are applied immediately without waiting for the clutch or the timer.
			if (_shiftedRatioId == GearBoxRatio.Neutral)
			{
				IsShiftingLocked = false;
				
				TryApplyShiftedRatioId();
			}
			else
			{
				if (_shiftedRatioId == _ratioId)
				{
					IsShiftingLocked = false;
				}

				if (_clutch.IsAutomatic)
				{
					// An automatic clutch is first opened; once disengaged, non-manual boxes wait
					// out the shift time while manual boxes apply at once.
					if (_clutch.IsNotDisengaged)
					{
						_clutch.TrySetState(ClutchState.Disengaging);
					}
					else if (!IsManual)
					{
						_elapsedTime += deltaTime;

						if (_elapsedTime > shiftingTime)
						{
							TryApplyShiftedRatioId();
						}
					}
					else
					{
						TryApplyShiftedRatioId();
					}
				}
				else if (IsManual)
				{
					// Shifting a manual box with the clutch engaged cracks and locks the shift
					// until it is cancelled or redirected to neutral.
					if (_clutch.IsEngaged)
					{
						IsCracking = true;
						IsShiftingLocked = true;
					}
					else if (!IsShiftingLocked)
					{
						TryApplyShiftedRatioId();
					}
				}
				else
				{
					// A non-manual box with a manual clutch applies the target without waiting for
					// disengagement.
					TryApplyShiftedRatioId();
				}
			}
		}

		private bool TryShiftDown(int shiftCount)
		{
			// The flag is cleared as the request is made so it cannot trigger a second shift
			// before UpdateShiftingFlags recomputes it.
			IsShiftingDownEnabled = false;

			return TryShift(-shiftCount);
		}

		private bool TryShiftUp(int shiftCount)
		{
			IsShiftingUpEnabled = false;

			return TryShift(shiftCount);
		}

		internal void UpdateData()
		{
			var velocityCoefficient = _engine.RedLine*InvFinalRatio*GetHubRadiusRec();

			for (var ratioId = GearBoxRatio.Reverse; ratioId < GearBoxRatio.Count; ratioId++)
			{
				var longitudinalVelocityAtRedLine = velocityCoefficient*GetInvRatio(ratioId);
				SetLongitudinalVelocityAtRedLine(ratioId, longitudinalVelocityAtRedLine);
			}
			
			// The minimum output rpm assumes First at idle, and the maximum assumes the highest
			// allowed gear at maximum engine rpm.
			var minOutputShaftRpm = GetInvRatio(GearBoxRatio.First) * _engine.IdleRpm;
			
			_eventArgs.MinOutputShaftRpm = minOutputShaftRpm;

			var maxOutputShaftRpm = GetInvRatio(_maxRatioId) * _engine.MaxRpm;
			
			_eventArgs.MaxOutputShaftRpm = maxOutputShaftRpm;
		}

		private bool TryRaiseEvent()
		{
			_eventArgs.State          = _state;
			_eventArgs.OutputShaftRpm = RpmFiltered;

			// The event is built from the current state and the filtered rpm, and its delivery is
			// left to the dynamics object.
			return _dynamics.TryRaiseFxEvent(_eventArgs);
		}
	}
}
