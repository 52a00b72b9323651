/*
 * Runs the two wheels of one Dynamics. From wheel base, load distribution, radii and ground
 * clearances it places their hot-spots, splits the weight into rest spring forces and sets the
 * rigidbody's center-of-mass z. Initialize measures this layout from named child transforms, and
 * Start resets the blended contact frame and per-wheel friction. Each step, PreSimulate updates
 * the wheels before blending their contacts, and Simulate steers the front wheel before simulating
 * both. Most setters clamp their input and recompute dependent positions only when the stored
 * value changes.
 */
using Drasario.Common;
using Drasario.Serialization;
using UnityEngine;
using System.Linq;

namespace Drasario.Vehicle
{
  /// <summary>
  /// Apart from the layout settings and the blended contact frame it stores, each property forwards
  /// to a wheel, to the Dynamics' SteeringControl or to its Rigidbody.
  /// </summary>
  public class TwoWheelElement
  {
    #region Attributes
    /// <summary>
    /// Owning vehicle, used for its Transform, Weight, Rigidbody and SteeringControl; assigned once
    /// in the constructor.
    /// </summary>
    private Dynamics _dynamics;
    #endregion

    #region Variables
    #region Internal
    /// <summary>
    /// Indexed by (int)TwoWheel, so slot 0 is the front wheel and slot 1 the rear; both slots are
    /// filled in the constructor.
    /// </summary>
    internal Wheel[] _wheelArray;
    #endregion

    #region Private
    // Settings
    private float _wheelBase;
    /// <summary>
    /// Front wheel's share of the weight: 1 puts all of it on the front, 0 all on the rear; the
    /// LoadDistribution setter keeps it within [0, 1].
    /// </summary>
    private float _loadDistribution;
    private float _centerOfMassLocalOffsetY;

    // Motion
    private Vector3 _contactLateral;
    /// <summary>
    /// With _contactLateral, these fields make up the blended contact frame: three world directions
    /// and their local forms, a world position and a local anchor, reset in Start and rebuilt each
    /// PreSimulate.
    /// </summary>
    private Vector3 _contactLocalLateral;
    private Vector3 _contactNormal;
    private Vector3 _contactLocalNormal;
    private Vector3 _contactLongitudinal;
    private Vector3 _contactLocalLongitudinal;
    private Vector3 _contactPosition;
    private Vector3 _contactLocalAnchor;
    #endregion
    #endregion

    #region Methods
    #region Constructors
    /// <summary>
    /// Creates both wheels and seeds the layout defaults; no hot-spot is placed here, which is left
    /// to Initialize.
    /// </summary>
    internal TwoWheelElement(Dynamics dynamics)
    {
      _dynamics = dynamics;
      _wheelArray = new Wheel[(int)TwoWheel.Count];

      for (TwoWheel wheel = TwoWheel.Front; wheel < TwoWheel.Count; ++wheel)
      {
        _wheelArray[(int)wheel] = new Wheel(dynamics);
      }

      FrontWheel.SetDirection(true);
      RearWheel.SetDirection(true);
      _wheelBase = 2.77f; // From 3dsmax.
      _loadDistribution = 0.5f; // Balanced.
      _centerOfMassLocalOffsetY = 0.1f;
    }
    #endregion

    #region Operators
    #endregion

    #region Accessor Methods
    #region Properties
    /// <summary>
    /// True only when both wheels touch the ground; with exactly one wheel down, both IsOnGround
    /// and IsOnAir are false.
    /// </summary>
    internal bool IsOnGround { get { return IsFrontWheelOnGround && IsRearWheelOnGround; } }
    internal bool IsFrontWheelOnGround { get { return FrontWheel.IsOnGround; } }
    internal bool IsRearWheelOnGround { get { return RearWheel.IsOnGround; } }

    internal bool IsOnAir { get { return !IsFrontWheelOnGround && !IsRearWheelOnGround; } }
    internal Wheel FrontWheel { get { return GetWheel(TwoWheel.Front); } }
    internal Wheel RearWheel { get { return GetWheel(TwoWheel.Rear); } }
    /// <summary>
    /// Negative input clamps to 0, and a changed value repositions both hot-spots; for example -0.1
    /// stores 0 and puts the front hot-spot at y equal to the radius.
    /// </summary>
    internal float FrontGroundClearance { get { return FrontWheel.GroundClearance; } set { float clampedValue = Mathf.Max(0f, value); if (FrontGroundClearance != clampedValue) { FrontWheel.GroundClearance = clampedValue; UpdateWheelsLocalPosition(); } } }
    internal float RearGroundClearance { get { return RearWheel.GroundClearance; } set { float clampedValue = Mathf.Max(0f, value); if (RearGroundClearance != clampedValue) { RearWheel.GroundClearance = clampedValue; UpdateWheelsLocalPosition(); } } }
    /// <summary>
    /// Clamped to at least 0; on change only the rear hot-spot moves, because the front one follows
    /// FrontWheelLocalPosition, and the center-of-mass z is recomputed.
    /// </summary>
    internal float WheelBase { get { return _wheelBase; } set { float clampedValue = Mathf.Max(0f, value); if (_wheelBase != clampedValue) { _wheelBase = clampedValue; UpdateRearWheelLocalPosition(); UpdateLocalCenterOfMass(); } } }
    /// <summary>
    /// Reads the front wheel's visual Transform, not its hot-spot: it takes the world offset from
    /// the vehicle, passes it through _dynamics.GetLocalVector and returns its z.
    /// </summary>
    internal float FrontWheelLocalPosition { get { Vector3 position = FrontWheel.Transform.position - _dynamics.Transform.position; position = _dynamics.GetLocalVector(position); return position.z; } set { float currentValue = FrontWheelLocalPosition; } }
    internal float RearWheelLocalPosition { get { Vector3 position = RearWheel.Transform.position - _dynamics.Transform.position; position = _dynamics.GetLocalVector(position); return position.z; } }
    internal float ComLocalOffsetY { get { return _centerOfMassLocalOffsetY; } set { if (_centerOfMassLocalOffsetY != value) { SetCenterOfMassLocalOffsetY(value); } } }
    /// <summary>
    /// Clamp01 bounds the value, so 1.3 stores 1; on change both the rest spring forces and the
    /// center-of-mass z are recomputed.
    /// </summary>
    internal float LoadDistribution { get { return _loadDistribution; } set { float clampedValue = Mathf.Clamp01(value); if (_loadDistribution != clampedValue) { _loadDistribution = clampedValue; UpdateSpringForceAtRest(); UpdateLocalCenterOfMass(); } } }
    internal float FrontWheelMass { get { return FrontWheel.Mass; } set { float clampedValue = Mathf.Max(0f, value); if (FrontWheelMass != clampedValue) { FrontWheel.Mass = clampedValue; } } }
    internal float RearWheelMass { get { return RearWheel.Mass; } set { float clampedValue = Mathf.Max(0f, value); if (RearWheelMass != clampedValue) { RearWheel.Mass = clampedValue; } } }
    /// <summary>
    /// Assigning re-runs TryUpdateSize on the front wheel and repositions both hot-spots only if
    /// Radius changed as a result.
    /// </summary>
    internal float FrontWheelRadius { get { return FrontWheel.Radius; } set { float oldFrontWheelRadius = FrontWheelRadius; FrontWheel.TryUpdateSize(); if (FrontWheelRadius != oldFrontWheelRadius) { UpdateWheelsLocalPosition(); } } }
    internal float RearWheelRadius { get { return RearWheel.Radius; } set { float oldRearWheelRadius = RearWheelRadius; RearWheel.TryUpdateSize(); if (RearWheelRadius != oldRearWheelRadius) { UpdateWheelsLocalPosition(); } } }
    /// <summary>
    /// Reading returns the bump damping; writing clamps once and gives bump and rebound damping the
    /// same value, so -2 sets both to 0.
    /// </summary>
    internal float FrontWheelDamping { get { return FrontWheelBumpDamping; } set { float clampedValue = Mathf.Max(0f, value); FrontWheelBumpDamping = clampedValue; FrontWheelReboundDamping = clampedValue; } }
    internal float FrontWheelBumpDamping { get { return FrontWheel.BumpDamping; } set { float clampedValue = Mathf.Max(0f, value); FrontWheel.BumpDamping = clampedValue; } }
    internal float FrontWheelReboundDamping { get { return FrontWheel.ReboundDamping; } set { float clampedValue = Mathf.Max(0f, value); FrontWheel.ReboundDamping = clampedValue; } }
    internal float RearWheelDamping { get { return RearWheelBumpDamping; } set { float clampedValue = Mathf.Max(0f, value); RearWheelBumpDamping = clampedValue; RearWheelReboundDamping = clampedValue; } }
    internal float RearWheelBumpDamping { get { return RearWheel.BumpDamping; } set { float clampedValue = Mathf.Max(0f, value); RearWheel.BumpDamping = clampedValue; } }
    internal float RearWheelReboundDamping { get { return RearWheel.ReboundDamping; } set { float clampedValue = Mathf.Max(0f, value); RearWheel.ReboundDamping = clampedValue; } }
    internal float FrontWheelSpringForceAtRest { get { return FrontWheel.SpringForceAtRest; } set { float clampedValue = Mathf.Max(0f, value); FrontWheel.SpringForceAtRest = clampedValue; } }
    /// <summary>
    /// The stiffness bias is passed through unclamped, so unlike the force and stiffness at rest it
    /// may be negative.
    /// </summary>
    internal float FrontWheelSpringStiffnessBias { get { return FrontWheel.SpringStiffnessBias; } set { FrontWheel.SpringStiffnessBias = value; } }
    internal float FrontWheelSpringStiffnessAtRest { get { return FrontWheel.SpringStiffnessAtRest; } set { float clampedValue = Mathf.Max(0f, value); FrontWheel.SpringStiffnessAtRest = clampedValue; } }
    internal float RearWheelSpringForceAtRest { get { return RearWheel.SpringForceAtRest; } set { float clampedValue = Mathf.Max(0f, value); RearWheel.SpringForceAtRest = clampedValue; } }
    internal float RearWheelSpringStiffnessBias { get { return RearWheel.SpringStiffnessBias; } set { RearWheel.SpringStiffnessBias = value; } }
    internal float RearWheelSpringStiffnessAtRest { get { return RearWheel.SpringStiffnessAtRest; } set { float clampedValue = Mathf.Max(0f, value); RearWheel.SpringStiffnessAtRest = clampedValue; } }
    internal float FrontWheelLowerStop { get { return FrontWheel.LowerStop; } set { FrontWheel.LowerStop = value; } }
    internal float FrontWheelUpperStop { get { return FrontWheel.UpperStop; } set { FrontWheel.UpperStop = value; } }
    internal float RearWheelLowerStop { get { return RearWheel.LowerStop; } set { RearWheel.LowerStop = value; } }
    internal float RearWheelUpperStop { get { return RearWheel.UpperStop; } set { RearWheel.UpperStop = value; } }
    internal float SteeringPosition { get { return _dynamics.SteeringControl.Position; } }
    internal float SteeringAngle { get { return _dynamics.SteeringControl.Angle; } set { _dynamics.SteeringControl.Angle = value; } }
    #endregion

    #region Properties
    internal Vector3 ContactLateral { get { return _contactLateral; } }
    internal Vector3 ContactLocalLateral { get { return _contactLocalLateral; } }
    internal Vector3 ContactNormal { get { return _contactNormal; } }
    internal Vector3 ContactLocalNormal { get { return _contactLocalNormal; } }
    internal Vector3 ContactLongitudinal { get { return _contactLongitudinal; } }
    internal Vector3 ContactLocalLongitudinal { get { return _contactLocalLongitudinal; } }
    internal Vector3 ContactPosition { get { return _contactPosition; } }
    internal Vector3 ContactLocalAnchor { get { return _contactLocalAnchor; } }
    #endregion
    #endregion

    #region Unity Methods
    /// <summary>
    /// Needs children named H_WheelF, WheelF, H_WheelR and WheelR; Transform.Find returns null for
    /// a missing one, and the localPosition reads below would then throw a NullReferenceException.
    /// </summary>
    internal void Initialize()
    {
      Transform frontWheelTransform = _dynamics.Transform.Find("H_WheelF");
      FrontWheel.HotSpot = frontWheelTransform;
      FrontWheel.Transform = _dynamics.Transform.Find("WheelF");
      // Size is updated first because the clearance below reads Radius.
      FrontWheel.TryUpdateSize();
      Transform rearWheelTransform = _dynamics.Transform.Find("H_WheelR");
      RearWheel.HotSpot = rearWheelTransform;
      RearWheel.Transform = _dynamics.Transform.Find("WheelR");
      RearWheel.TryUpdateSize();
      // As for the car, the clearance is the wheel radius minus the hot-spot height.
      FrontWheel.GroundClearance = FrontWheel.Radius - frontWheelTransform.localPosition.y;
      RearWheel.GroundClearance = RearWheel.Radius - rearWheelTransform.localPosition.y;

      // A front hot-spot at z 1.4 and a rear one at z -1.37 give a wheel base of 2.77.
      float wheelBase = frontWheelTransform.localPosition.z - rearWheelTransform.localPosition.z;
      float frontWheelLocalPosition = frontWheelTransform.localPosition.z; // Initial position before changing wheel base.
      // Set after both clearances because the setter's rear hot-spot update reads them; if the
      // measured base equals the stored value (2.77 from the constructor unless changed), the
      // setter does nothing.
      WheelBase = wheelBase;
      FrontWheelLocalPosition = frontWheelLocalPosition;
      // Runs whether or not WheelBase changed, so both hot-spots are placed from the measured
      // radii and clearances.
      UpdateWheelsLocalPosition();
      UpdateSpringForceAtRest();

      SetCenterOfMassLocalOffsetY(_centerOfMassLocalOffsetY);

      foreach (Wheel wheel in _wheelArray)
      {
        wheel.InitializeTransform();
      }
    }

    /// <summary>
    /// Gives the blended contact frame defined values (world right, up and forward, with a zero
    /// position and anchor) before the first PreSimulate; wheels whose IsFree is true also get
    /// StartRec.
    /// </summary>
    internal void Start()
    {
      _contactLateral = Vector3.right;
      _contactLocalLateral = Vector3.right;
      _contactNormal = Vector3.up;
      _contactLocalNormal = Vector3.up;
      _contactLongitudinal = Vector3.forward;
      _contactLocalLongitudinal = Vector3.forward;
      _contactPosition = Vector3.zero;
      _contactLocalAnchor = Vector3.zero;

      // Wheel update.
      foreach (Wheel wheel in _wheelArray)
      {
        if (wheel.IsFree)
        {
          wheel.StartRec();
        }

        // No axle sets a motorcycle wheel's friction and braking slip from its curves: it grips
        // with 1 and brakes at a slip ratio of -0.2.
        wheel.LongitudinalFriction = 1f;
        wheel.BrakingSlipRatio = -0.2f;
      }
    }

    /// <summary>
    /// The wheels pre-simulate first so UpdateContactPose blends this step's contact data, not the
    /// previous step's.
    /// </summary>
    internal void PreSimulate(float deltaTime)
    {
      // Wheel simulation.
      foreach (Wheel wheel in _wheelArray)
      {
        wheel.PreSimulate(deltaTime);
      }

      UpdateContactPose();
    }

    /// <summary>
    /// The front wheel gets the current SteeringControl angle before any wheel simulates this step.
    /// </summary>
    internal void Simulate(float deltaTime)
    {
      UpdateSteeringAngle();

      // Wheel simulation.
      foreach (Wheel wheel in _wheelArray)
      {
        wheel.Simulate(deltaTime);
      }
    }
    #endregion

    #region Methods
    /// <summary>
    /// Indexes _wheelArray directly: Front and Rear are valid, while Count or any value outside 0
    /// to 1 throws IndexOutOfRangeException.
    /// </summary>
    internal Wheel GetWheel(TwoWheel wheel)
    {
      return _wheelArray[(int)wheel];
    }

    internal int GetWheelCount()
    {
      return (int)TwoWheel.Count;
    }

    /// <summary>
    /// Returns 0, 1 or 2; unlike IsOnGround, it counts a single grounded wheel.
    /// </summary>
    internal int GetWheelCountOnGround()
    {
      int count = 0;

      foreach (Wheel wheel in _wheelArray)
      {
        if (wheel.IsOnGround)
        {
          ++count;
        }
      }

      return count;
    }

    internal bool AllWheelsOnGround()
    {
      foreach (Wheel wheel in _wheelArray)
      {
        if (!wheel.IsOnGround)
        {
          return false;
        }
      }

      return true;
    }

    internal bool NoWheelOnGround()
    {
      foreach (Wheel wheel in _wheelArray)
      {
        if (wheel.IsOnGround)
        {
          return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Only driven wheels are checked, so with no driven wheel this returns true.
    /// </summary>
    internal bool AllDrivenWheelsOnGround()
    {
      foreach (Wheel wheel in _wheelArray)
      {
        if (wheel.IsDriven)
        {
          if (!wheel.IsOnGround)
          {
            return false;
          }
        }
      }

      return true;
    }

    internal int GetWheelCountFarFromGround()
    {
      int count = 0;

      foreach (Wheel wheel in _wheelArray)
      {
        if (wheel.IsFarFromGround)
        {
          ++count;
        }
      }

      return count;
    }

    internal bool AllWheelsFarFromGround()
    {
      foreach (Wheel wheel in _wheelArray)
      {
        if (!wheel.IsFarFromGround)
        {
          return false;
        }
      }

      return true;
    }

    internal bool NoWheelFarFromGround()
    {
      foreach (Wheel wheel in _wheelArray)
      {
        if (wheel.IsFarFromGround)
        {
          return false;
        }
      }

      return true;
    }

    private Transform GetWheelTransform(TwoWheel wheel)
    {
      if (wheel == TwoWheel.Front)
      {
        return _dynamics.Transform.Find("WheelF");
      }

      return _dynamics.Transform.Find("WheelR");
    }

    /// <summary>
    /// Any value other than Front, Count included, yields the rear clearance.
    /// </summary>
    internal float GetGroundClearance(TwoWheel wheel)
    {
      if (wheel == TwoWheel.Front)
      {
        return FrontGroundClearance;
      }

      return RearGroundClearance;
    }

    /// <summary>
    /// Uses the clamping properties, so negative input becomes 0 and a change repositions both
    /// hot-spots; any value other than Front sets the rear.
    /// </summary>
    internal void SetGroundClearance(TwoWheel wheel, float groundClearance)
    {
      if (wheel == TwoWheel.Front)
      {
        FrontGroundClearance = groundClearance;

        return;
      }

      RearGroundClearance = groundClearance;
    }

    /// <summary>
    /// Front wins when both wheels are driven; the -1 below means neither is.
    /// </summary>
    internal float GetDriveWheelRadius()
    {
      // Recovering of the driven wheel to determine the differential gear ratio.
      if (FrontWheel.IsDriven)
      {
        return FrontWheel.Radius;
      }

      if (RearWheel.IsDriven)
      {
        return RearWheel.Radius;
      }

      return -1f; // Normally never below 0.
    }

    /// <summary>
    /// Splits the weight magnitude by load distribution; for example |Weight.y| 2000 with 0.6 gives
    /// 1200 front and 800 rear, and the two forces always add up to the weight.
    /// </summary>
    private void UpdateSpringForceAtRest()
    {
      float weight = Mathf.Abs(_dynamics.Weight.y); // The weight should be roughly the contact force of the tire with the ground.
      float frontLoadDistribution = _loadDistribution;
      float frontForceAtRest = weight * frontLoadDistribution;
      FrontWheelSpringForceAtRest = frontForceAtRest;

      float rearLoadDistribution = 1f - _loadDistribution;
      float rearForceAtRest = weight * rearLoadDistribution;
      RearWheelSpringForceAtRest = rearForceAtRest;
    }

    /// <summary>
    /// Sets only the center-of-mass z, keeping x and y, at the point that divides the wheel base in
    /// the load ratio. With the front at z 1.4, a base of 2.77 and load 0.5 it gives 1.4 - 1.385 =
    /// 0.015. Load 1 puts it at the front wheel's z and load 0 at the rear hot-spot's z, which
    /// matches the spring-force split.
    /// </summary>
    private void UpdateLocalCenterOfMass()
    {
      Vector3 centerOfMass = _dynamics.Rigidbody.centerOfMass;
      centerOfMass.z = FrontWheelLocalPosition - _wheelBase * (1f - _loadDistribution);
      _dynamics.Rigidbody.centerOfMass = centerOfMass;
    }

    private void SetCenterOfMassLocalOffsetY(float centerOfMassLocalOffsetY)
    {
    }

    /// <summary>
    /// Rear radius 0.33 and clearance 0.23 give y 0.1; with the front at z 1.4 and a base of 2.77,
    /// z is -1.37.
    /// </summary>
    private void UpdateRearWheelLocalPosition()
    {
      // The rear hot-spot is a wheel base behind the front one, at radius minus clearance.
      RearWheel.HotSpotLocalPosition = new Vector3(0f, RearWheelRadius - RearGroundClearance, FrontWheelLocalPosition - _wheelBase);
    }

    /// <summary>
    /// The front hot-spot sits at x 0, at a height of radius minus clearance, and at the front
    /// wheel transform's local z; the rear then follows one wheel base behind.
    /// </summary>
    private void UpdateWheelsLocalPosition()
    {
      FrontWheel.HotSpotLocalPosition = new Vector3(0f, FrontWheelRadius - FrontGroundClearance, FrontWheelLocalPosition);
      UpdateRearWheelLocalPosition();
    }

    private void UpdateSteeringAngle()
    {
      // FrontWheel is directed by the steering control.
      FrontWheel.SetSteeringAngle(SteeringAngle);
    }

    /// <summary>
    /// With both or neither wheel grounded it averages the two wheels' contact data, and otherwise
    /// it copies the single grounded wheel's, so the three branches cover every ground combination.
    /// </summary>
    private void UpdateContactPose()
    {
      Wheel frontWheel = FrontWheel;
      Wheel rearWheel = RearWheel;

      if (IsOnGround || IsOnAir)
      {
        // Directions are summed and then normalized: parallel inputs are kept as they are, while
        // opposite ones cancel and normalized yields a zero vector.
        _contactLateral = (frontWheel.ContactLateral + rearWheel.ContactLateral).normalized;
        _contactLocalLateral = (frontWheel.ContactLocalLateral + rearWheel.ContactLocalLateral).normalized;
        _contactNormal = (frontWheel.ContactNormal + rearWheel.ContactNormal).normalized;
        _contactLocalNormal = (frontWheel.ContactLocalNormal + rearWheel.ContactLocalNormal).normalized;
        _contactLongitudinal = (frontWheel.ContactLongitudinal + rearWheel.ContactLongitudinal).normalized;
        _contactLocalLongitudinal = (frontWheel.ContactLocalLongitudinal + rearWheel.ContactLocalLongitudinal).normalized;
        // Positions and anchors are plain midpoints, so contacts at z 1.4 and -1.37 blend to z
        // 0.015.
        _contactPosition = 0.5f * (frontWheel.ContactPosition + rearWheel.ContactPosition);
        _contactLocalAnchor = 0.5f * (frontWheel.ContactLocalAnchor + rearWheel.ContactLocalAnchor);

        return;
      }

      if (frontWheel.IsOnGround)
      {
        _contactLateral = frontWheel.ContactLateral;
        _contactLocalLateral = frontWheel.ContactLocalLateral;
        _contactNormal = frontWheel.ContactNormal;
        _contactLocalNormal = frontWheel.ContactLocalNormal;
        _contactLongitudinal = frontWheel.ContactLongitudinal;
        _contactLocalLongitudinal = frontWheel.ContactLocalLongitudinal;
        _contactPosition = frontWheel.ContactPosition;
        _contactLocalAnchor = frontWheel.ContactLocalAnchor;

        return;
      }

      if (rearWheel.IsOnGround)
      {
        _contactLateral = rearWheel.ContactLateral;
        _contactLocalLateral = rearWheel.ContactLocalLateral;
        _contactNormal = rearWheel.ContactNormal;
        _contactLocalNormal = rearWheel.ContactLocalNormal;
        _contactLongitudinal = rearWheel.ContactLongitudinal;
        _contactLocalLongitudinal = rearWheel.ContactLocalLongitudinal;
        _contactPosition = rearWheel.ContactPosition;
        _contactLocalAnchor = rearWheel.ContactLocalAnchor;

        return;
      }
    }
    #endregion
    #endregion
  }
}
