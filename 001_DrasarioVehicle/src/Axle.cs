/*
 * Represents one vehicle axle as a hub over a left and a right Wheel. Most setters write the axle
 * value and then fan it out to both wheels, either copied or halved. Most getters read the left
 * wheel, or average or sum the two. Each step, PreSimulate combines the wheels' contact state into
 * the axle. Simulate then picks a braking slip ratio and friction values from curves, scaled by
 * factors set through 0..1 levels. After that it either drives the wheels with _Simulate or lets
 * them simulate on their own and mirrors their results. UpdateRec fills a reused event-args object
 * and raises an FX event through the dynamics. Serialization writes the axle fields in a fixed
 * order, then recurses into both wheels.
 */
using UnityEngine;
using Drasario.Common;
using Drasario.Serialization;



namespace Drasario.Vehicle
{
/// <summary>
/// Derives from Hub and owns two Wheel slots indexed by AxleSide. Every wheel accessor indexes
/// _wheelArray, so both slots must hold wheels before any property, simulation or serialization
/// member runs.
/// </summary>
public sealed class Axle : Hub
{
    /// <summary>
    /// Position of the axle as a single float, stored and serialized here and never derived in this
    /// class.
    /// </summary>
    private float _localPosition = 0.0f;

    /// <summary>
    /// Levels kept in 0..1, set from DynamicSettings. Each one picks a point between the matching
    /// start and end scale.
    /// </summary>
    private float _lateralFrictionScaleLevel = 0.0f;
    private float _longitudinalFrictionScaleLevel = 0.0f;
    private float _brakingSlipRatioScaleLevel = 0.0f;

    /// <summary>
    /// Sized by AxleSide.Count so that Left and Right index it directly. UpdateGameObjectsTransform
    /// also uses AxleSide.Count to mean both wheels.
    /// </summary>
    private Wheel[] _wheelArray = new Wheel[(int)AxleSide.Count];
    /// <summary>
    /// A single constraint object reused by ComputeLateralFrictionConstraint and
    /// TryApplyLateralConstraint. Each call overwrites its anchor, vector, velocity offset and
    /// impulse limit.
    /// </summary>
    private JointConstraint _constraint = new JointConstraint();

    private Vector3 _localEulerAngles = Vector3.zero;

    private AnimationCurve _lateralFrictionCurve = new AnimationCurve();
    /// <summary>
    /// Cached scale derived from the level. It is rebuilt only through the level setter, not read
    /// live from the start and end values.
    /// </summary>
    private float _lateralFrictionScale = 1.0f;
    private float _startLateralFrictionScale = 1.0f;
    private float _endLateralFrictionScale = 1.0f;

    private AnimationCurve _longitudinalFrictionCurve = new AnimationCurve();
    private float _longitudinalFrictionScale = 1.0f;
    private float _startLongitudinalFrictionScale = 1.0f;
    private float _endLongitudinalFrictionScale = 1.0f;

    private AnimationCurve _brakingSlipRatioCurve = new AnimationCurve();
    /// <summary>
    /// Below this speed the braking curve is not read at the actual speed; see
    /// GetBrakingSlipRatioFromCurve.
    /// </summary>
    private float _brakingSlipRatioCurveMinVelocityInKmph = 15.0f;
    private float _brakingSlipRatioScale = 1.0f;
    private float _startBrakingSlipRatioScale = 1.0f;
    private float _endBrakingSlipRatioScale = 1.0f;

    /// <summary>
    /// Smooths the axle slip ratio across steps for SilpRatioFiltered, which is what the FX event
    /// reports. It is cleared to zero in StartRec.
    /// </summary>
    private ValueLowPassFilter _slipRatioFilter = new ValueLowPassFilter(5, 0.0f);
    /// <summary>
    /// One event-args object is reused for every FX event this axle raises. TryUpdateAxleEvent
    /// fills it; StartRec and PostSetMotion clear it.
    /// </summary>
    private AxleEventArgs _axleEventArgs = new AxleEventArgs();

    internal Axle(Dynamics dynamics) : base(dynamics) { }

    #region IEngineEntity

    #region Get & Set

    /// <summary>
    /// These `new` properties hide the Hub members, so a write goes to the hub and then to both
    /// wheels, while the getter reads the hub copy. Because `new` does not override, code holding a
    /// Hub reference reaches the base member and skips the fan-out to the wheels.
    /// </summary>
    [HideInInspector]
    public new bool IsBrakingControlEnabled
    {
        get { return base.IsBrakingControlEnabled; }
        internal set
        {
            base.IsBrakingControlEnabled = value;
            LeftWheel.IsBrakingControlEnabled = value;
            RightWheel.IsBrakingControlEnabled = value;
        }
    }

    [HideInInspector]
    public new bool IsAbsControlEnabled
    {
        get { return base.IsAbsControlEnabled; }
        internal set
        {
            base.IsAbsControlEnabled = value;
            LeftWheel.IsAbsControlEnabled = value;
            RightWheel.IsAbsControlEnabled = value;
        }
    }

    [HideInInspector]
    public new bool IsHandBrakeEnabled
    {
        get { return base.IsHandBrakeEnabled; }
        internal set
        {
            base.IsHandBrakeEnabled = value;
            LeftWheel.IsHandBrakeEnabled = value;
            RightWheel.IsHandBrakeEnabled = value;
        }
    }

    [HideInInspector]
    public new bool IsTractionControlEnabled
    {
        get { return base.IsTractionControlEnabled; }
        internal set
        {
            base.IsTractionControlEnabled = value;
            LeftWheel.IsTractionControlEnabled = value;
            RightWheel.IsTractionControlEnabled = value;
        }
    }

    [HideInInspector]
    public new bool IsAngularVelocityControlled
    {
        get { return base.IsAngularVelocityControlled; }
        internal set
        {
            base.IsAngularVelocityControlled = value;
            LeftWheel.IsAngularVelocityControlled = value;
            RightWheel.IsAngularVelocityControlled = value;
        }
    }

    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsSimulated
    {
        // Stored as one bit of the inherited _flags at AxleFlag.Simulated. It selects which branch
        // Simulate takes.
        get { return _flags.GetBit((int)AxleFlag.Simulated); }
        internal set { _flags.SetBit((int)AxleFlag.Simulated, value); }
    }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsGroundForced
    {
        // Reads the left wheel only. The setter writes the same value to both wheels, so the two
        // agree unless a wheel is changed directly; the same holds for the other left-reading
        // properties below.
        get { return LeftWheel.IsGroundForced; }
        internal set
        {
            LeftWheel.IsGroundForced = value;
            RightWheel.IsGroundForced = value;
        }
    }

    [ShowInDebug]
    [ShowSubObjects]
    public Wheel LeftWheel
    {
        get { return GetWheel(AxleSide.Left); }
        internal set { SetWheel(AxleSide.Left, value); }
    }

    [ShowInDebug]
    [ShowSubObjects]
    public Wheel RightWheel
    {
        get { return GetWheel(AxleSide.Right); }
        internal set { SetWheel(AxleSide.Right, value); }
    }

    [HideInInspector]
    public new float Mass
    {
        get { return base.Mass; }
        internal set
        {
            // Each wheel carries half the axle mass, so 40 gives 20 per wheel. UpdateRotorInertia
            // runs last, after the new wheel masses are in place.
            base.Mass = value;

            float lineMass = 0.5f * value;

            LeftWheel.Mass = lineMass;
            RightWheel.Mass = lineMass;

            UpdateRotorInertia();
        }
    }

    [HideInInspector]
    public new float LateralVelocity
    {
        get { return base.LateralVelocity; }
        internal set
        {
            base.LateralVelocity = value;
            LeftWheel.LateralVelocity = value;
            RightWheel.LateralVelocity = value;
        }
    }

    [HideInInspector]
    public new float LongitudinalVelocity
    {
        get { return base.LongitudinalVelocity; }
        internal set
        {
            base.LongitudinalVelocity = value;
            LeftWheel.LongitudinalVelocity = value;
            RightWheel.LongitudinalVelocity = value;
        }
    }

    [HideInInspector]
    public new float DeltaAngle
    {
        get { return base.DeltaAngle; }
        internal set
        {
            base.DeltaAngle = value;
            LeftWheel.DeltaAngle = value;
            RightWheel.DeltaAngle = value;
        }
    }

    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float GroundClearance
    {
        get { return LeftWheel.GroundClearance; }
        internal set
        {
            LeftWheel.GroundClearance = value;
            RightWheel.GroundClearance = value;
        }
    }

    [ShowInDebug]
    public float LocalPosition
    {
        get { return _localPosition; }
        internal set { _localPosition = value; }
    }

    [ShowInDebug]
    public Vector3 LocalEulerAngles
    {
        get { return _localEulerAngles; }
        internal set { _localEulerAngles = value; }
    }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float BumpDamping
    {
        get { return LeftWheel.BumpDamping; }
        internal set
        {
            LeftWheel.BumpDamping = value;
            RightWheel.BumpDamping = value;
        }
    }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float ReboundDamping
    {
        get { return LeftWheel.ReboundDamping; }
        internal set
        {
            LeftWheel.ReboundDamping = value;
            RightWheel.ReboundDamping = value;
        }
    }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float MaxDamperVelocity
    {
        get { return LeftWheel.MaxDamperVelocity; }
        internal set
        {
            LeftWheel.MaxDamperVelocity = value;
            RightWheel.MaxDamperVelocity = value;
        }
    }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float MaxDamperForce
    {
        get { return LeftWheel.MaxDamperForce; }
        set
        {
            LeftWheel.MaxDamperForce = value;
            RightWheel.MaxDamperForce = value;
        }
    }

    [ShowInDebug]
    public float SpringForceAtRest
    {
        // The axle value is the sum over both wheels. The setter halves it, so 8000 gives 4000 per
        // wheel, and the getter doubles the left wheel's 4000 back to 8000.
        get { return 2.0f * LeftWheel.SpringForceAtRest; }
        internal set
        {
            float lineSpringForceAtRest = 0.5f * value;

            LeftWheel.SpringForceAtRest = lineSpringForceAtRest;
            RightWheel.SpringForceAtRest = lineSpringForceAtRest;
        }
    }

    [ShowInDebug]
    public float SpringStiffnessBias
    {
        get { return LeftWheel.SpringStiffnessBias; }
        internal set
        {
            LeftWheel.SpringStiffnessBias = value;
            RightWheel.SpringStiffnessBias = value;
        }
    }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float SpringStiffnessAtRest
    {
        get { return LeftWheel.SpringStiffnessAtRest; }
        internal set
        {
            LeftWheel.SpringStiffnessAtRest = value;
            RightWheel.SpringStiffnessAtRest = value;
        }
    }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float SpringEmptyLength { get { return LeftWheel.SpringEmptyLength; } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float LowerStop
    {
        get { return LeftWheel.LowerStop; }
        internal set
        {
            LeftWheel.LowerStop = value;
            RightWheel.LowerStop = value;
        }
    }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float UpperStop
    {
        get { return LeftWheel.UpperStop; }
        internal set
        {
            LeftWheel.UpperStop = value;
            RightWheel.UpperStop = value;
        }
    }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float NormalVelocity { get { return 0.5f * (LeftWheel.NormalVelocity + RightWheel.NormalVelocity); } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float ContactNormalOffset
    {
        get
        {
            // Mean of both wheel offsets, floored at Wheel.MinContactNormalOffset, so the reported
            // value never drops below that minimum.
            float value = 0.5f * (LeftWheel.ContactNormalOffset + RightWheel.ContactNormalOffset);
            return Mathf.Max(Wheel.MinContactNormalOffset, value);
        }
        internal set
        {
            // A NaN input is replaced by Wheel.MinContactNormalOffset before it reaches the
            // wheels, so this setter never passes NaN on.
            float contactNormalOffset = value; if (float.IsNaN(contactNormalOffset)) { contactNormalOffset = Wheel.MinContactNormalOffset; }

            LeftWheel.SetContactNormalOffset(contactNormalOffset);
            RightWheel.SetContactNormalOffset(contactNormalOffset);
        }
    }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float NormalOffset { get { return 0.5f * (LeftWheel.NormalOffset + RightWheel.NormalOffset); } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float LoadCoefficient { get { return 0.5f * (LeftWheel.LoadCoefficient + RightWheel.LoadCoefficient); } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float AeroLoadImpulse
    {
        // Same split as SpringForceAtRest: the getter doubles the left wheel and the setter halves
        // onto each wheel.
        get { return 2.0f * LeftWheel.AeroLoadImpulse; }
        internal set
        {
            float lineAeroLoadImpulse = 0.5f * value;

            LeftWheel.AeroLoadImpulse = lineAeroLoadImpulse;
            RightWheel.AeroLoadImpulse = lineAeroLoadImpulse;
        }
    }

    [FieldColor(0.8f, 0.5f, 0.5f)]
    public AnimationCurve LateralFrictionCurve { get { return _lateralFrictionCurve; } }

    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float LateralFrictionScale { get { return _lateralFrictionScale; } }

    [FieldColor(0.8f, 0.0f, 0.5f)]
    public float LateralFrictionScaleLevel
    {
        get { return _lateralFrictionScaleLevel; }
        private set
        {
            // Clamp01 stores the level in 0..1, so 1.4 becomes 1.0 and -0.2 becomes 0.0. The scale
            // is then rebuilt with Utils.Lerp between the start and end scales at that stored
            // level.
            float clampedValue = _lateralFrictionScaleLevel = Mathf.Clamp01(value);
            _lateralFrictionScale = Utils.Lerp(_startLateralFrictionScale, _endLateralFrictionScale, clampedValue);
        }
    }

    [FieldColor(0.8f, 0.0f, 0.5f)]
    public float StartLateralFrictionScale
    {
        get { return _startLateralFrictionScale; }
        internal set
        {
            // Negative inputs become 0. Reassigning the level to itself reruns the level setter,
            // so _lateralFrictionScale picks up the new endpoint at once instead of keeping the
            // old interpolation.
            _startLateralFrictionScale = Mathf.Max(0.0f, value);
            LateralFrictionScaleLevel = _lateralFrictionScaleLevel;
        }
    }

    [FieldColor(0.8f, 0.0f, 0.5f)]
    public float EndLateralFrictionScale
    {
        get { return _endLateralFrictionScale; }
        internal set
        {
            // Same clamp and recompute as the start value, for the other endpoint.
            _endLateralFrictionScale = Mathf.Max(0.0f, value);
            LateralFrictionScaleLevel = _lateralFrictionScaleLevel;
        }
    }

    [FieldColor(0.8f, 0.5f, 0.5f)]
    public AnimationCurve LongitudinalFrictionCurve { get { return _longitudinalFrictionCurve; } }

    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float LongitudinalFrictionScale { get { return _longitudinalFrictionScale; } }

    [FieldColor(0.8f, 0.0f, 0.5f)]
    public float LongitudinalFrictionScaleLevel
    {
        get { return _longitudinalFrictionScaleLevel; }
        private set
        {
            // Same clamp-and-interpolate rule as the lateral level, applied to the longitudinal
            // scale.
            float clampedValue = _longitudinalFrictionScaleLevel = Mathf.Clamp01(value);
            _longitudinalFrictionScale = Utils.Lerp(_startLongitudinalFrictionScale, _endLongitudinalFrictionScale, clampedValue);
        }
    }

    [FieldColor(0.8f, 0.0f, 0.5f)]
    public float StartLongitudinalFrictionScale
    {
        get { return _startLongitudinalFrictionScale; }
        internal set
        {
            // Clamped to zero or above, then the longitudinal scale is recomputed at the current
            // level.
            _startLongitudinalFrictionScale = Mathf.Max(0.0f, value);
            LongitudinalFrictionScaleLevel = _longitudinalFrictionScaleLevel;
        }
    }

    [FieldColor(0.8f, 0.0f, 0.5f)]
    public float EndLongitudinalFrictionScale
    {
        get { return _endLongitudinalFrictionScale; }
        internal set
        {
            _endLongitudinalFrictionScale = Mathf.Max(0.0f, value);
            LongitudinalFrictionScaleLevel = _longitudinalFrictionScaleLevel;
        }
    }

    [HideInInspector]
    public new float ResistantTorqueCoefficient
    {
        get { return base.ResistantTorqueCoefficient; }
        internal set
        {
            base.ResistantTorqueCoefficient = value;

            LeftWheel.ResistantTorqueCoefficient = value;
            RightWheel.ResistantTorqueCoefficient = value;
        }
    }

    [HideInInspector]
    public new float ExtraLateralFrictionScale
    {
        get { return base.ExtraLateralFrictionScale; }
        internal set
        {
            base.ExtraLateralFrictionScale = value;

            LeftWheel.ExtraLateralFrictionScale = value;
            RightWheel.ExtraLateralFrictionScale = value;
        }
    }

    [HideInInspector]
    public new float LateralFriction
    {
        get { return base.LateralFriction; }
        internal set
        {
            base.LateralFriction = value;

            LeftWheel.LateralFriction = value;
            RightWheel.LateralFriction = value;
        }
    }

    [HideInInspector]
    public new float ExtraLongitudinalFrictionScale
    {
        get { return base.ExtraLongitudinalFrictionScale; }
        internal set
        {
            base.ExtraLongitudinalFrictionScale = value;

            LeftWheel.ExtraLongitudinalFrictionScale = value;
            RightWheel.ExtraLongitudinalFrictionScale = value;
        }
    }

    [HideInInspector]
    public new float LongitudinalFriction
    {
        get { return base.LongitudinalFriction; }
        internal set
        {
            base.LongitudinalFriction = value;

            LeftWheel.LongitudinalFriction = value;
            RightWheel.LongitudinalFriction = value;
        }
    }

    [HideInInspector]
    public new float FrictionImpulsesCombination
    {
        get { return base.FrictionImpulsesCombination; }
        internal set
        {
            base.FrictionImpulsesCombination = value;

            LeftWheel.FrictionImpulsesCombination = value;
            RightWheel.FrictionImpulsesCombination = value;
        }
    }

    [HideInInspector]
    public new float LateralSlippingCoefficient
    {
        get { return base.LateralSlippingCoefficient; }
        internal set
        {
            base.LateralSlippingCoefficient = value;
            LeftWheel.LateralSlippingCoefficient = value;
            RightWheel.LateralSlippingCoefficient = value;
        }
    }

    [HideInInspector]
    public new float LongitudinalSlippingCoefficient
    {
        get { return base.LongitudinalSlippingCoefficient; }
        internal set
        {
            base.LongitudinalSlippingCoefficient = value;
            LeftWheel.LongitudinalSlippingCoefficient = value;
            RightWheel.LongitudinalSlippingCoefficient = value;
        }
    }

    [HideInInspector]
    public new float BrakingAcceleration
    {
        get { return base.BrakingAcceleration; }
        internal set
        {
            base.BrakingAcceleration = value;

            LeftWheel.BrakingAcceleration = value;
            RightWheel.BrakingAcceleration = value;
        }
    }

    [HideInInspector]
    public new float DrivenCoefficient
    {
        get { return base.DrivenCoefficient; }
        internal set
        {
            base.DrivenCoefficient = value;

            // The hub keeps the full coefficient while each wheel gets half, so 1.0 leaves 0.5 on
            // each wheel.
            float lineDrivenCoefficient = 0.5f * value;

            LeftWheel.DrivenCoefficient = lineDrivenCoefficient;
            RightWheel.DrivenCoefficient = lineDrivenCoefficient;
        }
    }

    [FieldColor(0.8f, 0.5f, 0.5f)]
    public AnimationCurve BrakingSlipRatioCurve { get { return _brakingSlipRatioCurve; } }

    [FieldColor(0.8f, 0.5f, 0.5f)]
    public float BrakingSlipRatioCurveMinVelocityInKmph
    {
        get { return _brakingSlipRatioCurveMinVelocityInKmph; }
        // Clamped to zero or above. At 0 no speed is below the minimum, so
        // GetBrakingSlipRatioFromCurve always reads the curve directly.
        set { _brakingSlipRatioCurveMinVelocityInKmph = Mathf.Max(0.0f, value); }
    }

    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float BrakingSlipRatioScale { get { return _brakingSlipRatioScale; } }

    [FieldColor(0.8f, 0.0f, 0.5f)]
    public float BrakingSlipRatioScaleLevel
    {
        get { return _brakingSlipRatioScaleLevel; }
        private set
        {
            // Same clamp-and-interpolate rule, producing the factor applied to the braking curve
            // result.
            float clampedValue = _brakingSlipRatioScaleLevel = Mathf.Clamp01(value);
            _brakingSlipRatioScale = Utils.Lerp(_startBrakingSlipRatioScale, _endBrakingSlipRatioScale, clampedValue);
        }
    }

    [FieldColor(0.8f, 0.0f, 0.5f)]
    public float StartBrakingSlipRatioScale
    {
        get { return _startBrakingSlipRatioScale; }
        internal set
        {
            // Negative values become 0, and the braking scale is recomputed at the current level.
            _startBrakingSlipRatioScale = Mathf.Max(0.0f, value);
            BrakingSlipRatioScaleLevel = _brakingSlipRatioScaleLevel;
        }
    }

    [FieldColor(0.8f, 0.0f, 0.5f)]
    public float EndBrakingSlipRatioScale
    {
        get { return _endBrakingSlipRatioScale; }
        internal set
        {
            _endBrakingSlipRatioScale = Mathf.Max(0.0f, value);
            BrakingSlipRatioScaleLevel = _brakingSlipRatioScaleLevel;
        }
    }

    [HideInInspector]
    public new float BrakingSlipRatio
    {
        get { return base.BrakingSlipRatio; }
        internal set
        {
            base.BrakingSlipRatio = value;

            LeftWheel.BrakingSlipRatio = value;
            RightWheel.BrakingSlipRatio = value;
        }
    }

    /// <summary>
    /// Output of the low-pass filter. It is updated once per Simulate from the unfiltered
    /// SlipRatio.
    /// </summary>
    [HideInInspector]
    public float SilpRatioFiltered { get { return _slipRatioFilter.FilteredValue; } }

    #endregion

    /// <summary>
    /// Initializes only the wheels. The axle's Position and axes come from averaging them in
    /// UpdatePosition, UpdateRotation or UpdateTransform.
    /// </summary>
    internal void InitializeTransform() { LeftWheel.InitializeTransform(); RightWheel.InitializeTransform(); }

    #region Serialization & Deserialization

    /// <summary>
    /// Writes the hub description, then the axle fields, then the left and right wheel
    /// descriptions. Both deserializers read the axle part in exactly this order, so any change
    /// here must be mirrored in both.
    /// </summary>
    internal override void SerializeDescriptionRec(SerializationWriter writer)
    {
        base.SerializeDescriptionRec(writer);

        writer.Write(IsSimulated);

        writer.Write(_localPosition);
        writer.WriteObject(_localEulerAngles);

        writer.WriteObject(_lateralFrictionCurve);
        writer.Write(_startLateralFrictionScale);
        writer.Write(_endLateralFrictionScale);

        writer.WriteObject(_longitudinalFrictionCurve);
        writer.Write(_startLongitudinalFrictionScale);
        writer.Write(_endLongitudinalFrictionScale);

        writer.WriteObject(_brakingSlipRatioCurve);
        writer.Write(_brakingSlipRatioCurveMinVelocityInKmph);
        writer.Write(_startBrakingSlipRatioScale);
        writer.Write(_endBrakingSlipRatioScale);

        LeftWheel.SerializeDescriptionRec(writer);
        RightWheel.SerializeDescriptionRec(writer);
    }

    internal override void DeserializeDescriptionRec(SerializationReader reader)
    {
        base.DeserializeDescriptionRec(reader);

        // Goes through the IsSimulated setter so the value lands in the _flags bit.
        IsSimulated = reader.ReadBoolean();

        _localPosition = reader.ReadSingle();
        _localEulerAngles = (Vector3)reader.ReadObject();

        // The field takes the deserialized curve object itself, replacing the reference it held
        // before.
        _lateralFrictionCurve = (AnimationCurve)reader.ReadObject();
        // The start and end fields are assigned directly, so the cached scales are not rebuilt
        // here. They change on the next level assignment, such as SetDynamicSettings.
        _startLateralFrictionScale = reader.ReadSingle();
        _endLateralFrictionScale = reader.ReadSingle();

        _longitudinalFrictionCurve = (AnimationCurve)reader.ReadObject();
        _startLongitudinalFrictionScale = reader.ReadSingle();
        _endLongitudinalFrictionScale = reader.ReadSingle();

        _brakingSlipRatioCurve = (AnimationCurve)reader.ReadObject();
        _brakingSlipRatioCurveMinVelocityInKmph = reader.ReadSingle();
        _startBrakingSlipRatioScale = reader.ReadSingle();
        _endBrakingSlipRatioScale = reader.ReadSingle();

        // Marked valid after the axle fields are read and before the wheels read theirs.
        IsValid = true;

        LeftWheel.DeserializeDescriptionRec(reader);
        RightWheel.DeserializeDescriptionRec(reader);
    }

    internal override void DeserializeOutdatedDescriptionRec(SerializationReader reader)
    {
        // Reads the same axle layout as DeserializeDescriptionRec. Only the hub and wheel parts go
        // through their outdated readers.
        base.DeserializeOutdatedDescriptionRec(reader);

        IsSimulated = reader.ReadBoolean();

        _localPosition = reader.ReadSingle();
        _localEulerAngles = (Vector3)reader.ReadObject();

        _lateralFrictionCurve = (AnimationCurve)reader.ReadObject();
        _startLateralFrictionScale = reader.ReadSingle();
        _endLateralFrictionScale = reader.ReadSingle();

        _longitudinalFrictionCurve = (AnimationCurve)reader.ReadObject();
        _startLongitudinalFrictionScale = reader.ReadSingle();
        _endLongitudinalFrictionScale = reader.ReadSingle();

        _brakingSlipRatioCurve = (AnimationCurve)reader.ReadObject();
        _brakingSlipRatioCurveMinVelocityInKmph = reader.ReadSingle();
        _startBrakingSlipRatioScale = reader.ReadSingle();
        _endBrakingSlipRatioScale = reader.ReadSingle();

        IsValid = true;

        LeftWheel.DeserializeOutdatedDescriptionRec(reader);
        RightWheel.DeserializeOutdatedDescriptionRec(reader);
    }

    internal override void PostDeserializeDescriptionRec()
    {
        // Hub first, then each wheel.
        base.PostDeserializeDescriptionRec();

        LeftWheel.PostDeserializeDescriptionRec();
        RightWheel.PostDeserializeDescriptionRec();
    }

    internal override void DestroyRec()
    {
        base.DestroyRec();

        // The null checks make a second DestroyRec skip members already released. The wheels are
        // destroyed through LeftWheel and RightWheel before the array is dropped, because those
        // getters index _wheelArray. After this call, any wheel accessor on the axle throws.
        if (_wheelArray != null)
        {
            LeftWheel.DestroyRec();
            RightWheel.DestroyRec();

            _wheelArray = null;
        }

        if (_constraint != null)
        {
            _constraint.Destroy();
            _constraint = null;
        }

        // The curves are only dereferenced; they get no Destroy call.
        _lateralFrictionCurve = null;
        _longitudinalFrictionCurve = null;
        _brakingSlipRatioCurve = null;

        if (_slipRatioFilter != null)
        {
            _slipRatioFilter.Destroy();
            _slipRatioFilter = null;
        }

        if (_axleEventArgs != null)
        {
            _axleEventArgs.Destroy();
            _axleEventArgs = null;
        }
    }

    #endregion

    /// <summary>
    /// The levels pass through the clamping setters, which also rebuild the three scales. The event
    /// args then receive the stored, clamped levels, so a BrakingLevel of 1.3 is reported as 1.0.
    /// </summary>
    internal void SetDynamicSettings(DynamicSettings settings)
    {
        LateralFrictionScaleLevel = settings.LateralFrictionLevel;
        LongitudinalFrictionScaleLevel = settings.LongitudinalFrictionLevel;
        BrakingSlipRatioScaleLevel = settings.BrakingLevel;

        _axleEventArgs.LateralFrictionLevel = _lateralFrictionScaleLevel;
        _axleEventArgs.LongitudinalFrictionLevel = _longitudinalFrictionScaleLevel;
        _axleEventArgs.BrakingLevel = _brakingSlipRatioScaleLevel;
    }

    /// <summary>
    /// The per-frame update only refreshes and raises the axle FX event; physics runs in
    /// PreSimulate and Simulate.
    /// </summary>
    internal override void UpdateRec(float deltaTime) { TryRaiseAxleEvent(deltaTime); }

    internal override void StartRec()
    {
        base.StartRec();

        LeftWheel.StartRec();
        RightWheel.StartRec();

        // The filter restarts at zero and stale event data is cleared, so the first event after
        // start carries no slip history.
        _slipRatioFilter.Clear(0.0f);

        _axleEventArgs.Clear();
    }

    #endregion

    #region PreSimulate / Simulate / PostSimulate

    /// <summary>
    /// The wheels run PreSimulate first so that their contact data is current when combined below.
    /// </summary>
    internal override void PreSimulate(float deltaTime)
    {
        Wheel leftWheel = LeftWheel;
        leftWheel.PreSimulate(deltaTime);

        Wheel rightWheel = RightWheel;
        rightWheel.PreSimulate(deltaTime);

        // The axle counts as on ground only when both wheels are, and in air only when both are.
        // With one wheel down and one up, both flags are false.
        IsOnGround = leftWheel.IsOnGround && rightWheel.IsOnGround;
        IsOnAir = leftWheel.IsOnAir && rightWheel.IsOnAir;
        IsFarFromGround = leftWheel.IsFarFromGround && rightWheel.IsFarFromGround;

        // Summing and normalizing gives the mean direction of the two wheels. Unity's normalized
        // returns a zero vector when the sum is near zero, as for opposite directions.
        ContactLateral = (leftWheel.ContactLateral + rightWheel.ContactLateral).normalized;
        ContactLocalLateral = (leftWheel.ContactLocalLateral + rightWheel.ContactLocalLateral).normalized;

        ContactNormal = (leftWheel.ContactNormal + rightWheel.ContactNormal).normalized;
        ContactLocalNormal = (leftWheel.ContactLocalNormal + rightWheel.ContactLocalNormal).normalized;

        ContactLongitudinal = (leftWheel.ContactLongitudinal + rightWheel.ContactLongitudinal).normalized;
        ContactLocalLongitudinal = (leftWheel.ContactLocalLongitudinal + rightWheel.ContactLocalLongitudinal).normalized;

        // Contact points are averaged, not normalized, so they sit midway between the wheels.
        ContactPosition = 0.5f * (leftWheel.ContactPosition + rightWheel.ContactPosition);
        ContactLocalAnchor = 0.5f * (leftWheel.ContactLocalAnchor + rightWheel.ContactLocalAnchor);

        // The hub's PreSimulate runs last so it sees the combined contact state.
        base.PreSimulate(deltaTime);
    }

    internal override void Simulate(float deltaTime)
    {
        // Speed is taken from the whole vehicle dynamics, not from this axle. Its sign is dropped
        // and the magnitude is converted with Constants.MpsToKmph for the curve lookup.
        float absVelocityInKmph = Mathf.Abs(_dynamics.LongitudinalVelocity) * Constants.MpsToKmph;

        // The braking slip ratio is set before the friction update and the wheel simulation, and
        // its setter pushes it to both wheels.
        SetBrakingSlipRatioFromCurve(absVelocityInKmph);

        // Friction comes from the curves using the axle's current SlipAngle and SlipRatio. The
        // setters forward the results to both wheels before either wheel simulates.
        UpdateLateralFriction();
        UpdateLongitudinalFriction();

        Wheel leftWheel = LeftWheel;
        Wheel rightWheel = RightWheel;

        if (IsSimulated)
        {
            // In the simulated branch, the axle's slipping coefficients are copied onto each wheel
            // before its _Simulate call.
            leftWheel.LateralSlippingCoefficient = LateralSlippingCoefficient;
            leftWheel.LongitudinalSlippingCoefficient = LongitudinalSlippingCoefficient;
            leftWheel._Simulate(deltaTime);

            rightWheel.LateralSlippingCoefficient = LateralSlippingCoefficient;
            rightWheel.LongitudinalSlippingCoefficient = LongitudinalSlippingCoefficient;
            rightWheel._Simulate(deltaTime);

            // Assigned through base so that this class's DeltaAngle setter does not write the
            // average back to the wheels. The load impulse is the sum of both wheels.
            base.DeltaAngle = 0.5f * (leftWheel.DeltaAngle + rightWheel.DeltaAngle);
            LoadImpulse = leftWheel.LoadImpulse + rightWheel.LoadImpulse;

            // The hub's own Simulate runs only in this branch.
            base.Simulate(deltaTime);
        }
        else
        {
            // Otherwise each wheel runs its own Simulate. The axle mirrors their mean slip ratio
            // through base.SetSlipRatio with the angular velocity locked, which bypasses this
            // class's override and leaves each wheel's slip ratio as it is.
            leftWheel.Simulate(deltaTime);
            rightWheel.Simulate(deltaTime);

            base.DeltaAngle = 0.5f * (leftWheel.DeltaAngle + rightWheel.DeltaAngle);
            LoadImpulse = leftWheel.LoadImpulse + rightWheel.LoadImpulse;

            base.SetSlipRatio(0.5f * (leftWheel.SlipRatio + rightWheel.SlipRatio), true);
        }

        // The filter receives this step's slip ratio in both branches.
        _slipRatioFilter.AddValue(SlipRatio, deltaTime);
    }

    internal override void PostSimulate(float deltaTime)
    {
    }

    #endregion

    #region State & Debug

    /// <summary>
    /// Writes the axle totals. SpringForceAtRest and AeroLoadImpulse are the doubled left-wheel
    /// values. The order must match DeserializeVariablesRec.
    /// </summary>
    internal override void SerializeVariablesRec(SerializationWriter writer)
    {
        base.SerializeVariablesRec(writer);

        writer.Write(_localPosition);
        writer.Write(SpringForceAtRest);
        writer.Write(AeroLoadImpulse);
        writer.Write(LateralFriction);
        writer.Write(LongitudinalFriction);

        LeftWheel.SerializeVariablesRec(writer);
        RightWheel.SerializeVariablesRec(writer);
    }

    internal override void DeserializeVariablesRec(SerializationReader reader)
    {
        base.DeserializeVariablesRec(reader);

        _localPosition = reader.ReadSingle();

        // Uses the setters, so the spring force and aero impulse are halved onto the wheels and
        // the frictions are copied to both, before each wheel reads its own variables.
        SpringForceAtRest = reader.ReadSingle();
        AeroLoadImpulse = reader.ReadSingle();
        LateralFriction = reader.ReadSingle();
        LongitudinalFriction = reader.ReadSingle();

        LeftWheel.DeserializeVariablesRec(reader);
        RightWheel.DeserializeVariablesRec(reader);
    }

    /// <summary>
    /// Only the wheels get the post-deserialization pass here.
    /// </summary>
    internal override void PostDeserializeVariablesRec()
    {
        LeftWheel.PostDeserializeVariablesRec();
        RightWheel.PostDeserializeVariablesRec();
    }

    /// <summary>
    /// Writes the same five values as SerializeVariablesRec, followed by the wheels' debug data.
    /// </summary>
    internal override void SerializeDebugRec(SerializationWriter writer)
    {
        base.SerializeDebugRec(writer);

        writer.Write(_localPosition);
        writer.Write(SpringForceAtRest);
        writer.Write(AeroLoadImpulse);
        writer.Write(LateralFriction);
        writer.Write(LongitudinalFriction);

        LeftWheel.SerializeDebugRec(writer);
        RightWheel.SerializeDebugRec(writer);
    }

    internal override void DeserializeDebugRec(SerializationReader reader)
    {
        base.DeserializeDebugRec(reader);

        // The five values written by SerializeDebugRec are read and discarded. This leaves the
        // reader positioned at the left wheel's debug data.
        reader.ReadSingle();
        reader.ReadSingle();
        reader.ReadSingle();
        reader.ReadSingle();
        reader.ReadSingle();

        LeftWheel.DeserializeDebugRec(reader);
        RightWheel.DeserializeDebugRec(reader);
    }

    #endregion

    /// <summary>
    /// The only bounds check is the array's own, so passing AxleSide.Count throws here.
    /// </summary>
    internal Wheel GetWheel(AxleSide side) { return _wheelArray[(int)side]; }

    internal void SetWheel(AxleSide side, Wheel wheel) { _wheelArray[(int)side] = wheel; }

    /// <summary>
    /// Returns the slot count whether or not the slots hold wheels.
    /// </summary>
    internal int GetWheelCount() { return (int)AxleSide.Count; }

    internal int GetWheelCountOnGround()
    {
        int count = 0;
        // Walks both slots; a null slot would throw.
        foreach (Wheel wheel in _wheelArray) { if (wheel.IsOnGround) { count++; } }
        return count;
    }

    internal bool AllWheelsOnGround()
    {
        foreach (Wheel wheel in _wheelArray) { if (!wheel.IsOnGround) { return false; } }
        return true;
    }

    internal bool NoWheelOnGround()
    {
        foreach (Wheel wheel in _wheelArray) { if (wheel.IsOnGround) { return false; } }
        return true;
    }

    internal bool AllDrivenWheelsOnGround()
    {
        // Wheels that are not driven are skipped, so an axle with no driven wheel returns true
        // even when off the ground.
        foreach (Wheel wheel in _wheelArray) { if (wheel.IsDriven && !wheel.IsOnGround) { return false; } }
        return true;
    }

    internal int GetWheelCountFarFromGround()
    {
        int count = 0;
        foreach (Wheel wheel in _wheelArray) { if (wheel.IsFarFromGround) { count++; } }
        return count;
    }

    internal bool AllWheelsFarFromGround()
    {
        foreach (Wheel wheel in _wheelArray) { if (!wheel.IsFarFromGround) { return false; } }
        return true;
    }

    internal bool NoWheelFarFromGround()
    {
        foreach (Wheel wheel in _wheelArray) { if (wheel.IsFarFromGround) { return false; } }
        return true;
    }

    internal void SetGround(Vector3 normal, float distance, bool isGroundForced = false)
    {
        // Both wheels receive the same ground normal and distance.
        LeftWheel.SetGround(normal, distance, isGroundForced);
        RightWheel.SetGround(normal, distance, isGroundForced);
    }

    internal void SetGround(Vector3 normal, Vector3 point, bool isGroundForced = false)
    {
        LeftWheel.SetGround(normal, point, isGroundForced);
        RightWheel.SetGround(normal, point, isGroundForced);
    }

    internal void UpdateGround()
    {
        LeftWheel.UpdateGround();
        RightWheel.UpdateGround();
    }

    /// <summary>
    /// Succeeds when enough wheels stand on material of the requested category. With minWheelCount
    /// 1, either matching wheel is enough; with 2 or more, both must match and be Equal. Fails when
    /// the axle is not on ground with both wheels, or when minWheelCount is below 1.
    /// </summary>
    internal bool TryGetGroundMaterialData(MaterialCategory materialCategory, int minWheelCount, out MaterialData groundMaterialData)
    {
        if (!IsOnGround || minWheelCount < 1) { groundMaterialData = null; return false; }

        Wheel leftWheel = LeftWheel;
        // A wheel counts only if it has material data of the requested category.
        MaterialData leftMaterialData = null; if (leftWheel.GroundMaterialData != null && leftWheel.GroundMaterialData.MaterialCategory == materialCategory) { leftMaterialData = leftWheel.GroundMaterialData; }

        Wheel rightWheel = RightWheel;
        MaterialData rightMaterialData = null; if (rightWheel.GroundMaterialData != null && rightWheel.GroundMaterialData.MaterialCategory == materialCategory) { rightMaterialData = rightWheel.GroundMaterialData; }

        if (leftMaterialData == null)
        {
            // Only the right wheel can match here. This succeeds for minWheelCount 1 and fails
            // otherwise; it also fails when neither wheel matches.
            if (minWheelCount > 1 || rightMaterialData == null) { groundMaterialData = null; return false; }
            groundMaterialData = rightMaterialData; return true;
        }

        if (rightMaterialData == null)
        {
            // Only the left wheel matches, so the same rule as the right-only case applies.
            if (minWheelCount > 1) { groundMaterialData = null; return false; }
            groundMaterialData = leftMaterialData; return true;
        }

        // Both wheels match. With minWheelCount 2, Road on both wheels but with MaterialData that
        // are not Equal fails. A minWheelCount of 3 behaves like 2 here.
        if (!leftMaterialData.Equals(rightMaterialData)) { groundMaterialData = null; return false; }
        groundMaterialData = leftMaterialData; return true;
    }

    internal MaterialData GetGroundMaterialData(MaterialCategory materialCategory, int minWheelCount)
    {
        // Returns null when the lookup fails.
        TryGetGroundMaterialData(materialCategory, minWheelCount, out MaterialData groundMaterialData); return groundMaterialData;
    }

    internal void UpdatePosition()
    {
        LeftWheel.UpdatePosition();
        RightWheel.UpdatePosition();

        // The wheels update first; the axle position is their midpoint.
        Position = 0.5f * (LeftWheel.Position + RightWheel.Position);
    }

    internal void UpdateRotation()
    {
        Wheel leftWheel = LeftWheel;
        leftWheel.UpdateRotation();

        Wheel rightWheel = RightWheel;
        rightWheel.UpdateRotation();

        // The axes are the normalized sums of the wheel axes, and the anchor is the wheels'
        // midpoint.
        Lateral = (leftWheel.Lateral + rightWheel.Lateral).normalized;
        Normal = (leftWheel.Normal + rightWheel.Normal).normalized;
        Longitudinal = (leftWheel.Longitudinal + rightWheel.Longitudinal).normalized;

        Anchor = 0.5f * (leftWheel.Anchor + rightWheel.Anchor);
    }

    internal void UpdateTransform()
    {
        Wheel leftWheel = LeftWheel;
        leftWheel.UpdateTransform();

        Wheel rightWheel = RightWheel;
        rightWheel.UpdateTransform();

        Position = 0.5f * (leftWheel.Position + rightWheel.Position);

        Lateral = (leftWheel.Lateral + rightWheel.Lateral).normalized;
        Normal = (leftWheel.Normal + rightWheel.Normal).normalized;
        Longitudinal = (leftWheel.Longitudinal + rightWheel.Longitudinal).normalized;

        Anchor = 0.5f * (leftWheel.Anchor + rightWheel.Anchor);
    }

    internal void UpdateGameObjectsTransform(AxleSide side)
    {
        // AxleSide.Count acts as the value for both wheels; any other side updates just that
        // wheel.
        if (side == AxleSide.Count) { LeftWheel.UpdateGameObjectTransform(); RightWheel.UpdateGameObjectTransform(); return; }

        GetWheel(side).UpdateGameObjectTransform();
    }

    /// <summary>
    /// Returns null when in the air. Otherwise it fills the shared _constraint: the anchor and
    /// lateral direction come from the axle's local contact data through _dynamics.GetVector.
    /// VelocityOffset is the negated lateral component of the body velocity at that anchor, and
    /// MaxImpulse is unbounded. The next call of this method or TryApplyLateralConstraint
    /// overwrites the returned object.
    /// </summary>
    internal JointConstraint ComputeLateralFrictionConstraint()
    {
        if (IsOnAir) { return null; }

        Vector3 firstAnchor = _dynamics.GetVector(ContactLocalAnchor);
        _constraint.FirstAnchor = firstAnchor;

        Vector3 contactLateral = _dynamics.GetVector(ContactLocalLateral);
        _constraint.Vector = contactLateral;

        Vector3 firstVelocity = _dynamics.GetVelocityAtAnchor(firstAnchor);
        _constraint.VelocityOffset = -firstVelocity.DotProduct(contactLateral);

        _constraint.MaxImpulse = float.MaxValue;

        return _constraint;
    }

    internal bool TryApplyLateralConstraint(float lateralVelocity, bool applyFilter, float antiPitchCoefficient = -1.0f, float antiRollCoefficient = -1.0f)
    {
        if (IsOnAir) { return false; }

        _constraint.FirstAnchor = _dynamics.GetVector(ContactLocalAnchor);

        Vector3 normal = ContactNormal;
        Vector3 dynamicsLateral = _dynamics.GetAxis(Axis.Lateral);

        // Removes the contact-normal component from the vehicle's lateral axis and normalizes,
        // keeping the direction in the contact plane. With normal (0,1,0) and lateral (1,0.2,0),
        // the dot product is 0.2 and the result is (1,0,0).
        Vector3 vector = (dynamicsLateral - normal * dynamicsLateral.DotProduct(normal)).normalized;
        _constraint.Vector = vector;

        // Unlike ComputeLateralFrictionConstraint, the caller's lateralVelocity is used directly
        // as the offset.
        _constraint.VelocityOffset = lateralVelocity;
        _constraint.MaxImpulse = float.MaxValue;

        // The constraint is computed and applied at once. The anti-pitch and anti-roll
        // coefficients, -1 by default, go unchanged to ApplyConstraint.
        _dynamics.ComputeConstraint(_constraint);
        _dynamics.ApplyConstraint(_constraint, applyFilter, antiPitchCoefficient, antiRollCoefficient);

        return true;
    }

    internal override void SetAngularVelocity(float angularVelocity, bool isAngularVelocityLocked)
    {
        // Set on the hub first, then on both wheels with the same lock flag.
        base.SetAngularVelocity(angularVelocity, isAngularVelocityLocked);

        LeftWheel.SetAngularVelocity(angularVelocity, isAngularVelocityLocked);
        RightWheel.SetAngularVelocity(angularVelocity, isAngularVelocityLocked);
    }

    internal override void SetSlipRatio(float slipRatio, bool isAngularVelocityLocked)
    {
        // Same fan-out as SetAngularVelocity; Simulate's non-simulated branch calls
        // base.SetSlipRatio to avoid it.
        base.SetSlipRatio(slipRatio, isAngularVelocityLocked);

        LeftWheel.SetSlipRatio(slipRatio, isAngularVelocityLocked);
        RightWheel.SetSlipRatio(slipRatio, isAngularVelocityLocked);
    }

    internal override void ClearVelocity()
    {
        base.ClearVelocity();

        LeftWheel.ClearVelocity();
        RightWheel.ClearVelocity();

        // After velocities are cleared, the braking slip ratio is recomputed as for standstill.
        // Zero speed takes the below-minimum branch unless the minimum is 0.
        SetBrakingSlipRatioFromCurve(0.0f);
    }

    internal void PostSetMotion()
    {
        // Refreshes the axle transform from the wheels after motion was set, and drops event data
        // gathered before the change.
        UpdateTransform();
        _axleEventArgs.Clear();
    }

    protected override void UpdateLateralFriction()
    {
        // The magnitude is converted from radians to degrees with Constants.RadToDeg. The curve is
        // keyed by absolute degrees, so slip to either side gives the same friction.
        float slipAngleInDeg = Mathf.Abs(SlipAngle) * Constants.RadToDeg;

        LateralFriction = _lateralFrictionCurve.Evaluate(slipAngleInDeg) * _lateralFrictionScale;
    }

    protected override void UpdateLongitudinalFriction()
    {
        // The curve is keyed by absolute slip ratio, so braking and driving slip of equal size
        // give the same friction before scaling.
        LongitudinalFriction = _longitudinalFrictionCurve.Evaluate(Mathf.Abs(SlipRatio)) * _longitudinalFrictionScale;
    }

    internal float GetBrakingSlipRatioFromCurve(float absVelocityInKmph)
    {
        // Below the minimum speed, the curve is not read at the actual speed. Utils.IntervalLerp
        // receives the speed, the range 0 to the minimum, and the endpoints -1 and the curve's
        // value at the minimum. With the default 15 km/h, 10 km/h takes this branch, while 15 km/h
        // and above read the curve directly.
        if (absVelocityInKmph < _brakingSlipRatioCurveMinVelocityInKmph)
        {
            float minCurveValue = _brakingSlipRatioCurve.Evaluate(_brakingSlipRatioCurveMinVelocityInKmph);
            return Utils.IntervalLerp(absVelocityInKmph, 0.0f, _brakingSlipRatioCurveMinVelocityInKmph, -1.0f, minCurveValue);
        }

        return _brakingSlipRatioCurve.Evaluate(absVelocityInKmph);
    }

    private void SetBrakingSlipRatioFromCurve(float absVelocityInKmph)
    {
        // The curve result is multiplied by the level-derived braking scale, and the setter pushes
        // the product to both wheels.
        BrakingSlipRatio = GetBrakingSlipRatioFromCurve(absVelocityInKmph) * _brakingSlipRatioScale;
    }

    private bool TryUpdateAxleEvent(float deltaTime)
    {
        // No event data is produced unless both wheels are on ground.
        if (!IsOnGround) { return false; }

        // The front flag is taken from the left wheel.
        _axleEventArgs.IsFrontAxle = LeftWheel.IsFront;
        // The road material requires equal data under both wheels, while the roadside material
        // accepts one wheel. Either field is null when its lookup fails.
        _axleEventArgs.GroundMaterialData = GetGroundMaterialData(MaterialCategory.Road, 2);
        _axleEventArgs.RoadSideMaterialData = GetGroundMaterialData(MaterialCategory.RoadSide, 1);

        _axleEventArgs.Position = ContactPosition;
        _axleEventArgs.Rpm = Rpm;
        _axleEventArgs.LateralVelocityInKmph = LateralVelocity * Constants.MpsToKmph;
        _axleEventArgs.SlipAngleInDeg = SlipAngleInDeg;
        _axleEventArgs.LateralSlippingCoefficient = LateralSlippingCoefficient;
        _axleEventArgs.LongitudinalVelocityInKmph = LongitudinalVelocity * Constants.MpsToKmph;
        // The FX event receives the filtered slip ratio, not the raw one.
        _axleEventArgs.SlipRatio = SilpRatioFiltered;
        _axleEventArgs.LongitudinalSlippingCoefficient = LongitudinalSlippingCoefficient;
        _axleEventArgs.BrakingAcceleration = BrakingAcceleration;
        _axleEventArgs.LandingState = _dynamics.IsLanding;
        // The landing speed is reported only while landing, and is floored at zero.
        _axleEventArgs.LandingVelocityInKmph = _dynamics.IsLanding ? Mathf.Max(0.0f, NormalVelocity * Constants.MpsToKmph) : 0.0f;

        return true;
    }

    private bool TryRaiseAxleEvent(float deltaTime)
    {
        // Nothing is raised while motion is locked or when the axle is not on ground with both
        // wheels. Otherwise the result of TryRaiseFxEvent is returned.
        if (_dynamics.IsMotionLocked || !TryUpdateAxleEvent(deltaTime)) { return false; }

        return _dynamics.TryRaiseFxEvent(_axleEventArgs);
    }
}
}
