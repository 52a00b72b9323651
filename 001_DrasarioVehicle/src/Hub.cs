/*
 * Couples a wheel hub's spin to the vehicle body's motion at its ground contact, and passes that
 * spin to and from an axle shaft. Each step, PreSimulate samples the body velocity at the contact
 * anchor and splits it into lateral and longitudinal parts. The property setters then recompute
 * slip ratio, slip angle and contact longitudinal velocity. Simulate applies engine torque, then
 * braking, ABS and traction overrides, then solves a longitudinal friction impulse that changes
 * the spin and pushes the body. Lateral friction arrives from the constraint solver through
 * ApplyLateralFrictionContraint, and CombineFrictionImpulses caps both impulses together. Angular
 * velocity goes down into the ShaftAnchor through SetAngularVelocity and comes back up through
 * UpdateOutputAngularVelocity.
 */
using UnityEngine;

using Drasario.Common;
using Drasario.Serialization;

namespace Drasario.Vehicle
{
  /// <summary>
  /// Provides up and down link between MotionPoint and mechanism.
  /// Links are made through linear and angular velocity.
  /// </summary>
  public abstract class Hub : BaseMechanism
  {
    /// <summary>
    /// Created in the constructor and owned by this hub until DestroyRec; it holds the rotor
    /// inertia, and its IsValid decides whether the hub counts as driven.
    /// </summary>
    internal ShaftAnchor _axleShaftAnchor = null;

    /// <summary>
    /// Set to +1 or -1 by SetDirection or by deserialization; it converts hub angular velocity to
    /// and from the shaft's orientation, so it stays 0 until one of those runs and every oriented
    /// conversion then yields zero.
    /// </summary>
    private float _direction = 0f;
    private float _radius = 0f;
    private float _width = 0f;
    private float _mass = 0f;

    /// <summary>
    /// Normal load impulse at the contact; MaxLateralFrictionImpulse and
    /// MaxLongitudinalFrictionImpulse scale linearly with it.
    /// </summary>
    private float _loadImpulse = 0f;
    private float _lateralVelocity = 0f;
    private float _longitudinalVelocity = 0f;
    private float _angularVelocity = 0f;
    /// <summary>
    /// Recomputed by UpdateSlipRatio after every change to radius, longitudinal velocity or angular
    /// velocity, and held at 0 while the hub is not on the ground.
    /// </summary>
    private float _slipRatio = 0f;
    private float _slipAngle = 0f;
    private Vector3 _position;
    private Vector3 _lateral;
    private Vector3 _normal;
    private Vector3 _longitudinal;
    private Vector3 _anchor;
    /// <summary>
    /// _angle accumulates _deltaAngle through the DeltaAngle setter and is kept near the range [-π,
    /// π].
    /// </summary>
    private float _deltaAngle = 0f;
    private float _angle = 0f;

    private Vector3 _contactLateral = Vector3.right;
    private Vector3 _contactLocalLateral = Vector3.right;
    private Vector3 _contactNormal = Vector3.up;
    private Vector3 _contactLocalNormal = Vector3.up;
    private Vector3 _contactLongitudinal = Vector3.forward;
    private Vector3 _contactLocalLongitudinal = Vector3.forward;
    private Vector3 _contactPosition = Vector3.zero;
    private Vector3 _contactLocalAnchor = Vector3.zero;
    /// <summary>
    /// Clamped to [0, 1]; TrySimulateLongitudinalFrictionImpulse uses it to set how much of the
    /// friction impulse is taken out of the wheel's spin.
    /// </summary>
    private float _resistantTorqueCoefficient = 1f;
    /// <summary>
    /// Equals longitudinal velocity minus radius times angular velocity, so it is 0 under pure
    /// rolling.
    /// </summary>
    private float _contactLongitudinalVelocity = 0f;
    /// <summary>
    /// The two extra scales are reset to 0 at every PreSimulate and floored at -1, so the effective
    /// friction (base times one plus scale) never goes negative.
    /// </summary>
    private float _extraLateralFrictionScale = 0f;
    private float _lateralFriction = 0f;
    private float _extraLongitudinalFrictionScale = 0f;
    private float _longitudinalFriction = 0f;
    private float _lateralFrictionImpulse = 0f;
    private float _longitudinalFrictionImpulse = 0f;
    /// <summary>
    /// Clamped to [0, 2]; 0 caps each axis on its own, and above 0 the elliptic coupling of
    /// CombineFrictionImpulses is blended in, with values over 1 extrapolating past the capped
    /// impulse.
    /// </summary>
    private float _frictionImpulsesCombination = 1f;
    private float _combinedLateralFrictionImpulse = 0f;
    private float _combinedLongitudinalFrictionImpulse = 0f;
    /// <summary>
    /// Amount by which a raw friction impulse exceeds its cap, as a ratio minus one; 0 while the
    /// impulse is within grip.
    /// </summary>
    private float _lateralSlippingCoefficient = 0f;
    private float _longitudinalSlippingCoefficient = 0f;
    private float _brakingAcceleration = 0f;
    private float _drivenCoefficient = 0f;
    /// <summary>
    /// Clamped to [-1, 0]; scaled by the brake pedal position to give the target slip ratio while
    /// braking.
    /// </summary>
    private float _brakingSlipRatio = 0f;

    /// <summary>
    /// Indexed by MotionType and filled only by description deserialization or SetDegreeOfFreedom;
    /// the vector projection helpers at the end read it.
    /// </summary>
    private float[] _degreeOfFreedom = null;

    #region Getters

    /// <summary>
    /// All the flag properties share one bit set, _flags, from the base class, indexed by HubFlag.
    /// </summary>
    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsBrakingControlEnabled
    {
      get { return (_flags.GetBit((int)HubFlag.BrakingControlEnabled)); }
      internal set { _flags.SetBit((int)HubFlag.BrakingControlEnabled, value); }
    }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsAbsControlEnabled
    {
      get { return (_flags.GetBit((int)HubFlag.AbsControlEnabled)); }
      internal set { _flags.SetBit((int)HubFlag.AbsControlEnabled, value); }
    }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsHandBrakeEnabled
    {
      get { return (_flags.GetBit((int)HubFlag.HandBrakeEnabled)); }
      internal set { _flags.SetBit((int)HubFlag.HandBrakeEnabled, value); }
    }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsTractionControlEnabled
    {
      get { return (_flags.GetBit((int)HubFlag.TractionControlEnabled)); }
      internal set { _flags.SetBit((int)HubFlag.TractionControlEnabled, value); }
    }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsAngularVelocityControlled
    {
      get { return (_flags.GetBit((int)HubFlag.AngularVelocityControlled)); }
      internal set { _flags.SetBit((int)HubFlag.AngularVelocityControlled, value); }
    }

    [HideInInspector]
    public bool IsOnGround
    {
      get { return (_flags.GetBit((int)HubFlag.OnGround)); }
      protected set { _flags.SetBit((int)HubFlag.OnGround, value); }
    }


    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsOnAir
    {
      get { return (_flags.GetBit((int)HubFlag.OnAir)); }
      protected set { _flags.SetBit((int)HubFlag.OnAir, value); }
    }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsFarFromGround
    {
      get { return (_flags.GetBit((int)HubFlag.FarFromGround)); }
      protected set { _flags.SetBit((int)HubFlag.FarFromGround, value); }
    }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsDriven { get { return (_axleShaftAnchor.IsValid); } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public bool IsFree { get { return (!this.IsDriven); } }

    [ShowInDebug]
    [ShowSubObjects]
    public Shaft AxleShaft { get { return (_axleShaftAnchor.Shaft); } }

    [ShowInDebug]
    [ShowSubObjects]
    public ShaftAnchor AxleShaftAnchor { get { return (_axleShaftAnchor); } }

    [ShowInDebug]
    [ShowSubObjects]
    public ShaftAnchor OtherAxleShaftAnchor { get { return (this.IsDriven ? this.AxleShaft.InputShaftAnchor : null); } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float Direction { get { return (_direction); } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float Radius
    {
      get { return (_radius); }
      // Negative values clamp to 0, and an unchanged value returns early. A change recomputes
      // rotor inertia first, then slip ratio and contact velocity, which both depend on the
      // radius.
      internal set
      {
        float radius = Mathf.Max(0f, value);
        if (_radius != radius)
        {
          _radius = radius;

          this.UpdateRotorInertia();
          this.UpdateSlipRatio();
          this.UpdateContactLongitudinalVelocity();
        }
      }
    }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float Width
    {
      get { return (_width); }
      internal set
      {
        // Width only feeds HalfWidth; changing it triggers no recomputation.
        float width = Mathf.Max(0f, value);
        if (_width != width)
        {
          _width = width;
        }
      }
    }

    [HideInInspector]
    public float HalfWidth { get { return (_width * 0.5f); } }

    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float Mass
    {
      get { return (_mass); }
      internal set
      {
        // Mass only affects the rotor inertia, so a change recomputes that alone.
        float mass = Mathf.Max(0f, value);
        if (_mass != mass)
        {
          _mass = mass;

          this.UpdateRotorInertia();
        }
      }
    }

    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float RotorInertia
    {
      get { return (_axleShaftAnchor.Inertia); }
      // The inertia lives on the axle anchor. The setter floors it at Mathf.Epsilon to keep it
      // strictly positive, marks settings outdated for the next UpdateDataRec, and updates data at
      // once when the drivetrain reports valid.
      internal set
      {
        float inertia = Mathf.Max(Mathf.Epsilon, value);
        if (_axleShaftAnchor.Inertia != inertia)
        {
          _axleShaftAnchor.Inertia = inertia;
          this.HasSettingsOutdated = true;

          if (this.IsDriveTrainValidRec() == true)
            this.UpdateDataRec();
        }
      }
    }

    /// <summary>
    /// A free hub spins only its own rotor, while a driven hub uses the whole shaft's inertia, so
    /// engine and friction impulses move a driven wheel less per unit of impulse.
    /// </summary>
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float Inertia { get { return (this.IsFree ? _axleShaftAnchor.Inertia : this.AxleShaft.Inertia); } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float InvInertia { get { return (this.IsFree ? _axleShaftAnchor.InvInertia : this.AxleShaft.InvInertia); } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float LoadImpulse { get { return (_loadImpulse); } protected set { _loadImpulse = value; } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float LateralVelocity
    {
      get { return (_lateralVelocity); }
      internal set
      {
        if (_lateralVelocity != value)
        {
          _lateralVelocity = value;

          this.UpdateSlipAngle();
        }
      }
    }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float LongitudinalVelocity
    {
      get { return (_longitudinalVelocity); }
      // Longitudinal speed feeds slip ratio, slip angle and contact velocity, so all three are
      // refreshed on change.
      internal set
      {
        if (_longitudinalVelocity != value)
        {
          _longitudinalVelocity = value;

          this.UpdateSlipRatio();
          this.UpdateSlipAngle();
          this.UpdateContactLongitudinalVelocity();
        }
      }
    }

    [HideInInspector]
    public float AngularVelocity
    {
      get { return (_angularVelocity); }
      // Writes are dropped while the angular velocity is controlled, which lets brakes, ABS and
      // traction control hold their value against later updates in the same step.
      // SetAngularVelocity bypasses this guard.
      protected set
      {
        if (this.IsAngularVelocityControlled == false)
        {
          _angularVelocity = value;

          this.UpdateSlipRatio();
          this.UpdateContactLongitudinalVelocity();
        }
      }
    }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float Rpm { get { return (this.AngularVelocity * Constants.RpsToRpm); } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float SlipRatio { get { return (_slipRatio); } }

    [HideInInspector]
    public float SlipPercentage { get { return (_slipRatio * 100f); } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float SlipAngle { get { return (_slipAngle); } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float SlipAngleInDeg { get { return (_slipAngle * Constants.RadToDeg); } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float DriftCoefficient
    {
       get { return (_slipAngle / Constants.Pi_2); }
    }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public Vector3 Position { get { return (_position); } protected set { _position = value; } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public Vector3 Lateral { get { return (_lateral); } protected set { _lateral = value; } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public Vector3 Normal { get { return (_normal); } protected set { _normal = value; } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public Vector3 Longitudinal { get { return (_longitudinal); } protected set { _longitudinal = value; } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public Vector3 Anchor { get { return (_anchor); } protected set { _anchor = value; } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float DeltaAngle
    {
      get { return (_deltaAngle); }
      // Adds the delta to the stored angle and wraps it once. For example, an angle of 3.0 plus a
      // delta of 0.5 gives 3.5, which is above π, so it becomes about -2.78. A single correction
      // keeps the angle within [-π, π] only while each delta is within ±2π.
      internal set
      {
        float deltaAngle = value;
        float angle = _angle + deltaAngle;

        if (angle > Constants.Pi)
          angle -= Constants._2Pi;
        else if (angle < -Constants.Pi)
          angle += Constants._2Pi;

        _deltaAngle = deltaAngle;
        _angle = angle;
      }
    }
    
    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float Angle { get { return (_angle); } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public Vector3 ContactLateral { get { return (_contactLateral); } protected set { _contactLateral = value; } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public Vector3 ContactLocalLateral { get { return (_contactLocalLateral); } protected set { _contactLocalLateral = value; } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public Vector3 ContactNormal { get { return (_contactNormal); } protected set { _contactNormal = value; } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public Vector3 ContactLocalNormal { get { return (_contactLocalNormal); } protected set { _contactLocalNormal = value; } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public Vector3 ContactLongitudinal { get { return (_contactLongitudinal); } protected set { _contactLongitudinal = value; } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public Vector3 ContactLocalLongitudinal { get { return (_contactLocalLongitudinal); } protected set { _contactLocalLongitudinal = value; } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public Vector3 ContactPosition { get { return (_contactPosition); } protected set { _contactPosition = value; } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public Vector3 ContactLocalAnchor { get { return (_contactLocalAnchor); } protected set { _contactLocalAnchor = value; } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float ResistantTorqueCoefficient
    {
      get { return (_resistantTorqueCoefficient); }
      internal set { _resistantTorqueCoefficient = Mathf.Clamp01(value); }
    }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float ContactLongitudinalVelocity { get { return (_contactLongitudinalVelocity); } }

    /// <summary>
    /// The extra scales multiply the base friction by (1 + scale). For example, a base of 1.2 with
    /// a scale of -0.25 gives 0.9, and the floor of -1 can bring it to 0 but never below.
    /// </summary>
    public float ExtraLateralFrictionScale { get { return (_extraLateralFrictionScale); } internal set { _extraLateralFrictionScale = Mathf.Max(-1f, value); } }

    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float LateralFriction { get { return (_lateralFriction * (1f + _extraLateralFrictionScale)); } internal set { _lateralFriction = Mathf.Max(0f, value); } }

    public float ExtraLongitudinalFrictionScale { get { return (_extraLongitudinalFrictionScale); } internal set { _extraLongitudinalFrictionScale = Mathf.Max(-1f, value); } }

    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float LongitudinalFriction { get { return (_longitudinalFriction * (1f + _extraLongitudinalFrictionScale)); } internal set { _longitudinalFriction = Mathf.Max(0f, value); } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float MaxLateralFrictionImpulse { get { return (this.LateralFriction * this.LoadImpulse); } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float MaxLongitudinalFrictionImpulse { get { return (this.LongitudinalFriction * this.LoadImpulse); } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float LateralFrictionImpulse
    {
      get { return (_lateralFrictionImpulse); }
      // Storing a new raw impulse first runs the UpdateLateralFriction hook, so a subclass can
      // refresh its friction, then recombines both axes; CombineFrictionImpulses reads
      // LateralFriction, so this order matters.
      private set
      {
        if (_lateralFrictionImpulse != value)
        {
          _lateralFrictionImpulse = value;

          this.UpdateLateralFriction();
          this.CombineFrictionImpulses();
        }
      }
    }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float LongitudinalFrictionImpulse
    {
      get { return (_longitudinalFrictionImpulse); }
      // Same as the lateral setter: hook first, then recombination, which also refreshes the
      // combined lateral impulse.
      private set
      {
        if (_longitudinalFrictionImpulse != value)
        {
          _longitudinalFrictionImpulse = value;

          this.UpdateLongitudinalFriction();
          this.CombineFrictionImpulses();
        }
      }
    }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float FrictionImpulsesCombination
    {
      get { return (_frictionImpulsesCombination); }
      // Clamped to [0, 2]; see the field for how each range behaves.
      internal set { _frictionImpulsesCombination = Mathf.Clamp(value, 0f, 2f); }
    }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float CombinedLateralFrictionImpulse { get { return (_combinedLateralFrictionImpulse); } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float CombinedLongitudinalFrictionImpulse { get { return (_combinedLongitudinalFrictionImpulse); } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float LateralSlippingCoefficient { get { return (_lateralSlippingCoefficient); } internal set { _lateralSlippingCoefficient = value;} }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float LongitudinalSlippingCoefficient { get { return (_longitudinalSlippingCoefficient); } internal set { _longitudinalSlippingCoefficient = value; } }

    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float BrakingAcceleration { get { return (_brakingAcceleration); } internal set { _brakingAcceleration = value; } }

    [ShowInDebug]
    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float DrivenCoefficient { get { return (_drivenCoefficient); } internal set { _drivenCoefficient = Mathf.Clamp01(value); } }

    [FieldColor(0.4f, 0.6f, 0.8f)]
    public float BrakingSlipRatio { get { return (_brakingSlipRatio); } internal set { _brakingSlipRatio = Mathf.Clamp(value, -1f, 0f); } }
    #endregion

    #region Lifecycle

    internal Hub(Dynamics dynamics) : base(dynamics)
    {
      // The anchor must exist before anything else runs, because most properties dereference it.
      _axleShaftAnchor = new ShaftAnchor(this);
    }

    #region Serializable (BaseMechanism)

    /// <summary>
    /// Writes the configuration in a fixed order that DeserializeDescriptionRec and
    /// DeserializeOutdatedDescriptionRec read back field for field, so all three must change
    /// together.
    /// </summary>
    internal override void SerializeDescriptionRec(SerializationWriter writer)
    {
      writer.Write(this.IsBrakingControlEnabled);
      writer.Write(this.IsAbsControlEnabled);
      writer.Write(this.IsHandBrakeEnabled);
      writer.Write(this.IsTractionControlEnabled);
      _axleShaftAnchor.SerializeDescription(writer);
      writer.Write(_direction);
      writer.Write(_radius);
      writer.Write(_width);
      writer.Write(_mass);
      writer.Write(_frictionImpulsesCombination);
      writer.Write(_drivenCoefficient);
      writer.Write(_degreeOfFreedom);
    }

    /// <summary>
    /// Fields are written straight to the backing storage, so no setter side effects run;
    /// PostDeserializeDescriptionRec recomputes the derived values afterwards.
    /// </summary>
    internal override void DeserializeDescriptionRec(SerializationReader reader)
    {
      this.IsBrakingControlEnabled = reader.ReadBoolean();
      this.IsAbsControlEnabled = reader.ReadBoolean();
      this.IsHandBrakeEnabled = reader.ReadBoolean();
      this.IsTractionControlEnabled = reader.ReadBoolean();
      _axleShaftAnchor.DeserializeDescription(reader);
      _direction = reader.ReadSingle();
      _radius = reader.ReadSingle();
      _width = reader.ReadSingle();
      _mass = reader.ReadSingle();
      _frictionImpulsesCombination = reader.ReadSingle();
      _drivenCoefficient = reader.ReadSingle();
      _degreeOfFreedom = reader.ReadSingleArray();
    }

    /// <summary>
    /// Same layout as DeserializeDescriptionRec, except that the axle anchor reads its own outdated
    /// format.
    /// </summary>
    internal override void DeserializeOutdatedDescriptionRec(SerializationReader reader)
    {
      this.IsBrakingControlEnabled = reader.ReadBoolean();
      this.IsAbsControlEnabled = reader.ReadBoolean();
      this.IsHandBrakeEnabled = reader.ReadBoolean();
      this.IsTractionControlEnabled = reader.ReadBoolean();
      _axleShaftAnchor.DeserializeOutdatedDescription(reader);
      _direction = reader.ReadSingle();
      _radius = reader.ReadSingle();
      _width = reader.ReadSingle();
      _mass = reader.ReadSingle();
      _frictionImpulsesCombination = reader.ReadSingle();
      _drivenCoefficient = reader.ReadSingle();
      _degreeOfFreedom = reader.ReadSingleArray();
    }

    /// <summary>
    /// Rebuilds the derived state after a load. UpdateRotorInertia goes through the RotorInertia
    /// setter, so it can mark settings outdated and update the drivetrain at once.
    /// </summary>
    internal override void PostDeserializeDescriptionRec()
    {
      this.UpdateRotorInertia();
      this.UpdateSlipRatio();
      this.UpdateSlipAngle();
      this.UpdateContactLongitudinalVelocity();
    }

    #endregion

    /// <summary>
    /// Releases the anchor after the base teardown; afterwards every property that reads the anchor
    /// must not be used.
    /// </summary>
    internal override void DestroyRec()
    {
      base.DestroyRec();

      if (_axleShaftAnchor != null)
        _axleShaftAnchor.Destroy();
      _axleShaftAnchor = null;

      _degreeOfFreedom = null;
    }

    #endregion

    #region Connections

    /// <summary>
    /// The hub has no outgoing connections of its own; it is linked to a shaft through
    /// SetInputShaft.
    /// </summary>
    internal override void Connect()
    {

    }

    #endregion

    #region ValidityTest (BaseMechanism)

    internal override bool IsValidRec()
    {
      return this.IsValid;
    }

    #endregion

    #region EventHandling (BaseMechanism)

    /// <summary>
    /// Resets all per-run motion, contact and friction state to rest, with contact axes on the
    /// default unit vectors. Configuration, the load impulse, position and the hub frame vectors
    /// are left as they are.
    /// </summary>
    internal override void StartRec()
    {
      _lateralVelocity = 0f;
      _longitudinalVelocity = 0f;
      _angularVelocity = 0f;
      _slipRatio = 0f;
      _slipAngle = 0f;
      _deltaAngle = 0f;
      _angle = 0f;
      _contactLateral = Vector3.right;
      _contactLocalLateral = Vector3.right;
      _contactNormal = Vector3.up;
      _contactLocalNormal = Vector3.up;
      _contactLongitudinal = Vector3.forward;
      _contactLocalLongitudinal = Vector3.forward;
      _contactPosition = Vector3.zero;
      _contactLocalAnchor = Vector3.zero;
      _contactLongitudinalVelocity = 0f;
      _lateralFriction = 0f;
      _longitudinalFriction = 0f;
      _lateralFrictionImpulse = 0f;
      _longitudinalFrictionImpulse = 0f;
      _combinedLateralFrictionImpulse = 0f;
      _combinedLongitudinalFrictionImpulse = 0f;
      _lateralSlippingCoefficient = 0f;
      _longitudinalSlippingCoefficient = 0f;
      _brakingAcceleration = 0f;
    }

    #endregion

    #region UpdateHandling (BaseMechanism)

    /// <summary>
    /// For a driven hub, outdated local settings are pushed down: the shaft recomputes its input
    /// velocity and the anchor updates. Otherwise, if the shaft's far end reports new settings, the
    /// hub pulls its angular velocity back from the shaft. Clearing the flags first keeps each
    /// change from being handled twice. A free hub just clears both flags.
    /// </summary>
    internal override void UpdateDataRec()
    {
      if (this.IsDriven == true)
      {
        ShaftAnchor shaftAnchor = this.OtherAxleShaftAnchor;

        if (this.HasSettingsOutdated == true)
        {
          this.HasSettingsOutdated = false;
          shaftAnchor.HasSettingsUpdated = false;
          this.AxleShaft.UpdateInputVelocity();
          _axleShaftAnchor.UpdateDataRec();
        }
        else if (shaftAnchor.HasSettingsUpdated == true)
        {
          shaftAnchor.HasSettingsUpdated = false;
          
          this.UpdateOutputAngularVelocity();
        }
      }
      else
      {
        this.HasSettingsOutdated = false;
        _axleShaftAnchor.HasSettingsUpdated = false;
      }
    }

    internal override void UpdateRec(float deltaTime)
    {

    }

    #endregion

    #region Simulation (BaseMechanism)

    /// <summary>
    /// Velocity is sampled first because the slip values and the simplified branch depend on it. In
    /// simplified or rolling-start mode the wheel is forced to pure rolling and its angle is
    /// integrated directly; for example, v = 20 m/s and r = 0.4 m give ω = 50 rad/s, so a 0.02 s
    /// step adds 1.0 rad.
    /// </summary>
    internal override void PreSimulate(float deltaTime)
    {
      this.UpdateLinearVelocity();

      _extraLateralFrictionScale = 0f;
      _extraLongitudinalFrictionScale = 0f;

      if (_dynamics.IsSimulationSimplifiedOrRollingStartContextActive == true)
      {
        this.IsAngularVelocityControlled = false;

        this.SetSlipRatio(0f, false);
        this.DeltaAngle = this.AngularVelocity * deltaTime;
      }
    }

    /// <summary>
    /// The control flag is cleared at the start of every step so that only this step's brake or
    /// assist can hold the spin. Order matters: engine torque first, then braking overrides, then
    /// friction, which sees the final spin.
    /// </summary>
    internal override void Simulate(float deltaTime)
    {
      this.IsAngularVelocityControlled = false;

      if (_dynamics.IsSimulationSimplifiedOrRollingStartContextActive == false)
      {
        this.SimulateEngine(deltaTime);
        this.SimulateBrakingControl();
        this.TrySimulateLongitudinalFrictionImpulse(deltaTime);
      }
    }

    /// <summary>
    /// The angular impulse is driven share times shaft ratio times engine torque times the step.
    /// For example, 0.5 × 4 × 200 N·m × 0.02 s = 8; with an inverse inertia of 0.1 this adds 0.8
    /// rad/s.
    /// </summary>
    private void SimulateEngine(float deltaTime)
    {
      if (this.IsDriven == true)
      {
        float angularImpulse = _drivenCoefficient * this.AxleShaft.Ratio * _dynamics.Engine.GetTorque() * deltaTime;
        float angularVelocity = _angularVelocity + angularImpulse * this.InvInertia;
        this.SetAngularVelocity(angularVelocity, false);
      }
    }

    /// <summary>
    /// Priority runs from hand brake, to a deactivated or stopped vehicle (spin locked at 0), to
    /// the pedal. Traction control is checked only in the last branch, after the pedal's slip has
    /// been applied.
    /// </summary>
    private void SimulateBrakingControl()
    {
      BrakingControl brakingControl = _dynamics.BrakingControl;

      if ((this.IsHandBrakeEnabled == true) && (brakingControl.IsHandBrakeActive == true))
      {
        this.SimulateHandBrake();
      }
      else if ((_dynamics.IsDeactivated == true) || (brakingControl.IsStopped == true))
      {
        this.SetAngularVelocity(0f, true);
      }
      else
      {
        float position = brakingControl.Position;

        if ((this.IsBrakingControlEnabled == true) && (position != 0f))
        {
          // For example, a pedal position of 0.5 and a braking slip ratio of -0.8 give a target
          // slip of -0.4; above 1 m/s that holds ω at 0.6·v/r.
          float slipRatio = position * _brakingSlipRatio;
          this.SetSlipRatio(slipRatio, true);

          if ((this.IsAbsControlEnabled == true) && (brakingControl.IsAbsControlActive() == true))
            this.SimulateAbsControl();
        }
        else if (this.IsFree == true)
        {
          // With no brake, a free wheel snaps back to pure rolling; a driven wheel keeps the spin
          // the engine gave it.
          this.SetSlipRatio(0f, false);
        }

        if ((this.IsTractionControlEnabled == true) && (brakingControl.IsTractionControlActive() == true))
          this.SimulateTractionControl();
      }
    }

    /// <summary>
    /// The hand brake sets the target speed only when it is zero or keeps the current direction of
    /// rotation, so it can slow or stop the wheel but never reverse it.
    /// </summary>
    private void SimulateHandBrake()
    {
      BrakingControl brakingControl = _dynamics.BrakingControl;
      float angularVelocity = this.GetAngularVelocityFromSlipRatio(brakingControl.HandBrakeSlipRatio);

      if ((angularVelocity == 0f) || (Mathf.Sign(angularVelocity) == Mathf.Sign(_angularVelocity)))
        this.SetAngularVelocity(angularVelocity, true);
    }

    /// <summary>
    /// ABS acts only when its target spin is faster than the current one in the same direction,
    /// which releases an over-braked wheel back up to the ABS slip; it also flags itself as
    /// applied.
    /// </summary>
    private void SimulateAbsControl()
    {
      BrakingControl brakingControl = _dynamics.BrakingControl;
      float slipRatio = brakingControl.AbsControlSlipRatio;
      float angularVelocity = this.GetAngularVelocityFromSlipRatio(slipRatio);

      if ((Mathf.Sign(angularVelocity) == Mathf.Sign(_angularVelocity)) &&
          (Mathf.Abs(angularVelocity) > Mathf.Abs(_angularVelocity)))
      { 
        brakingControl.IsAbsControlApplied = true;
        this.SetAngularVelocity(angularVelocity, true);
      }
    }

    /// <summary>
    /// The mirror of ABS: it acts only when the target spin is slower in the same direction, which
    /// holds back a wheel the engine spins too fast.
    /// </summary>
    private void SimulateTractionControl()
    {
      BrakingControl brakingControl = _dynamics.BrakingControl;
      float slipRatio = brakingControl.TractionControlSlipRatio;
      float angularVelocity = this.GetAngularVelocityFromSlipRatio(slipRatio);

      if ((Mathf.Sign(angularVelocity) == Mathf.Sign(_angularVelocity)) &&
          (Mathf.Abs(angularVelocity) < Mathf.Abs(_angularVelocity)))
      {
        brakingControl.IsTractionControlApplied = true;
        this.SetAngularVelocity(angularVelocity, true);
      }
    }

    /// <summary>
    /// Does nothing in the air and returns false. Otherwise it solves the impulse that would cancel
    /// the contact velocity across both the wheel (r²·invI) and the body (the coupling
    /// coefficient). For example, vc = 1, r = 0.5, invI = 1 and k = 0.01 give j = -1/0.26 ≈ -3.85.
    /// A controlled wheel uses invI = 0, as if it had infinite inertia, so the body takes the whole
    /// impulse.
    /// </summary>
    private bool TrySimulateLongitudinalFrictionImpulse(float deltaTime)
    {
      if (this.IsOnAir == true) return (false);

      bool isAngularVelocityControlled = this.IsAngularVelocityControlled;
      float invRotorInertia = (isAngularVelocityControlled == false) ? this.InvInertia : 0f;
      float linearImpulseToVelocityCoefficient = _dynamics.GetImpulseToVelocityCoefficient(_anchor, _contactLongitudinal, _anchor, _contactLongitudinal);

      // Assigning through the property makes CombineFrictionImpulses cap this raw value by the
      // grip limits before it is used below.
      this.LongitudinalFrictionImpulse = -_contactLongitudinalVelocity / (_radius.Square() * invRotorInertia + linearImpulseToVelocityCoefficient);

      // A free-spinning wheel gives back angular velocity from the capped impulse, reduced through
      // ClampedIntervalLerp by the resistant torque coefficient. It reports no braking
      // acceleration.
      if (isAngularVelocityControlled == false)
      {
        float angularVelocity = _angularVelocity;
        angularVelocity -= Utils.ClampedIntervalLerp(_resistantTorqueCoefficient, 
                                                     0f, 
                                                     1f, 
                                                     0f, 
                                                     _combinedLongitudinalFrictionImpulse * (_radius * invRotorInertia + linearImpulseToVelocityCoefficient / _radius));
        this.SetAngularVelocity(angularVelocity, true);

        _brakingAcceleration = 0f;
      }
      else
      {
        // A held wheel does not spin up, so the capped impulse is reported instead as body
        // deceleration: inverse mass times impulse over the step.
        _brakingAcceleration = (_dynamics.InvMass * _combinedLongitudinalFrictionImpulse) / deltaTime;
      }

      // The capped impulse, not the raw one, is applied to the body at the contact anchor along
      // the contact's forward axis.
      Vector3 linearImpulse = _contactLongitudinal * _combinedLongitudinalFrictionImpulse;
      _dynamics.AddImpulseAtAnchor(linearImpulse, _anchor, true, -1f, -1f);

      return (true);
    }

    internal override void PostSimulate(float deltaTime)
    {

    }

    #endregion

    #region Serializable (IDebugable)

    /// <summary>
    /// Field order must match DeserializeVariablesRec exactly, and the base class's data comes
    /// first in both.
    /// </summary>
    internal override void SerializeVariablesRec(SerializationWriter writer)
    {
      base.SerializeVariablesRec(writer);

      _axleShaftAnchor.SerializeVariables(writer);
      writer.Write(_lateralVelocity);
      writer.Write(_longitudinalVelocity);
      writer.Write(_angularVelocity);
      writer.Write(_slipRatio);
      writer.Write(_slipAngle);
      writer.Write(_deltaAngle);
      writer.Write(_angle);
      writer.Write(_loadImpulse);
      _contactLateral.Serialize(writer);
      _contactLocalLateral.Serialize(writer);
      _contactNormal.Serialize(writer);
      _contactLocalNormal.Serialize(writer);
      _contactLongitudinal.Serialize(writer);
      _contactLocalLongitudinal.Serialize(writer);
      _contactPosition.Serialize(writer);
      _contactLocalAnchor.Serialize(writer);
      writer.Write(_contactLongitudinalVelocity);
      writer.Write(_extraLateralFrictionScale);
      writer.Write(_lateralFriction);
      writer.Write(_extraLongitudinalFrictionScale);
      writer.Write(_longitudinalFriction);
      writer.Write(_lateralFrictionImpulse);
      writer.Write(_longitudinalFrictionImpulse);
      writer.Write(_combinedLateralFrictionImpulse);
      writer.Write(_combinedLongitudinalFrictionImpulse);
      writer.Write(_lateralSlippingCoefficient);
      writer.Write(_longitudinalSlippingCoefficient);
    }

    internal override void DeserializeVariablesRec(SerializationReader reader)
    {
      base.DeserializeVariablesRec(reader);

      _axleShaftAnchor.DeserializeVariables(reader);
      _lateralVelocity = reader.ReadSingle();
      _longitudinalVelocity = reader.ReadSingle();
      _angularVelocity = reader.ReadSingle();
      _slipRatio = reader.ReadSingle();
      _slipAngle = reader.ReadSingle();
      _deltaAngle = reader.ReadSingle();
      _angle = reader.ReadSingle();
      _loadImpulse = reader.ReadSingle();
      _contactLateral.Deserialize(reader);
      _contactLocalLateral.Deserialize(reader);
      _contactNormal.Deserialize(reader);
      _contactLocalNormal.Deserialize(reader);
      _contactLongitudinal.Deserialize(reader);
      _contactLocalLongitudinal.Deserialize(reader);
      _contactPosition.Deserialize(reader);
      _contactLocalAnchor.Deserialize(reader);
      _contactLongitudinalVelocity = reader.ReadSingle();
      _extraLateralFrictionScale = reader.ReadSingle();
      _lateralFriction = reader.ReadSingle();
      _extraLongitudinalFrictionScale = reader.ReadSingle();
      _longitudinalFriction = reader.ReadSingle();
      _lateralFrictionImpulse = reader.ReadSingle();
      _longitudinalFrictionImpulse = reader.ReadSingle();
      _combinedLateralFrictionImpulse = reader.ReadSingle();
      _combinedLongitudinalFrictionImpulse = reader.ReadSingle();
      _lateralSlippingCoefficient = reader.ReadSingle();
      _longitudinalSlippingCoefficient = reader.ReadSingle();
    }

    #endregion

    #region Serializable (IDebugable)

    /// <summary>
    /// Vectors go through WriteObject here rather than their own Serialize, so this stream has a
    /// different layout from the variables stream.
    /// </summary>
    internal override void SerializeDebugRec(SerializationWriter writer)
    {
      base.SerializeDebugRec(writer);

      _axleShaftAnchor.SerializeDebug(writer);
      writer.Write(_lateralVelocity);
      writer.Write(_longitudinalVelocity);
      writer.Write(_angularVelocity);
      writer.Write(_slipRatio);
      writer.Write(_slipAngle);
      writer.Write(_deltaAngle);
      writer.Write(_angle);
      writer.Write(_loadImpulse);
      writer.WriteObject(_contactLateral);
      writer.WriteObject(_contactLocalLateral);
      writer.WriteObject(_contactNormal);
      writer.WriteObject(_contactLocalNormal);
      writer.WriteObject(_contactLongitudinal);
      writer.WriteObject(_contactLocalLongitudinal);
      writer.WriteObject(_contactPosition);
      writer.WriteObject(_contactLocalAnchor);
      writer.Write(_contactLongitudinalVelocity);
      writer.Write(_extraLateralFrictionScale);
      writer.Write(_lateralFriction);
      writer.Write(_extraLongitudinalFrictionScale);
      writer.Write(_longitudinalFriction);
      writer.Write(_lateralFrictionImpulse);
      writer.Write(_longitudinalFrictionImpulse);
      writer.Write(_combinedLateralFrictionImpulse);
      writer.Write(_combinedLongitudinalFrictionImpulse);
      writer.Write(_lateralSlippingCoefficient);
      writer.Write(_longitudinalSlippingCoefficient);
    }

    /// <summary>
    /// Reads and discards every value SerializeDebugRec wrote, in the same order and with the same
    /// kinds, so that the reader stays in step for whatever follows.
    /// </summary>
    internal override void DeserializeDebugRec(SerializationReader reader)
    {
      base.DeserializeDebugRec(reader);

      _axleShaftAnchor.DeserializeDebug(reader);
      reader.ReadSingle();
      reader.ReadSingle();
      reader.ReadSingle();
      reader.ReadSingle();
      reader.ReadSingle();
      reader.ReadSingle();
      reader.ReadSingle();
      reader.ReadSingle();
      reader.ReadObject();
      reader.ReadObject();
      reader.ReadObject();
      reader.ReadObject();
      reader.ReadObject();
      reader.ReadObject();
      reader.ReadObject();
      reader.ReadObject();
      reader.ReadSingle();
      reader.ReadSingle();
      reader.ReadSingle();
      reader.ReadSingle();
      reader.ReadSingle();
      reader.ReadSingle();
      reader.ReadSingle();
      reader.ReadSingle();
      reader.ReadSingle();
      reader.ReadSingle();
      reader.ReadSingle();
    }

    #endregion

    #region HubRadiusGetter (BaseMechanism)

    /// <summary>
    /// Gets the radius from this hub or one of its sub branches.
    /// </summary>
    internal override float GetHubRadiusRec()
    {
      // The hub ends the recursive radius search, so it returns its own radius.
      return (_radius);
    }

    #endregion

    #region Friction (Hub)

    /// <summary>
    /// Records the solver's raw lateral impulse, which triggers recombination with the longitudinal
    /// one, then replaces it with the capped, combined value before applying it. Reversing the
    /// first two steps would apply a stale combined impulse.
    /// </summary>
    internal void ApplyLateralFrictionContraint(JointConstraint constraint, bool applyFilter, float antiPitchCoefficient = -1f, float antiRollCoefficient = -1f)
    {
      this.LateralFrictionImpulse = constraint.ImpulseNorm;
      constraint.ImpulseNorm = _combinedLateralFrictionImpulse;
      _dynamics.ApplyConstraint(constraint, applyFilter, antiPitchCoefficient, antiRollCoefficient);
    }

    /// <summary>
    /// With the combination at 0, or any raw or maximum impulse at or below 0.1, each axis is
    /// capped on its own. For example, a raw lateral impulse of 60 against a cap of 50 gives a
    /// slipping coefficient of 0.2 and a combined impulse of 50 with the raw sign. Otherwise the
    /// caps are replaced by a point on the friction ellipse.
    /// </summary>
    private void CombineFrictionImpulses()
    {
      float lateralFrictionImpulse = Mathf.Abs(_lateralFrictionImpulse);
      float longitudinalFrictionImpulse = Mathf.Abs(_longitudinalFrictionImpulse);
      float maxLateralFrictionImpulse = this.MaxLateralFrictionImpulse;
      float maxLongitudinalFrictionImpulse = this.MaxLongitudinalFrictionImpulse;
      float minFrictionImpulse = 0.1f;

      _lateralSlippingCoefficient = 0f;
      _longitudinalSlippingCoefficient = 0f;

      if ((_frictionImpulsesCombination == 0f) || 
          (lateralFrictionImpulse <= minFrictionImpulse) || 
          (longitudinalFrictionImpulse <= minFrictionImpulse) ||
          (maxLateralFrictionImpulse <= minFrictionImpulse) || 
          (maxLongitudinalFrictionImpulse <= minFrictionImpulse))
      {
        if (maxLateralFrictionImpulse > Mathf.Epsilon)
          _lateralSlippingCoefficient = Mathf.Max(0f, (lateralFrictionImpulse / maxLateralFrictionImpulse) - 1f);
        lateralFrictionImpulse = Mathf.Min(lateralFrictionImpulse, maxLateralFrictionImpulse);
        _combinedLateralFrictionImpulse = Mathf.Sign(_lateralFrictionImpulse) * lateralFrictionImpulse;

        if (maxLongitudinalFrictionImpulse > Mathf.Epsilon)
          _longitudinalSlippingCoefficient = Mathf.Max(0f, (longitudinalFrictionImpulse / maxLongitudinalFrictionImpulse) - 1f);
        longitudinalFrictionImpulse = Mathf.Min(longitudinalFrictionImpulse, maxLongitudinalFrictionImpulse);
        _combinedLongitudinalFrictionImpulse = Mathf.Sign(_longitudinalFrictionImpulse) * longitudinalFrictionImpulse;
      }
      else
      {
        // The caps become the radius of an ellipse with those semi-axes, taken in the direction of
        // friction-weighted slip: r = b/√(1 − e²cos²θ). For example, maxLong = 40 and maxLat = 30
        // give e ≈ 0.661; at θ = 45° r ≈ 33.94, so each cap is about 24, and 24²/40² + 24²/30² =
        // 1.
        if (maxLateralFrictionImpulse < maxLongitudinalFrictionImpulse)
        {
          float incidenceAngle = Mathf.Atan2(Mathf.Abs(_lateralVelocity * this.LateralFriction), Mathf.Abs(_contactLongitudinalVelocity * this.LongitudinalFriction));
          float sinSqrCosSqr = Mathf.Sqrt(maxLongitudinalFrictionImpulse.Square() - maxLateralFrictionImpulse.Square()) / maxLongitudinalFrictionImpulse;
          float latitudinalOverLongitudinalCoefficient = maxLateralFrictionImpulse / Mathf.Sqrt(1f - sinSqrCosSqr.Square() * Mathf.Cos(incidenceAngle).Square());
          maxLateralFrictionImpulse = Mathf.Sin(incidenceAngle) * latitudinalOverLongitudinalCoefficient;
          maxLongitudinalFrictionImpulse = Mathf.Cos(incidenceAngle) * latitudinalOverLongitudinalCoefficient;
        }
        else
        {
          float incidenceAngle = Mathf.Atan2(Mathf.Abs(_contactLongitudinalVelocity * this.LongitudinalFriction), Mathf.Abs(_lateralVelocity * this.LateralFriction));
          float sinSqrCosSqr = Mathf.Sqrt(maxLateralFrictionImpulse.Square() - maxLongitudinalFrictionImpulse.Square()) / maxLateralFrictionImpulse;
          float latitudinalOverLongitudinalCoefficient = maxLongitudinalFrictionImpulse / Mathf.Sqrt(1f - sinSqrCosSqr.Square() * Mathf.Cos(incidenceAngle).Square());
          maxLateralFrictionImpulse = Mathf.Cos(incidenceAngle) * latitudinalOverLongitudinalCoefficient;
          maxLongitudinalFrictionImpulse = Mathf.Sin(incidenceAngle) * latitudinalOverLongitudinalCoefficient;
        }

        if (maxLateralFrictionImpulse > Mathf.Epsilon)
          _lateralSlippingCoefficient = Mathf.Max(0f, (lateralFrictionImpulse / maxLateralFrictionImpulse) - 1f);
        lateralFrictionImpulse = Mathf.Min(lateralFrictionImpulse, maxLateralFrictionImpulse);
        // Blends from the raw impulse toward the elliptic cap by the combination factor; at 1 the
        // result is exactly the capped value.
        _combinedLateralFrictionImpulse = Mathf.Lerp(_lateralFrictionImpulse, Mathf.Sign(_lateralFrictionImpulse) * lateralFrictionImpulse, _frictionImpulsesCombination);

        if (maxLongitudinalFrictionImpulse > Mathf.Epsilon)
          _longitudinalSlippingCoefficient = Mathf.Max(0f, (longitudinalFrictionImpulse / maxLongitudinalFrictionImpulse) - 1f);
        longitudinalFrictionImpulse = Mathf.Min(longitudinalFrictionImpulse, maxLongitudinalFrictionImpulse);
        _combinedLongitudinalFrictionImpulse = Mathf.Lerp(_longitudinalFrictionImpulse, Mathf.Sign(_longitudinalFrictionImpulse) * longitudinalFrictionImpulse, _frictionImpulsesCombination);
      }
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Treats the rotor as a solid disc, I = ½·m·r²; for example, 20 kg at 0.35 m gives 1.225.
    /// Going through the setter applies the epsilon floor and the drivetrain update.
    /// </summary>
    protected void UpdateRotorInertia()
    {
      float radiusSqr = _radius.Square();
      this.RotorInertia = 0.5f * _mass * radiusSqr;
    }

    internal void SetDirection(bool isPositive)
    {
      _direction = (isPositive == true) ? 1f : -1f;
    }

    internal override void SetInputShaft(Shaft shaft)
    {
      _axleShaftAnchor.Shaft = shaft;
    }

    /// <summary>
    /// The oriented helpers work in the shaft's sign convention against the anchor when free or the
    /// whole shaft when driven. The plain versions multiply by _direction on the way in and out,
    /// and since that is ±1 the two multiplications undo each other.
    /// </summary>
    private float GetOrientedAngularImpulseFromAngularVelocity(float orientedAngularVelocity)
    {
      if (this.IsFree == true)
        return (_axleShaftAnchor.GetImpulseFromVelocity(orientedAngularVelocity));
      return (this.AxleShaft.GetImpulseFromVelocity(orientedAngularVelocity));
    }

    private float GetAngularImpulseFromAngularVelocity(float angularVelocity)
    {
      return (_direction * this.GetOrientedAngularImpulseFromAngularVelocity(_direction * angularVelocity));
    }

    private float GetOrientedAngularImpulseFromAngularVelocityOffset(float orientedAngularVelocityOffset)
    {
      if (this.IsFree == true)
        return (_axleShaftAnchor.GetImpulseFromVelocityOffset(orientedAngularVelocityOffset));
      return (this.AxleShaft.GetImpulseFromVelocityOffset(orientedAngularVelocityOffset));
    }

    private float GetAngularImpulseFromAngularVelocityOffset(float angularVelocityOffset)
    {
      return (_direction * this.GetOrientedAngularImpulseFromAngularVelocityOffset(_direction * angularVelocityOffset));
    }

    private float ClampOrientedAngularFrictionImpulse(float orientedFrictionImpulse, out float clampingRatio)
    {
      if (this.IsFree == true)
        return (_axleShaftAnchor.ClampFrictionImpulse(orientedFrictionImpulse, out clampingRatio));
      return (this.AxleShaft.ClampFrictionImpulse(orientedFrictionImpulse, out clampingRatio));
    }

    /// <summary>
    /// A zero impulse short-circuits with a clamping ratio of 1 and never reaches the shaft or
    /// anchor.
    /// </summary>
    private float ClampAngularFrictionImpulse(float angularFrictionImpulse, out float clampingRatio)
    {
      if (angularFrictionImpulse == 0f)
      {
        clampingRatio = 1f;
        return (0f);
      }

      float orientedAngularImpulse = _direction * angularFrictionImpulse;
      orientedAngularImpulse = this.ClampOrientedAngularFrictionImpulse(orientedAngularImpulse, out clampingRatio);
      angularFrictionImpulse = _direction * orientedAngularImpulse;
      return (angularFrictionImpulse);
    }

    internal override void ClearVelocityRec()
    {
      this.SetAngularVelocity(0f, true);
    }

    /// <summary>
    /// Projects the body velocity at the contact point onto the contact axes. Assigning through the
    /// setters refreshes slip ratio, slip angle and contact velocity in one pass.
    /// </summary>
    private void UpdateLinearVelocity()
    {
      Vector3 linearVelocity = _dynamics.GetVelocityAtLocalAnchor(_contactLocalAnchor);
      this.LateralVelocity = linearVelocity.DotProduct(_contactLateral);
      this.LongitudinalVelocity = linearVelocity.DotProduct(_contactLongitudinal);
    }

    private float GetOrientedAngularVelocityFromSlipRatio(float slipRatio)
    {
      return (_direction * this.GetAngularVelocityFromSlipRatio(slipRatio));
    }

    /// <summary>
    /// Inverse of GetSlipRatioFromAngularVelocity. Above 1 m/s, ω = (s + 1)·v/r; for example, v =
    /// 10, r = 0.5 and s = -0.2 give 16 rad/s. At low speed slip is an absolute speed difference; a
    /// negative slip there yields 0. Mathf.Sign returns 1 for zero speed.
    /// </summary>
    internal float GetAngularVelocityFromSlipRatio(float slipRatio)
    {
      float angularVelocity = 0f;

      if (Mathf.Abs(_longitudinalVelocity) > 1f)
        angularVelocity = ((slipRatio + 1f) * _longitudinalVelocity) / _radius;
      else if (slipRatio >= 0f)
        angularVelocity = ((Mathf.Sign(_longitudinalVelocity) * slipRatio) + _longitudinalVelocity) / _radius;

      return (angularVelocity);
    }

    private float GetOrientedAngularVelocityOffsetFromSlipRatio(float slipRatio)
    {
      return (_direction * this.GetAngularVelocityOffsetFromSlipRatio(slipRatio));
    }

    /// <summary>
    /// Gives how far the current spin is from the spin the slip ratio asks for.
    /// </summary>
    private float GetAngularVelocityOffsetFromSlipRatio(float slipRatio)
    {
      float angularVelocity = this.GetAngularVelocityFromSlipRatio(slipRatio);
      return (angularVelocity - _angularVelocity);
    }

    private float GetOrientedAngularVelocityFromContactVelocity(float contactVelocity)
    {
      return (_direction * this.GetAngularVelocityFromContactVelocity(contactVelocity));
    }

    /// <summary>
    /// Inverts UpdateContactLongitudinalVelocity: ω = (v − vc)/r.
    /// </summary>
    private float GetAngularVelocityFromContactVelocity(float contactVelocity)
    {
      return ((_longitudinalVelocity - contactVelocity) / _radius);
    }

    private float GetOrientedAngularVelocity()
    {
      if (this.IsFree == true)
        return (_axleShaftAnchor.Velocity);
      return (this.AxleShaft.Velocity);
    }

    private void SetOrientedAngularVelocity(float orientedAngularVelocity, bool isAngularVelocityControlled)
    {
      _axleShaftAnchor.SetVelocity(orientedAngularVelocity, isAngularVelocityControlled);
    }

    /// <summary>
    /// Writes the field directly, so it bypasses the guard in the AngularVelocity setter. The flag
    /// is set before the push to the shaft because UpdateInputAngularVelocity passes it on.
    /// </summary>
    internal virtual void SetAngularVelocity(float angularVelocity, bool isAngularVelocityControlled)
    {
      _angularVelocity = angularVelocity;
      this.UpdateSlipRatio();
      this.UpdateContactLongitudinalVelocity();

      this.IsAngularVelocityControlled = isAngularVelocityControlled;

      this.UpdateInputAngularVelocity();
    }

    internal virtual void SetSlipRatio(float slipRatio, bool isAngularVelocityControlled)
    {
      float angularVelocity = this.GetAngularVelocityFromSlipRatio(slipRatio);
      this.SetAngularVelocity(angularVelocity, isAngularVelocityControlled);
    }

    /// <summary>
    /// Pushes the hub's spin, converted into the shaft's orientation, down to the axle anchor along
    /// with the control state.
    /// </summary>
    private void UpdateInputAngularVelocity()
    {
      this.SetOrientedAngularVelocity(_direction * _angularVelocity, this.IsAngularVelocityControlled);
    }

    internal override void UpdateInputVelocityRec()
    {
      this.UpdateInputAngularVelocity();
    }

    /// <summary>
    /// The flag must be cleared first, or the AngularVelocity setter would ignore the value read
    /// back from the shaft.
    /// </summary>
    private void UpdateOutputAngularVelocity()
    {
      this.IsAngularVelocityControlled = false;
      this.AngularVelocity = _direction * this.GetOrientedAngularVelocity();
    }

    internal override void UpdateOutputVelocityRec()
    {
      this.UpdateOutputAngularVelocity();
    }

    private void UpdateSlipRatio()
    {
      float slipRatio = 0f;
      if (this.IsOnGround == true)
        slipRatio = this.GetSlipRatioFromAngularVelocity(_angularVelocity);
      _slipRatio = slipRatio;
    }

    /// <summary>
    /// Only computed on the ground and above 1 m/s forward speed. The absolute forward speed makes
    /// reversing symmetric; for example, vLat = 2 and vLong = 10 give about 0.197 rad, roughly
    /// 11.3°.
    /// </summary>
    private void UpdateSlipAngle()
    {
      float slipAngle = 0f;
      
      if (this.IsOnGround == true)
      {
        float longitudinalSpeed = Mathf.Abs(_longitudinalVelocity);
        if (longitudinalSpeed > 1f)
          slipAngle = Mathf.Atan2(_lateralVelocity, longitudinalSpeed);
      }

      _slipAngle = slipAngle;
    }

    /// <summary>
    /// Above 1 m/s, slip = ω·r/v − 1; for example, v = 10, r = 0.5 and ω = 22 give 0.1. Below that,
    /// a ratio would blow up near zero, so slip becomes the signed difference ω·r − v; for example,
    /// v = 0.5, ω = 2 and r = 0.5 give 0.5.
    /// </summary>
    private float GetSlipRatioFromAngularVelocity(float angularVelocity)
    {
      if (Mathf.Abs(_longitudinalVelocity) > 1f)
        return ((angularVelocity * _radius) / _longitudinalVelocity) - 1f;
      return (Mathf.Sign(_longitudinalVelocity) * ((angularVelocity * _radius) - _longitudinalVelocity));
    }

    /// <summary>
    /// Clears both linear components through their setters, then locks the spin at 0 as controlled.
    /// </summary>
    internal virtual void ClearVelocity()
    {
      this.LateralVelocity = 0f;
      this.LongitudinalVelocity = 0f;
      this.SetAngularVelocity(0f, true);
    }

    internal override void PostSetMotionRec()
    {
      this.UpdateInputAngularVelocity();
    }

    /// <summary>
    /// Positive when the tread moves slower than the ground, as under braking; for example, v = 10,
    /// r = 0.5 and ω = 16 give 2.
    /// </summary>
    protected void UpdateContactLongitudinalVelocity()
    {
      _contactLongitudinalVelocity = _longitudinalVelocity - (_radius * _angularVelocity);
    }

    /// <summary>
    /// Empty hooks that the impulse setters call before recombining, so a subclass can refresh its
    /// friction values.
    /// </summary>
    protected virtual void UpdateLateralFriction() { }

    protected virtual void UpdateLongitudinalFriction() { }

    /// <summary>
    /// Indexes the array by MotionType, so the array must be loaded and long enough before any
    /// projection runs.
    /// </summary>
    internal float GetDegreeOfFreedom(MotionType type)
    {
      return (_degreeOfFreedom[(int)type]);
    }

    internal void SetDegreeOfFreedom(MotionType type, float degreeOfFreedom)
    {
      _degreeOfFreedom[(int)type] = degreeOfFreedom;
    }

    /// <summary>
    /// The free part is the input's component along the hub normal, scaled by the linear degree of
    /// freedom; the blocked part is the remainder. For example, with DOF 1 and a normal pointing
    /// up, (0, 3, 4) splits into (0, 3, 0) free and (0, 0, 4) blocked; with DOF 0.5 the free part
    /// is (0, 1.5, 0).
    /// </summary>
    internal float GetLinearVector(Vector3 linearVectorIn, ref Vector3 freeLinearVectorOut, ref Vector3 blockedLinearVectorOut)
    {
      float degreeOfFreedom = this.GetFreeLinearVector(linearVectorIn, ref freeLinearVectorOut);
      blockedLinearVectorOut = linearVectorIn - freeLinearVectorOut;
      return (degreeOfFreedom);
    }

    internal float GetFreeLinearVector(Vector3 linearVectorIn, ref Vector3 freeLinearVectorOut)
    {
      float degreeOfFreedom = this.GetDegreeOfFreedom(MotionType.Linear) * linearVectorIn.DotProduct(_normal);
      freeLinearVectorOut = degreeOfFreedom * _normal;
      return (degreeOfFreedom);
    }

    internal float GetBlockedLinearVector(Vector3 linearVectorIn, ref Vector3 blockedLinearVectorOut)
    {
      Vector3 freeLinearVector = default(Vector3);
      float degreeOfFreedom = this.GetFreeLinearVector(linearVectorIn, ref freeLinearVector);
      blockedLinearVectorOut = linearVectorIn - freeLinearVector;
      return (degreeOfFreedom);
    }

    internal float GetAngularVector(Vector3 angularVectorIn, ref Vector3 freeAngularVectorOut, ref Vector3 blockedAngularVectorOut)
    {
      float degreeOfFreedom = this.GetFreeAngularVector(angularVectorIn, ref freeAngularVectorOut);
      blockedAngularVectorOut = angularVectorIn - freeAngularVectorOut;
      return (degreeOfFreedom);
    }

    /// <summary>
    /// Same split for rotation, about the hub's lateral axis and scaled by the angular degree of
    /// freedom.
    /// </summary>
    internal float GetFreeAngularVector(Vector3 angularVectorIn, ref Vector3 freeAngularVectorOut)
    {
      float degreeOfFreedom = this.GetDegreeOfFreedom(MotionType.Angular) * angularVectorIn.DotProduct(_lateral);
      freeAngularVectorOut = degreeOfFreedom * _lateral;
      return (degreeOfFreedom);
    }

    internal float GetBlockedAngularVector(Vector3 angularVectorIn, ref Vector3 blockedAngularVectorOut)
    {
      Vector3 freeAngularVector = default(Vector3);
      float degreeOfFreedom = this.GetFreeAngularVector(angularVectorIn, ref freeAngularVector);
      blockedAngularVectorOut = angularVectorIn - freeAngularVector;
      return (degreeOfFreedom);
    }

    /// <summary>
    /// Both arrays are indexed by MotionType and must hold the linear and angular slots; output
    /// slots are written in place through ref.
    /// </summary>
    internal void GetFreeVector(Vector3[] vectorArrayIn, Vector3[] freeVectorArrayOut)
    {
      this.GetFreeLinearVector(vectorArrayIn[(int)MotionType.Linear], ref freeVectorArrayOut[(int)MotionType.Linear]);
      this.GetFreeAngularVector(vectorArrayIn[(int)MotionType.Angular], ref freeVectorArrayOut[(int)MotionType.Angular]);
    }

    internal void GetBlockedVector(Vector3[] vectorArrayIn, Vector3[] blockedVectorArrayOut)
    {
      this.GetBlockedLinearVector(vectorArrayIn[(int)MotionType.Linear], ref blockedVectorArrayOut[(int)MotionType.Linear]);
      this.GetBlockedAngularVector(vectorArrayIn[(int)MotionType.Angular], ref blockedVectorArrayOut[(int)MotionType.Angular]);
    }
    #endregion
  }
}
