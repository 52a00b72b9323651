/*
 * Models the running gear of a four-wheeled vehicle for a Dynamics body. It builds four Wheel
 * objects and two Axle objects, links each wheel to its axle and forwards most per-axle settings
 * and queries to those axles. Each step, Simulate samples speed-indexed aero curves and looks up
 * the ground material shared by both axles. It then pushes damping impulses into the Dynamics
 * body, splits downforce between the axles by AeroLoadBalance, simulates front then rear, and
 * solves lateral friction for both axles together. Derived state (spring force at rest, centre of
 * mass, steering angles, summed suspension figures) is recomputed by the relevant setters and
 * again in PostDeserializeDescription after a description is read.
 */
using Drasario.Common;
using Drasario.Serialization;
using System;
using UnityEngine;

namespace Drasario.Vehicle
{
    public class FourWheelElement
    {
        /// <summary>
        /// Owning simulation body: the source of mass, weight, velocities, axes and centre of mass,
        /// and the target of the impulses this class adds. Destroy sets it to null.
        /// </summary>
        private Dynamics _dynamics;
        /// <summary>
        /// Indexed by the FourWheel value cast to int and sized by FourWheel.Count. The constructor
        /// fills it, and the axles hold these same Wheel instances.
        /// </summary>
        private Wheel[] _wheelArray = new Wheel[(int)FourWheel.Count];
        /// <summary>
        /// Indexed by the FourWheelAxle value cast to int; slot Front and slot Rear are filled in
        /// the constructor.
        /// </summary>
        private Axle[] _axleArray = new Axle[(int)FourWheelAxle.Count];
        /// <summary>
        /// Longitudinal distance from the rear wheel hotspot to the front one. Initialize derives
        /// it from the transforms and DeserializeDescription overwrites it; for example, front z
        /// 1.4 and rear z -1.2 give 2.6.
        /// </summary>
        private float _wheelBase;
        /// <summary>
        /// Share of the vehicle's weight carried by the front axle. The LoadDistribution setter
        /// clamps it to 0..1, but DeserializeDescription stores the read value unclamped.
        /// </summary>
        private float _loadDistribution;
        /// <summary>
        /// Height given to the Dynamics local centre of mass by UpdateLocalCenterOfMassY.
        /// </summary>
        private float _centerOfMassLocalOffsetY;
        /// <summary>
        /// Slot 0 holds the front-left angle and slot 1 the front-right. The field has no
        /// initializer, so it stays null until a description is deserialized, and the steering
        /// properties and UpdateSteeringAngles throw before then.
        /// </summary>
        private float[] _frontWheelSteeringAngleArray;
        private float[] _frontWheelSteeringAngleOffsetArray;
        /// <summary>
        /// Maps speed in km/h to longitudinal aero damping expressed in kilograms;
        /// SetAeroFromCurves samples it every simulated step.
        /// </summary>
        private AnimationCurve _aeroDampingInKgCurve = new AnimationCurve();
        /// <summary>
        /// Latest damping sample, kept at zero or above by the AeroDampingInKg setter.
        /// </summary>
        private float _aeroDampingInKg;
        /// <summary>
        /// Effective multiplier on the longitudinal damping impulse. It is recomputed only when
        /// AeroDampingScaleLevel, StartAeroDampingScale or EndAeroDampingScale is assigned through
        /// its property; reading a description does not refresh it.
        /// </summary>
        private float _aeroDampingScale = 1f;
        /// <summary>
        /// Blend position in 0..1 between the start and end scales, normally supplied by
        /// SetDynamicSettings.
        /// </summary>
        private float _aeroDampingScaleLevel;
        private float _startAeroDampingScale = 1f;
        private float _endAeroDampingScale = 1f;
        /// <summary>
        /// Same scheme as the longitudinal damping group, applied to damping across the vehicle.
        /// </summary>
        private AnimationCurve _aeroLateralDampingInKgCurve = new AnimationCurve();
        private float _aeroLateralDampingInKg;
        private float _aeroLateralDampingScale = 1f;
        private float _aeroLateralDampingScaleLevel;
        private float _startAeroLateralDampingScale = 1f;
        private float _endAeroLateralDampingScale = 1f;
        /// <summary>
        /// Maps speed in km/h to downforce in kilograms; this load applies whether or not the
        /// wheels touch the ground.
        /// </summary>
        private AnimationCurve _aeroLoadInKgCurve = new AnimationCurve();
        private float _aeroLoadInKg;
        private float _aeroLoadScale = 1f;
        private float _aeroLoadScaleLevel;
        private float _startAeroLoadScale = 1f;
        private float _endAeroLoadScale = 1f;
        /// <summary>
        /// Fraction of the total downforce impulse sent to the front axle; the rest goes to the
        /// rear.
        /// </summary>
        private float _aeroLoadBalance;
        /// <summary>
        /// Extra downforce curve whose contribution Simulate and SimulateSimplified add only while
        /// both axles are on the ground.
        /// </summary>
        private AnimationCurve _aeroGroundLoadInKgCurve = new AnimationCurve();
        private float _aeroGroundLoadInKg;
        private float _aeroGroundLoadScale = 1f;
        private float _aeroGroundLoadScaleLevel;
        private float _startAeroGroundLoadScale = 1f;
        private float _endAeroGroundLoadScale = 1f;
        /// <summary>
        /// Sampled at the leading opponent's longitudinal local offset; the lateral curve is
        /// sampled at the absolute sideways offset, and the two results are multiplied together.
        /// </summary>
        private AnimationCurve _draftingEffectFrontCoefficientCurve = new AnimationCurve();
        private AnimationCurve _draftingEffectLateralCoefficientCurve = new AnimationCurve();
        /// <summary>
        /// Last drafting factor that Simulate applied to the longitudinal damping; it is reset to
        /// zero when no opponent is ahead.
        /// </summary>
        private float _draftingEffectCoefficient;
        /// <summary>
        /// Summary figures rebuilt by UpdateUserData from both axles and exposed read-only for
        /// inspection.
        /// </summary>
        private float _bumpDamping;
        private float _reboundDamping;
        private float _springStiffnessAtRest;
        private float _springEmptyLength;
        /// <summary>
        /// Boolean state packed by FourWheelFlag index; here only the OnRoadSide bit is read and
        /// written.
        /// </summary>
        protected BitArray _flags = new BitArray();
        /// <summary>
        /// One reusable event argument object that Update raises on every frame the road-side flag
        /// is set, so no new allocation is made per frame.
        /// </summary>
        private BaseEventArgs _onRoadSideEventArgs = new BaseEventArgs(EventType.OnRoadSide);

        /// <summary>
        /// Creates the wheels and axles and links them. Because the axles receive the same Wheel
        /// objects stored in _wheelArray, a change made through an axle or through GetWheel reaches
        /// the same wheel.
        /// </summary>
        internal FourWheelElement(Dynamics dynamics)
        {
            _dynamics = dynamics;

            // Walks the enum from FrontLeft up to the Count sentinel, which relies on the
            // FourWheel values being contiguous and starting at FrontLeft.
            for (FourWheel i = FourWheel.FrontLeft; i < FourWheel.Count; i++)
            {
                _wheelArray[(int)i] = new Wheel(dynamics);
            }

            for (FourWheelAxle i = FourWheelAxle.Front; i < FourWheelAxle.Count; i++)
            {
                _axleArray[(int)i] = new Axle(dynamics);
            }

            // Each wheel gets its corner flag before it is assigned to its side of an axle, so the
            // axle sees a fully tagged wheel.
            Axle frontAxle = FrontAxle;
            Wheel frontLeftWheel = FrontLeftWheel;
            frontLeftWheel.IsFrontLeft = true;
            frontAxle.LeftWheel = frontLeftWheel;
            Wheel frontRightWheel = FrontRightWheel;
            frontRightWheel.IsFrontRight = true;
            frontAxle.RightWheel = frontRightWheel;

            Axle rearAxle = RearAxle;
            Wheel rearLeftWheel = RearLeftWheel;
            rearLeftWheel.IsRearLeft = true;
            rearAxle.LeftWheel = rearLeftWheel;
            Wheel rearRightWheel = RearRightWheel;
            rearRightWheel.IsRearRight = true;
            rearAxle.RightWheel = rearRightWheel;
        }

        /// <summary>
        /// Stored in a flag bit whose setter is private. Simulate rewrites it every step from the
        /// ground material, and SimulateSimplified sets it to false.
        /// </summary>
        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsOnRoadSide
        {
            get { return _flags.GetBit((int)FourWheelFlag.OnRoadSide); }
            private set { _flags.SetBit((int)FourWheelFlag.OnRoadSide, value); }
        }

        /// <summary>
        /// True only when both axles report being on the ground. With one axle airborne, both
        /// IsOnGround and IsOnAir are false.
        /// </summary>
        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsOnGround
        {
            get { return IsFrontAxleOnGround && IsRearAxleOnGround; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsFrontAxleOnGround
        {
            get { return FrontAxle.IsOnGround; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsRearAxleOnGround
        {
            get { return RearAxle.IsOnGround; }
        }

        /// <summary>
        /// True only when both axles report being in the air; it is not simply the negation of
        /// IsOnGround.
        /// </summary>
        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsOnAir
        {
            get { return IsFrontAxleOnAir && IsRearAxleOnAir; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsFrontAxleOnAir
        {
            get { return FrontAxle.IsOnAir; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsRearAxleOnAir
        {
            get { return RearAxle.IsOnAir; }
        }

        /// <summary>
        /// Requires both axles to be far from the ground; one axle close to the ground makes it
        /// false.
        /// </summary>
        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsFarFromGround
        {
            get { return IsFrontAxleFarFromGround && IsRearAxleFarFromGround; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsFrontAxleFarFromGround
        {
            get { return FrontAxle.IsFarFromGround; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsRearAxleFarFromGround
        {
            get { return RearAxle.IsFarFromGround; }
        }

        /// <summary>
        /// Multiplies the front left-minus-right load difference by the rear one and clamps the
        /// product to 0..1. With loads FL 0.9, FR 0.1, RL 0.8, RR 0.2 the result is 0.8 × 0.6 =
        /// 0.48. Both axles leaning to the right gives the same positive product, while opposite
        /// leans give a negative product that clamps to 0.
        /// </summary>
        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float SkiingCoefficient
        {
            get
            {
                Wheel frontLeftWheel = FrontLeftWheel;
                Wheel frontRightWheel = FrontRightWheel;
                Wheel rearLeftWheel = RearLeftWheel;
                Wheel rearRightWheel = RearRightWheel;
                return Mathf.Clamp01((frontLeftWheel.LoadCoefficient - frontRightWheel.LoadCoefficient) * (rearLeftWheel.LoadCoefficient - rearRightWheel.LoadCoefficient));
            }
        }

        /// <summary>
        /// The getter reads only the front axle. The setter writes both axles, so values assigned
        /// here keep the two axles in step.
        /// </summary>
        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsGroundForced
        {
            get { return FrontAxle.IsGroundForced; }
            internal set
            {
                FrontAxle.IsGroundForced = value;
                RearAxle.IsGroundForced = value;
            }
        }

        /// <summary>
        /// Magnitude of the rear axle's sideways velocity; the sign, and therefore the direction of
        /// the slide, is discarded.
        /// </summary>
        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float Oversteering
        {
            get { return Mathf.Abs(RearAxle.LateralVelocity); }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float DriftCoefficient
        {
            get { return RearAxle.DriftCoefficient; }
        }

        /// <summary>
        /// Each corner accessor goes through GetWheel with a fixed enum value, so it returns the
        /// same instance the axles hold.
        /// </summary>
        [ShowSubObjects]
        public Wheel FrontLeftWheel
        {
            get { return GetWheel(FourWheel.FrontLeft); }
        }

        [ShowSubObjects]
        public Wheel FrontRightWheel
        {
            get { return GetWheel(FourWheel.FrontRight); }
        }

        [ShowSubObjects]
        public Wheel RearLeftWheel
        {
            get { return GetWheel(FourWheel.RearLeft); }
        }

        [ShowSubObjects]
        public Wheel RearRightWheel
        {
            get { return GetWheel(FourWheel.RearRight); }
        }

        [ShowSubObjects]
        public Axle FrontAxle
        {
            get { return GetAxle(FourWheelAxle.Front); }
        }

        [ShowSubObjects]
        public Axle RearAxle
        {
            get { return GetAxle(FourWheelAxle.Rear); }
        }

        [ShowInDebug]
        public float FrontGroundClearance
        {
            get { return FrontAxle.GroundClearance; }
        }

        [ShowInDebug]
        public float RearGroundClearance
        {
            get { return RearAxle.GroundClearance; }
        }

        /// <summary>
        /// Read-only here; only Initialize and the description deserializers write the backing
        /// field.
        /// </summary>
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float WheelBase
        {
            get { return _wheelBase; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float FrontAxleLocalPosition
        {
            get { return FrontAxle.LocalPosition; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float RearAxleLocalPosition
        {
            get { return RearAxle.LocalPosition; }
        }

        /// <summary>
        /// Writes through to the Dynamics centre of mass, but only when the value actually changes,
        /// so assigning the current value costs nothing.
        /// </summary>
        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float CenterOfMassLocalOffsetY
        {
            get { return _centerOfMassLocalOffsetY; }
            set
            {
                if (_centerOfMassLocalOffsetY != value)
                {
                    _centerOfMassLocalOffsetY = value;
                    UpdateLocalCenterOfMassY();
                }
            }
        }

        /// <summary>
        /// The input is clamped first, so 1.3 is stored as 1. A real change then recomputes the
        /// spring forces at rest, the centre of mass along the length of the vehicle and the
        /// summary figures, in that order.
        /// </summary>
        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float LoadDistribution
        {
            get { return _loadDistribution; }
            set
            {
                float loadDistribution = Mathf.Clamp01(value);
                if (_loadDistribution != loadDistribution)
                {
                    _loadDistribution = loadDistribution;
                    UpdateSpringForceAtRest();
                    UpdateLocalCenterOfMassZ();
                    UpdateUserData();
                }
            }
        }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float FrontTrackWidth
        {
            get { return FrontAxle.Width; }
        }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float RearTrackWidth
        {
            get { return RearAxle.Width; }
        }

        /// <summary>
        /// Pass-through to the axle; changing it triggers no recomputation in this class.
        /// </summary>
        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float FrontAxleMass
        {
            get { return FrontAxle.Mass; }
            set { FrontAxle.Mass = value; }
        }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float RearAxleMass
        {
            get { return RearAxle.Mass; }
            set { RearAxle.Mass = value; }
        }

        /// <summary>
        /// Vector layout as read by the getters below: x is caster, y is toe, z is camber, all in
        /// degrees. The setter compares with the current value first, so an unchanged vector skips
        /// the update call.
        /// </summary>
        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public Vector3 FrontLocalEulerAngles
        {
            get { return FrontAxle.LocalEulerAngles; }
            set
            {
                if (FrontLocalEulerAngles != value)
                {
                    FrontAxle.LocalEulerAngles = value;
                    UpdateWheelsLocalEulerAngles();
                }
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float FrontCasterDeg
        {
            get { return FrontLocalEulerAngles.x; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float FrontToeDeg
        {
            get { return FrontLocalEulerAngles.y; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float FrontCamberDeg
        {
            get { return FrontLocalEulerAngles.z; }
        }

        /// <summary>
        /// Rear counterpart of FrontLocalEulerAngles, with the same component layout and change
        /// check.
        /// </summary>
        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public Vector3 RearLocalEulerAngles
        {
            get { return RearAxle.LocalEulerAngles; }
            set
            {
                if (RearLocalEulerAngles != value)
                {
                    RearAxle.LocalEulerAngles = value;
                    UpdateWheelsLocalEulerAngles();
                }
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float RearCasterDeg
        {
            get { return RearLocalEulerAngles.x; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float RearToeDeg
        {
            get { return RearLocalEulerAngles.y; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float RearCamberDeg
        {
            get { return RearLocalEulerAngles.z; }
        }

        /// <summary>
        /// Copied from the front-left wheel's radius in Initialize.
        /// </summary>
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float FrontAxleRadius
        {
            get { return FrontAxle.Radius; }
        }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float RearAxleRadius
        {
            get { return RearAxle.Radius; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float FrontAxleWidth
        {
            get { return FrontAxle.Width; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float RearAxleWidth
        {
            get { return RearAxle.Width; }
        }

        /// <summary>
        /// Combined damping control: the getter reports only bump damping, while the setter writes
        /// the same value to bump and rebound and then refreshes the summary figures.
        /// </summary>
        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float FrontWheelDamping
        {
            get { return FrontAxle.BumpDamping; }
            set
            {
                FrontAxle.BumpDamping = value;
                FrontAxle.ReboundDamping = value;
                UpdateUserData();
            }
        }

        /// <summary>
        /// Changes only bump damping; rebound keeps its previous value.
        /// </summary>
        [ShowInDebug]
        public float FrontWheelBumpDamping
        {
            get { return FrontAxle.BumpDamping; }
            set
            {
                FrontAxle.BumpDamping = value;
                UpdateUserData();
            }
        }

        [ShowInDebug]
        public float FrontWheelReboundDamping
        {
            get { return FrontAxle.ReboundDamping; }
            set
            {
                FrontAxle.ReboundDamping = value;
                UpdateUserData();
            }
        }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float RearWheelDamping
        {
            get { return RearAxle.BumpDamping; }
            set
            {
                RearAxle.BumpDamping = value;
                RearAxle.ReboundDamping = value;
                UpdateUserData();
            }
        }

        [ShowInDebug]
        public float RearWheelBumpDamping
        {
            get { return RearAxle.BumpDamping; }
            set
            {
                RearAxle.BumpDamping = value;
                UpdateUserData();
            }
        }

        [ShowInDebug]
        public float RearWheelReboundDamping
        {
            get { return RearAxle.ReboundDamping; }
            set
            {
                RearAxle.ReboundDamping = value;
                UpdateUserData();
            }
        }

        /// <summary>
        /// Also written by UpdateSpringForceAtRest, so a manual value is replaced the next time
        /// LoadDistribution changes or PostDeserializeDescription runs.
        /// </summary>
        [ShowInDebug]
        public float FrontAxleSpringForceAtRest
        {
            get { return FrontAxle.SpringForceAtRest; }
            set
            {
                FrontAxle.SpringForceAtRest = value;
                UpdateUserData();
            }
        }

        /// <summary>
        /// Pass-through that also refreshes the summary figures after the axle is updated.
        /// </summary>
        [ShowInDebug]
        public float FrontAxleSpringStiffnessBias
        {
            get { return FrontAxle.SpringStiffnessBias; }
            set
            {
                FrontAxle.SpringStiffnessBias = value;
                UpdateUserData();
            }
        }

        /// <summary>
        /// Every stiffness setter refreshes the summary figures, keeping SpringStiffnessAtRest
        /// consistent with the axles.
        /// </summary>
        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float FrontAxleSpringStiffnessAtRest
        {
            get { return FrontAxle.SpringStiffnessAtRest; }
            set
            {
                FrontAxle.SpringStiffnessAtRest = value;
                UpdateUserData();
            }
        }

        [ShowInDebug]
        public float RearAxleSpringForceAtRest
        {
            get { return RearAxle.SpringForceAtRest; }
            set
            {
                RearAxle.SpringForceAtRest = value;
                UpdateUserData();
            }
        }

        [ShowInDebug]
        public float RearAxleSpringStiffnessBias
        {
            get { return RearAxle.SpringStiffnessBias; }
            set
            {
                RearAxle.SpringStiffnessBias = value;
                UpdateUserData();
            }
        }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float RearAxleSpringStiffnessAtRest
        {
            get { return RearAxle.SpringStiffnessAtRest; }
            set
            {
                RearAxle.SpringStiffnessAtRest = value;
                UpdateUserData();
            }
        }

        /// <summary>
        /// Suspension travel limits are forwarded without touching the summary figures.
        /// </summary>
        [FieldColor(0.6f, 0.8f, 0.4f)]
        public float FrontAxleLowerStop
        {
            get { return FrontAxle.LowerStop; }
            set
            {
                FrontAxle.LowerStop = value;
            }
        }

        [FieldColor(0.6f, 0.8f, 0.4f)]
        public float FrontAxleUpperStop
        {
            get { return FrontAxle.UpperStop; }
            set
            {
                FrontAxle.UpperStop = value;
            }
        }

        [FieldColor(0.6f, 0.8f, 0.4f)]
        public float RearAxleLowerStop
        {
            get { return RearAxle.LowerStop; }
            set
            {
                RearAxle.LowerStop = value;
            }
        }

        [FieldColor(0.6f, 0.8f, 0.4f)]
        public float RearAxleUpperStop
        {
            get { return RearAxle.UpperStop; }
            set
            {
                RearAxle.UpperStop = value;
            }
        }

        /// <summary>
        /// Angle in radians, as UpdateSteeringAngles computes it with Mathf.Tan and Mathf.Atan.
        /// Writing it here does not reach the wheel; UpdateSteeringAngles pushes the stored values
        /// to the wheels with SetSteeringAngle.
        /// </summary>
        [ShowInDebug]
        public float FrontLeftWheelSteeringAngle
        {
            get { return _frontWheelSteeringAngleArray[0]; }
            set { _frontWheelSteeringAngleArray[0] = value; }
        }

        [ShowInDebug]
        public float FrontRightWheelSteeringAngle
        {
            get { return _frontWheelSteeringAngleArray[1]; }
            set { _frontWheelSteeringAngleArray[1] = value; }
        }

        /// <summary>
        /// Returns the live curve instance, so editing its keys changes the next sample.
        /// DeserializeDescription replaces the instance, which leaves any previously obtained
        /// reference detached.
        /// </summary>
        [FieldColor(0.8f, 0.5f, 0.5f)]
        public AnimationCurve AeroDampingInKgCurve
        {
            get { return _aeroDampingInKgCurve; }
        }

        /// <summary>
        /// Negative inputs, including negative curve samples, are stored as 0.
        /// </summary>
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float AeroDampingInKg
        {
            get { return _aeroDampingInKg; }
            set { _aeroDampingInKg = Mathf.Max(0f, value); }
        }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float AeroDampingScale
        {
            get { return _aeroDampingScale; }
        }

        /// <summary>
        /// The level is clamped to 0..1 and then used to blend the start and end scales through
        /// Utils.Lerp; for example, 1.5 is stored as 1 and the end scale is used.
        /// </summary>
        [FieldColor(0.8f, 0f, 0.5f)]
        public float AeroDampingScaleLevel
        {
            get { return _aeroDampingScaleLevel; }
            set
            {
                float aeroDampingScaleLevel = Mathf.Clamp01(value);
                _aeroDampingScaleLevel = aeroDampingScaleLevel;
                _aeroDampingScale = Utils.Lerp(_startAeroDampingScale, _endAeroDampingScale, aeroDampingScaleLevel);
            }
        }

        /// <summary>
        /// A negative start value becomes 0. The setter then reassigns the current level to itself,
        /// which recomputes the effective scale from the new start value.
        /// </summary>
        [FieldColor(0.8f, 0f, 0.5f)]
        public float StartAeroDampingScale
        {
            get { return _startAeroDampingScale; }
            set
            {
                _startAeroDampingScale = Mathf.Max(0f, value);
                AeroDampingScaleLevel = _aeroDampingScaleLevel;
            }
        }

        /// <summary>
        /// Reassigning the level after the clamp keeps the effective scale consistent with the new
        /// end value.
        /// </summary>
        [FieldColor(0.8f, 0f, 0.5f)]
        public float EndAeroDampingScale
        {
            get { return _endAeroDampingScale; }
            set
            {
                _endAeroDampingScale = Mathf.Max(0f, value);
                AeroDampingScaleLevel = _aeroDampingScaleLevel;
            }
        }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public AnimationCurve AeroLateralDampingInKgCurve
        {
            get { return _aeroLateralDampingInKgCurve; }
        }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float AeroLateralDampingInKg
        {
            get { return _aeroLateralDampingInKg; }
            set { _aeroLateralDampingInKg = Mathf.Max(0f, value); }
        }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float AeroLateralDampingScale
        {
            get { return _aeroLateralDampingScale; }
        }

        /// <summary>
        /// Same blending as the longitudinal damping level, applied to lateral damping.
        /// </summary>
        [FieldColor(0.8f, 0f, 0.5f)]
        public float AeroLateralDampingScaleLevel
        {
            get { return _aeroLateralDampingScaleLevel; }
            set
            {
                float aeroLateralDampingScaleLevel = Mathf.Clamp01(value);
                _aeroLateralDampingScaleLevel = aeroLateralDampingScaleLevel;
                _aeroLateralDampingScale = Utils.Lerp(_startAeroLateralDampingScale, _endAeroLateralDampingScale, aeroLateralDampingScaleLevel);
            }
        }

        [FieldColor(0.8f, 0f, 0.5f)]
        public float StartAeroLateralDampingScale
        {
            get { return _startAeroLateralDampingScale; }
            set
            {
                _startAeroLateralDampingScale = Mathf.Max(0f, value);
                AeroLateralDampingScaleLevel = _aeroLateralDampingScaleLevel;
            }
        }

        [FieldColor(0.8f, 0f, 0.5f)]
        public float EndAeroLateralDampingScale
        {
            get { return _endAeroLateralDampingScale; }
            set
            {
                _endAeroLateralDampingScale = Mathf.Max(0f, value);
                AeroLateralDampingScaleLevel = _aeroLateralDampingScaleLevel;
            }
        }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public AnimationCurve AeroLoadInKgCurve
        {
            get { return _aeroLoadInKgCurve; }
        }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float AeroLoadInKg
        {
            get { return _aeroLoadInKg; }
            set { _aeroLoadInKg = Mathf.Max(0f, value); }
        }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float AeroLoadScale
        {
            get { return _aeroLoadScale; }
        }

        /// <summary>
        /// Same blending, producing the multiplier for downforce that applies everywhere.
        /// </summary>
        [FieldColor(0.8f, 0f, 0.5f)]
        public float AeroLoadScaleLevel
        {
            get { return _aeroLoadScaleLevel; }
            set
            {
                float aeroLoadScaleLevel = Mathf.Clamp01(value);
                _aeroLoadScaleLevel = aeroLoadScaleLevel;
                _aeroLoadScale = Utils.Lerp(_startAeroLoadScale, _endAeroLoadScale, aeroLoadScaleLevel);
            }
        }

        [FieldColor(0.8f, 0f, 0.5f)]
        public float StartAeroLoadScale
        {
            get { return _startAeroLoadScale; }
            set
            {
                _startAeroLoadScale = Mathf.Max(0f, value);
                AeroLoadScaleLevel = _aeroLoadScaleLevel;
            }
        }

        [FieldColor(0.8f, 0f, 0.5f)]
        public float EndAeroLoadScale
        {
            get { return _endAeroLoadScale; }
            set
            {
                _endAeroLoadScale = Mathf.Max(0f, value);
                AeroLoadScaleLevel = _aeroLoadScaleLevel;
            }
        }

        /// <summary>
        /// Clamped to 0..1; with 0.4, forty percent of the downforce impulse goes to the front axle
        /// and sixty percent to the rear.
        /// </summary>
        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float AeroLoadBalance
        {
            get { return _aeroLoadBalance; }
            set { _aeroLoadBalance = Mathf.Clamp01(value); }
        }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public AnimationCurve AeroGroundLoadInKgCurve
        {
            get { return _aeroGroundLoadInKgCurve; }
        }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float AeroGroundLoadInKg
        {
            get { return _aeroGroundLoadInKg; }
            set { _aeroGroundLoadInKg = Mathf.Max(0f, value); }
        }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float AeroGroundLoadScale
        {
            get { return _aeroGroundLoadScale; }
        }

        /// <summary>
        /// Same blending, producing the multiplier for downforce that applies only on the ground.
        /// </summary>
        [FieldColor(0.8f, 0f, 0.5f)]
        public float AeroGroundLoadScaleLevel
        {
            get { return _aeroGroundLoadScaleLevel; }
            set
            {
                float aeroGroundLoadScaleLevel = Mathf.Clamp01(value);
                _aeroGroundLoadScaleLevel = aeroGroundLoadScaleLevel;
                _aeroGroundLoadScale = Utils.Lerp(_startAeroGroundLoadScale, _endAeroGroundLoadScale, aeroGroundLoadScaleLevel);
            }
        }

        [FieldColor(0.8f, 0f, 0.5f)]
        public float StartAeroGroundLoadScale
        {
            get { return _startAeroGroundLoadScale; }
            set
            {
                _startAeroGroundLoadScale = Mathf.Max(0f, value);
                AeroGroundLoadScaleLevel = _aeroGroundLoadScaleLevel;
            }
        }

        [FieldColor(0.8f, 0f, 0.5f)]
        public float EndAeroGroundLoadScale
        {
            get { return _endAeroGroundLoadScale; }
            set
            {
                _endAeroGroundLoadScale = Mathf.Max(0f, value);
                AeroGroundLoadScaleLevel = _aeroGroundLoadScaleLevel;
            }
        }

        /// <summary>
        /// Exposes the curve sampled at the opponent's longitudinal offset.
        /// </summary>
        [FieldColor(0.8f, 0.5f, 0.5f)]
        public AnimationCurve DraftingEffectCoefficientCurve
        {
            get { return _draftingEffectFrontCoefficientCurve; }
        }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public AnimationCurve DraftingEffectLateralCoefficientCurve
        {
            get { return _draftingEffectLateralCoefficientCurve; }
        }

        /// <summary>
        /// Negative values become 0. Simulate assigns the factor through this setter, but it
        /// multiplies the impulse by the factor before the clamp is applied.
        /// </summary>
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float DraftingEffectCoefficient
        {
            get { return _draftingEffectCoefficient; }
            set { _draftingEffectCoefficient = Mathf.Max(0f, value); }
        }

        /// <summary>
        /// Summary value that only UpdateUserData writes.
        /// </summary>
        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float BumpDamping
        {
            get { return _bumpDamping; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float ReboundDamping
        {
            get { return _reboundDamping; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float SpringStiffnessAtRest
        {
            get { return _springStiffnessAtRest; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float SpringEmptyLength
        {
            get { return _springEmptyLength; }
        }

        /// <summary>
        /// Writes tuning data in a fixed order that DeserializeDescription mirrors field by field.
        /// Adding, removing or reordering a field requires the same change in every reader, or
        /// later fields are read from the wrong position.
        /// </summary>
        internal void SerializeDescription(SerializationWriter writer)
        {
            writer.Write(_wheelBase);
            writer.Write(_loadDistribution);
            writer.Write(_centerOfMassLocalOffsetY);

            writer.Write(_frontWheelSteeringAngleArray);
            writer.Write(_frontWheelSteeringAngleOffsetArray);

            // Curves are written as objects and read back with ReadObject plus a cast to
            // AnimationCurve.
            writer.WriteObject(_aeroDampingInKgCurve);
            writer.Write(_startAeroDampingScale);
            writer.Write(_endAeroDampingScale);

            writer.WriteObject(_aeroLateralDampingInKgCurve);
            writer.Write(_startAeroLateralDampingScale);
            writer.Write(_endAeroLateralDampingScale);

            writer.WriteObject(_aeroLoadInKgCurve);
            writer.Write(_startAeroLoadScale);
            writer.Write(_endAeroLoadScale);
            writer.Write(_aeroLoadBalance);

            writer.WriteObject(_aeroGroundLoadInKgCurve);
            writer.Write(_startAeroGroundLoadScale);
            writer.Write(_endAeroGroundLoadScale);

            writer.WriteObject(_draftingEffectFrontCoefficientCurve);
            writer.WriteObject(_draftingEffectLateralCoefficientCurve);
        }

        /// <summary>
        /// Restores fields directly, with no clamping and no recomputation. Effective aero scales,
        /// spring forces, centre of mass and steering angles stay stale until
        /// PostDeserializeDescription or SetDynamicSettings runs.
        /// </summary>
        internal void DeserializeDescription(SerializationReader reader)
        {
            _wheelBase = reader.ReadSingle();
            _loadDistribution = reader.ReadSingle();
            _centerOfMassLocalOffsetY = reader.ReadSingle();

            _frontWheelSteeringAngleArray = reader.ReadSingleArray();
            _frontWheelSteeringAngleOffsetArray = reader.ReadSingleArray();

            _aeroDampingInKgCurve = (AnimationCurve)reader.ReadObject();
            _startAeroDampingScale = reader.ReadSingle();
            _endAeroDampingScale = reader.ReadSingle();

            _aeroLateralDampingInKgCurve = (AnimationCurve)reader.ReadObject();
            _startAeroLateralDampingScale = reader.ReadSingle();
            _endAeroLateralDampingScale = reader.ReadSingle();

            _aeroLoadInKgCurve = (AnimationCurve)reader.ReadObject();
            _startAeroLoadScale = reader.ReadSingle();
            _endAeroLoadScale = reader.ReadSingle();
            _aeroLoadBalance = reader.ReadSingle();

            _aeroGroundLoadInKgCurve = (AnimationCurve)reader.ReadObject();
            _startAeroGroundLoadScale = reader.ReadSingle();
            _endAeroGroundLoadScale = reader.ReadSingle();

            _draftingEffectFrontCoefficientCurve = (AnimationCurve)reader.ReadObject();
            _draftingEffectLateralCoefficientCurve = (AnimationCurve)reader.ReadObject();
        }

        /// <summary>
        /// Reads the same field sequence as DeserializeDescription, so both expect an identical
        /// layout.
        /// </summary>
        internal void DeserializeOutdatedDescription(SerializationReader reader)
        {
            _wheelBase = reader.ReadSingle();
            _loadDistribution = reader.ReadSingle();
            _centerOfMassLocalOffsetY = reader.ReadSingle();

            _frontWheelSteeringAngleArray = reader.ReadSingleArray();
            _frontWheelSteeringAngleOffsetArray = reader.ReadSingleArray();

            _aeroDampingInKgCurve = (AnimationCurve)reader.ReadObject();
            _startAeroDampingScale = reader.ReadSingle();
            _endAeroDampingScale = reader.ReadSingle();

            _aeroLateralDampingInKgCurve = (AnimationCurve)reader.ReadObject();
            _startAeroLateralDampingScale = reader.ReadSingle();
            _endAeroLateralDampingScale = reader.ReadSingle();

            _aeroLoadInKgCurve = (AnimationCurve)reader.ReadObject();
            _startAeroLoadScale = reader.ReadSingle();
            _endAeroLoadScale = reader.ReadSingle();
            _aeroLoadBalance = reader.ReadSingle();

            _aeroGroundLoadInKgCurve = (AnimationCurve)reader.ReadObject();
            _startAeroGroundLoadScale = reader.ReadSingle();
            _endAeroGroundLoadScale = reader.ReadSingle();

            _draftingEffectFrontCoefficientCurve = (AnimationCurve)reader.ReadObject();
            _draftingEffectLateralCoefficientCurve = (AnimationCurve)reader.ReadObject();
        }

        /// <summary>
        /// Rebuilds everything derived from the description. Spring forces come from weight and
        /// load distribution; the centre of mass uses the front axle position and the wheelbase.
        /// Steering needs the steering array read from the description, and the summary figures
        /// come last so they include the new spring forces.
        /// </summary>
        internal void PostDeserializeDescription()
        {
            UpdateSpringForceAtRest();
            UpdateLocalCenterOfMassZ();
            UpdateLocalCenterOfMassY();
            UpdateSteeringAngles();
            UpdateWheelsLocalEulerAngles();
            UpdateUserData();
        }

        /// <summary>
        /// Releases references and destroys both axles recursively. After this the wheel and axle
        /// arrays are null, so any accessor that reaches a wheel or axle throws.
        /// </summary>
        internal void Destroy()
        {
            _dynamics = null;
            _flags = null;

            FrontAxle.DestroyRec();
            RearAxle.DestroyRec();
            _wheelArray = null;
            _axleArray = null;
            _frontWheelSteeringAngleArray = null;
            _frontWheelSteeringAngleOffsetArray = null;
            _aeroDampingInKgCurve = null;
            _aeroLateralDampingInKgCurve = null;
            _aeroLoadInKgCurve = null;
            _aeroGroundLoadInKgCurve = null;
            _draftingEffectFrontCoefficientCurve = null;
            _draftingEffectLateralCoefficientCurve = null;
            if (_onRoadSideEventArgs != null)
            {
                _onRoadSideEventArgs.Destroy();
                _onRoadSideEventArgs = null;
            }
        }

        /// <summary>
        /// Binds scene transforms: for each corner it finds a hotspot child by name under the
        /// Dynamics transform and the wheel model under that hotspot. It sizes the wheels, then
        /// derives axle radius, wheelbase, axle positions, track widths and ground clearances from
        /// the hotspots' local positions.
        /// </summary>
        internal void Initialize()
        {
            Transform frontWheelTransformFromOrigin = _dynamics.Transform.FindChildRecursively("H_WheelFL", false);
            Axle frontAxle = FrontAxle;
            Wheel frontLeftWheel = frontAxle.LeftWheel;
            frontLeftWheel.HotSpot = frontWheelTransformFromOrigin;
            frontLeftWheel.Transform = frontWheelTransformFromOrigin.FindChildRecursively("WheelFL", false);
            frontLeftWheel.TryUpdateSize();
            Transform frontWheelTransformFromRightOrigin = _dynamics.Transform.FindChildRecursively("H_WheelFR", false);
            Wheel frontRightWheel = frontAxle.RightWheel;
            frontRightWheel.HotSpot = frontWheelTransformFromRightOrigin;
            frontRightWheel.Transform = frontWheelTransformFromRightOrigin.FindChildRecursively("WheelFR", false);
            frontRightWheel.TryUpdateSize();
            // Each axle takes its radius from its left wheel only.
            frontAxle.Radius = frontLeftWheel.Radius;

            Transform rearWheelTransformFromOrigin = _dynamics.Transform.FindChildRecursively("H_WheelRL", false);
            Axle rearAxle = RearAxle;
            Wheel rearLeftWheel = rearAxle.LeftWheel;
            rearLeftWheel.HotSpot = rearWheelTransformFromOrigin;
            rearLeftWheel.Transform = rearWheelTransformFromOrigin.FindChildRecursively("WheelRL", false);
            rearLeftWheel.TryUpdateSize();
            Transform rearWheelTransformFromRightOrigin = _dynamics.Transform.FindChildRecursively("H_WheelRR", false);
            Wheel rearRightWheel = rearAxle.RightWheel;
            rearRightWheel.HotSpot = rearWheelTransformFromRightOrigin;
            rearRightWheel.Transform = rearWheelTransformFromRightOrigin.FindChildRecursively("WheelRR", false);
            rearRightWheel.TryUpdateSize();
            rearAxle.Radius = rearLeftWheel.Radius;

            // Front hotspot z minus rear hotspot z; for example, 1.4 - (-1.2) = 2.6.
            _wheelBase = frontWheelTransformFromOrigin.localPosition.z - rearWheelTransformFromOrigin.localPosition.z;

            frontAxle.LocalPosition = frontWheelTransformFromOrigin.localPosition.z;
            // Equals the rear hotspot z by construction: 1.4 - 2.6 = -1.2.
            rearAxle.LocalPosition = frontAxle.LocalPosition - _wheelBase;
            // Right x minus left x; hotspots at -0.8 and 0.8 give a width of 1.6.
            frontAxle.Width = frontWheelTransformFromRightOrigin.localPosition.x - frontWheelTransformFromOrigin.localPosition.x;
            rearAxle.Width = rearWheelTransformFromRightOrigin.localPosition.x - rearWheelTransformFromOrigin.localPosition.x;
            // Radius minus hotspot height; a radius of 0.33 with a hotspot at y 0.05 gives a
            // clearance of 0.28.
            frontAxle.GroundClearance = frontAxle.Radius - frontWheelTransformFromOrigin.localPosition.y;
            rearAxle.GroundClearance = rearAxle.Radius - rearWheelTransformFromRightOrigin.localPosition.y;

            frontAxle.InitializeTransform();
            rearAxle.InitializeTransform();

            // Rewrites the hotspot local positions symmetrically from the values just derived, so
            // both hotspots on an axle share the left one's height and depth.
            UpdateWheelsLocalPosition();
        }

        /// <summary>
        /// Forwards settings to both axles, then sets the four aero levels through their properties
        /// so each level is clamped and its effective scale recomputed.
        /// </summary>
        internal void SetDynamicSettings(DynamicSettings settings)
        {
            FrontAxle.SetDynamicSettings(settings);
            RearAxle.SetDynamicSettings(settings);
            AeroDampingScaleLevel = settings.AeroDampingLevel;
            AeroLateralDampingScaleLevel = settings.AeroLateralDampingLevel;
            AeroLoadScaleLevel = settings.AeroLoadLevel;
            AeroGroundLoadScaleLevel = settings.AeroGroundLoadLevel;
        }

        /// <summary>
        /// Fills a leveling range with the extreme values reachable at the start and end scales:
        /// peak friction from each axle's curves, braking slip ratio and aero figures sampled at
        /// 100 km/h. For example, an aero load curve giving 120 kg at 100 km/h with scales 0.5 and
        /// 1.5 yields 60 and 180.
        /// </summary>
        internal void UpdateLevelingDataRange(LevelingDataRange levelingDataRange)
        {
            Axle frontAxle = FrontAxle;
            float maxFrontAxleLateralFriction = frontAxle.LateralFrictionCurve.GetMaxValue();
            levelingDataRange.StartFrontAxleMaxLateralFriction = frontAxle.StartLateralFrictionScale * maxFrontAxleLateralFriction;
            levelingDataRange.EndFrontAxleMaxLateralFriction = frontAxle.EndLateralFrictionScale * maxFrontAxleLateralFriction;
            float maxFrontAxleLongitudinalFriction = frontAxle.LongitudinalFrictionCurve.GetMaxValue();
            levelingDataRange.StartFrontAxleMaxLongitudinalFriction = frontAxle.StartLongitudinalFrictionScale * maxFrontAxleLongitudinalFriction;
            levelingDataRange.EndFrontAxleMaxLongitudinalFriction = frontAxle.EndLongitudinalFrictionScale * maxFrontAxleLongitudinalFriction;

            Axle rearAxle = RearAxle;
            float maxRearAxleLateralFriction = rearAxle.LateralFrictionCurve.GetMaxValue();
            levelingDataRange.StartRearAxleMaxLateralFriction = rearAxle.StartLateralFrictionScale * maxRearAxleLateralFriction;
            levelingDataRange.EndRearAxleMaxLateralFriction = rearAxle.EndLateralFrictionScale * maxRearAxleLateralFriction;
            float maxRearAxleLongitudinalFriction = rearAxle.LongitudinalFrictionCurve.GetMaxValue();
            levelingDataRange.StartRearAxleMaxLongitudinalFriction = rearAxle.StartLongitudinalFrictionScale * maxRearAxleLongitudinalFriction;
            levelingDataRange.EndRearAxleMaxLongitudinalFriction = rearAxle.EndLongitudinalFrictionScale * maxRearAxleLongitudinalFriction;

            // Curve input used by every sample in this method; the aero curves here are indexed in
            // km/h.
            float Kmph100 = 100f;
            float frontAxleBrakingSlipRatioFromCurveAt100Kmph = frontAxle.GetBrakingSlipRatioFromCurve(Kmph100);
            levelingDataRange.StartFrontAxleBrakingSlipRatioAt100Kmph = frontAxle.StartBrakingSlipRatioScale * frontAxleBrakingSlipRatioFromCurveAt100Kmph;
            levelingDataRange.EndFrontAxleBrakingSlipRatioAt100Kmph = frontAxle.EndBrakingSlipRatioScale * frontAxleBrakingSlipRatioFromCurveAt100Kmph;

            float rearAxleBrakingSlipRatioFromCurveAt100Kmph = rearAxle.GetBrakingSlipRatioFromCurve(Kmph100);
            levelingDataRange.StartRearAxleBrakingSlipRatioAt100Kmph = rearAxle.StartBrakingSlipRatioScale * rearAxleBrakingSlipRatioFromCurveAt100Kmph;
            levelingDataRange.EndRearAxleBrakingSlipRatioAt100Kmph = rearAxle.EndBrakingSlipRatioScale * rearAxleBrakingSlipRatioFromCurveAt100Kmph;

            float aeroDampingInKgFromCurveAt100Kmph = GetAeroDampingInKgFromCurve(Kmph100);
            levelingDataRange.StartAeroDampingInKgAt100Kmph = aeroDampingInKgFromCurveAt100Kmph * _startAeroDampingScale;
            levelingDataRange.EndAeroDampingInKgAt100Kmph = aeroDampingInKgFromCurveAt100Kmph * _endAeroDampingScale;

            float aeroLateralDampingInKgFromCurveAt100Kmph = GetAeroLateralDampingInKgFromCurve(Kmph100);
            levelingDataRange.StartAeroLateralDampingInKgAt100Kmph = aeroLateralDampingInKgFromCurveAt100Kmph * _startAeroLateralDampingScale;
            levelingDataRange.EndAeroLateralDampingInKgAt100Kmph = aeroLateralDampingInKgFromCurveAt100Kmph * _endAeroLateralDampingScale;

            float aeroLoadInKgFromCurveAt100Kmph = GetAeroLoadInKgFromCurve(Kmph100);
            levelingDataRange.StartAeroLoadInKgAt100Kmph = aeroLoadInKgFromCurveAt100Kmph * _startAeroLoadScale;
            levelingDataRange.EndAeroLoadInKgAt100Kmph = aeroLoadInKgFromCurveAt100Kmph * _endAeroLoadScale;

            float aeroGroundLoadInKgFromCurveAt100Kmph = GetAeroGroundLoadInKgFromCurve(Kmph100);
            levelingDataRange.StartAeroGroundLoadInKgAt100Kmph = aeroGroundLoadInKgFromCurveAt100Kmph * _startAeroGroundLoadScale;
            levelingDataRange.EndAeroGroundLoadInKgAt100Kmph = aeroGroundLoadInKgFromCurveAt100Kmph * _endAeroGroundLoadScale;
        }

        /// <summary>
        /// Only axles reporting IsFree are started; the same IsFree test gates the serialization
        /// and debug methods below.
        /// </summary>
        internal void Start()
        {
            if (FrontAxle.IsFree)
            {
                FrontAxle.StartRec();
            }
            if (RearAxle.IsFree)
            {
                RearAxle.StartRec();
            }
        }

        /// <summary>
        /// Raises the road-side effect event on every update while the flag is set, reusing the
        /// same argument object each time.
        /// </summary>
        internal void Update()
        {
            if (IsOnRoadSide)
            {
                _dynamics.TryRaiseFxEvent(_onRoadSideEventArgs);
            }
        }

        internal void PreSimulate(float deltaTime)
        {
            FrontAxle.PreSimulate(deltaTime);
            RearAxle.PreSimulate(deltaTime);
        }

        /// <summary>
        /// Succeeds only when ground is not forced and both axles report a material of the
        /// requested category under the Middle wheel-count rule. The two materials must also be
        /// equal; front on road and rear on grass, for instance, gives false with a null result.
        /// </summary>
        private bool TryGetGroundMaterialData(MaterialCategory materialCategory, out MaterialData materialData)
        {
            if (!IsGroundForced)
            {
                MaterialData frontMaterialData;
                MaterialData rearMaterialData;

                if (FrontAxle.TryGetGroundMaterialData(materialCategory, WheelCountOnGroundToMaterialCount.Middle, out frontMaterialData) &&
                    RearAxle.TryGetGroundMaterialData(materialCategory, WheelCountOnGroundToMaterialCount.Middle, out rearMaterialData) &&
                    frontMaterialData.Equals(rearMaterialData))
                {
                    materialData = frontMaterialData;
                    return true;
                }
            }

            materialData = null;
            return false;
        }

        /// <summary>
        /// Advances one physics step. It picks surface extras, samples aero curves at the current
        /// speed, applies longitudinal and lateral damping impulses to the body and splits
        /// downforce between the axles. It then simulates front and rear axles in that order and
        /// finishes with the lateral friction solve that couples them.
        /// </summary>
        internal void Simulate(float deltaTime)
        {
            float frontAxleExtraLateralFrictionScale = 0f;
            float frontAxleExtraLongitudinalFrictionScale = 0f;
            float rearAxleExtraLateralFrictionScale = 0f;
            float rearAxleExtraLongitudinalFrictionScale = 0f;
            // Damping starts from the body's stability-assistance penalty, so speed-proportional
            // damping can apply even when no matching ground material is found.
            float extraDampingCoefficient = _dynamics.StabilityAssistancePenaltyCoefficient;
            float extraLateralDampingCoefficient = 0f;
            bool isOnRoadSide = false;

            MaterialData materialData;
            // RoadSide is tested first; when both axles agree on a road-side material, its extras
            // are used and Road is not consulted.
            if (TryGetGroundMaterialData(MaterialCategory.RoadSide, out materialData))
            {
                frontAxleExtraLateralFrictionScale += materialData.FrontAxleExtraLateralFrictionScale;
                frontAxleExtraLongitudinalFrictionScale += materialData.FrontAxleExtraLongitudinalFrictionScale;
                rearAxleExtraLateralFrictionScale += materialData.RearAxleExtraLateralFrictionScale;
                rearAxleExtraLongitudinalFrictionScale += materialData.RearAxleExtraLongitudinalFrictionScale;
                extraDampingCoefficient += materialData.DampingCoefficient;
                extraLateralDampingCoefficient += materialData.LateralDampingCoefficient;
                isOnRoadSide = true;
            }
            else if (TryGetGroundMaterialData(MaterialCategory.Road, out materialData))
            {
                frontAxleExtraLateralFrictionScale += materialData.FrontAxleExtraLateralFrictionScale;
                frontAxleExtraLongitudinalFrictionScale += materialData.FrontAxleExtraLongitudinalFrictionScale;
                rearAxleExtraLateralFrictionScale += materialData.RearAxleExtraLateralFrictionScale;
                rearAxleExtraLongitudinalFrictionScale += materialData.RearAxleExtraLongitudinalFrictionScale;
                extraDampingCoefficient += materialData.DampingCoefficient;
                extraLateralDampingCoefficient += materialData.LateralDampingCoefficient;
            }

            // Set from this step's lookup only, so it clears as soon as the axles stop sharing a
            // road-side material.
            IsOnRoadSide = isOnRoadSide;

            float longitudinalVelocity = _dynamics.LongitudinalVelocity;
            // The curves are indexed in km/h; because the longitudinal velocity keeps its sign,
            // reversing samples them at negative speeds.
            float velocityInKmph = longitudinalVelocity * Constants.MpsToKmph;
            SetAeroFromCurves(velocityInKmph);
            // A mass in kilograms times |g|·dt gives an impulse; with g = -9.81 and dt = 0.02 the
            // step is 0.1962, so 200 kg of damping yields 39.24 N·s.
            float gravityVelocityStep = Mathf.Abs(Physics.gravity.y) * deltaTime;

            // Cap equal to the impulse that would bring longitudinal speed to zero. At 1200 kg and
            // 0.02 m/s the cap is 24, so 39.24 is cut to 24 before the scale is applied. At zero
            // speed the cap and the whole impulse are 0.
            float longitudinalMaxAeroDampingImpulse = _dynamics.Mass * Mathf.Abs(longitudinalVelocity);
            float longitudinalAeroDampingImpulse = Mathf.Min(_aeroDampingInKg * gravityVelocityStep, longitudinalMaxAeroDampingImpulse) * _aeroDampingScale;
            if (extraDampingCoefficient != 0f)
            {
                // Speed-proportional damping from material and stability penalty, capped
                // separately by the same zero-speed impulse.
                longitudinalAeroDampingImpulse += Mathf.Min(extraDampingCoefficient * Mathf.Abs(longitudinalVelocity) * deltaTime, longitudinalMaxAeroDampingImpulse);
            }
            // When an opponent is ahead, the longitudinal damping shrinks by the drafting factor;
            // a front-curve sample of 0.5 and a lateral sample of 0.6 give 0.3, leaving 70% of the
            // impulse.
            OpponentRaceData opponentRaceData = _dynamics.FrontOpponentRaceData;
            if (opponentRaceData != null)
            {
                float draftingEffectCoefficient = _draftingEffectFrontCoefficientCurve.Evaluate(opponentRaceData.LocalOffset.z);
                draftingEffectCoefficient *= _draftingEffectLateralCoefficientCurve.Evaluate(Mathf.Abs(opponentRaceData.LocalOffset.x));
                longitudinalAeroDampingImpulse *= 1f - draftingEffectCoefficient;
                DraftingEffectCoefficient = draftingEffectCoefficient;
            }
            else
            {
                _draftingEffectCoefficient = 0f;
            }
            // Points against the direction of travel along the body's longitudinal axis.
            Vector3 longitudinalAeroDampingImpulseVector = -Mathf.Sign(longitudinalVelocity) * _dynamics.GetAxis(Axis.Longitudinal) * longitudinalAeroDampingImpulse;

            // Lateral damping follows the same cap-then-scale pattern, with its own curve, scale
            // and material coefficient, and ignores drafting.
            float lateralVelocity = _dynamics.LateralVelocity;
            float lateralMaxAeroDampingImpulse = _dynamics.Mass * Mathf.Abs(lateralVelocity);
            float lateralAeroDampingImpulse = Mathf.Min(_aeroLateralDampingInKg * gravityVelocityStep, lateralMaxAeroDampingImpulse) * _aeroLateralDampingScale;
            if (extraLateralDampingCoefficient != 0f)
            {
                lateralAeroDampingImpulse += Mathf.Min(extraLateralDampingCoefficient * Mathf.Abs(lateralVelocity) * deltaTime, lateralMaxAeroDampingImpulse);
            }
            Vector3 lateralAeroDampingImpulseVector = -Mathf.Sign(lateralVelocity) * _dynamics.GetAxis(Axis.Lateral) * lateralAeroDampingImpulse;

            // Both damping components go to the body as a single combined impulse.
            _dynamics.AddImpulse(longitudinalAeroDampingImpulseVector + lateralAeroDampingImpulseVector);

            // Downforce from the load curve applies at any height; the ground-only part is added
            // only while both axles are on the ground, and the sum is then turned into an impulse
            // with the gravity step.
            float aeroLoadImpulse = _aeroLoadInKg * _aeroLoadScale;
            if (IsOnGround)
            {
                aeroLoadImpulse += _aeroGroundLoadInKg * _aeroGroundLoadScale;
            }
            aeroLoadImpulse *= gravityVelocityStep;

            BrakingControl brakingControl = _dynamics.BrakingControl;
            // Both assistance flags are cleared at the start of every step, before the axles are
            // simulated.
            brakingControl.IsAbsControlApplied = false;
            brakingControl.IsTractionControlApplied = false;

            // With balance 0.4 and a total of 50 N·s, the front axle receives 20 and the rear 30.
            float frontAxleAeroLoadImpulse = _aeroLoadBalance * aeroLoadImpulse;
            Axle frontAxle = FrontAxle;
            frontAxle.AeroLoadImpulse = frontAxleAeroLoadImpulse;
            // Surface extras are added to whatever extra friction scale each axle already holds,
            // rather than replacing it.
            frontAxle.ExtraLateralFrictionScale += frontAxleExtraLateralFrictionScale;
            frontAxle.ExtraLongitudinalFrictionScale += frontAxleExtraLongitudinalFrictionScale;
            frontAxle.Simulate(deltaTime);

            float rearAxleAeroLoadImpulse = (1f - _aeroLoadBalance) * aeroLoadImpulse;
            Axle rearAxle = RearAxle;
            rearAxle.AeroLoadImpulse = rearAxleAeroLoadImpulse;
            rearAxle.ExtraLateralFrictionScale += rearAxleExtraLateralFrictionScale;
            rearAxle.ExtraLongitudinalFrictionScale += rearAxleExtraLongitudinalFrictionScale;
            rearAxle.Simulate(deltaTime);

            // Runs after both axles have simulated, so the joint solve sees both axles' updated
            // state.
            SimulateLateralFriction(deltaTime);
        }

        /// <summary>
        /// Lighter step: it skips the ground material lookup, the damping impulses and drafting,
        /// but still applies downforce, simulates both axles and solves lateral friction. Road-side
        /// state is cleared, and the drafting factor keeps its last value.
        /// </summary>
        internal void SimulateSimplified(float deltaTime)
        {
            IsOnRoadSide = false;
            float longitudinalVelocity = _dynamics.LongitudinalVelocity;
            float velocityInKmph = longitudinalVelocity * Constants.MpsToKmph;
            SetAeroFromCurves(velocityInKmph);
            float gravityVelocityStep = Mathf.Abs(Physics.gravity.y) * deltaTime;
            float aeroLoadImpulse = _aeroLoadInKg * _aeroLoadScale;
            if (IsOnGround)
            {
                aeroLoadImpulse += _aeroGroundLoadInKg * _aeroGroundLoadScale;
            }
            aeroLoadImpulse *= gravityVelocityStep;

            BrakingControl brakingControl = _dynamics.BrakingControl;
            brakingControl.IsAbsControlApplied = false;
            brakingControl.IsTractionControlApplied = false;

            float frontAxleAeroLoadImpulse = _aeroLoadBalance * aeroLoadImpulse;
            Axle frontAxle = FrontAxle;
            frontAxle.AeroLoadImpulse = frontAxleAeroLoadImpulse;
            frontAxle.Simulate(deltaTime);

            float rearAxleAeroLoadImpulse = (1f - _aeroLoadBalance) * aeroLoadImpulse;
            Axle rearAxle = RearAxle;
            rearAxle.AeroLoadImpulse = rearAxleAeroLoadImpulse;
            rearAxle.Simulate(deltaTime);

            SimulateLateralFriction(deltaTime);
        }

        internal void PostSimulate(float deltaTime)
        {

        }

        /// <summary>
        /// Writes per-step state: the four current aero samples, then the recursive state of each
        /// free axle. The reader must see the same IsFree result for each axle, or the stream is
        /// misread.
        /// </summary>
        internal void SerializeVariables(SerializationWriter writer)
        {
            writer.Write(_aeroDampingInKg);
            writer.Write(_aeroLateralDampingInKg);
            writer.Write(_aeroLoadInKg);
            writer.Write(_aeroGroundLoadInKg);

            if (FrontAxle.IsFree)
            {
                FrontAxle.SerializeVariablesRec(writer);
            }
            if (RearAxle.IsFree)
            {
                RearAxle.SerializeVariablesRec(writer);
            }
        }

        /// <summary>
        /// Mirror of SerializeVariables, reading in the same order and under the same IsFree
        /// checks.
        /// </summary>
        internal void DeserializeVariables(SerializationReader reader)
        {
            _aeroDampingInKg = reader.ReadSingle();
            _aeroLateralDampingInKg = reader.ReadSingle();
            _aeroLoadInKg = reader.ReadSingle();
            _aeroGroundLoadInKg = reader.ReadSingle();

            if (FrontAxle.IsFree)
            {
                FrontAxle.DeserializeVariablesRec(reader);
            }
            if (RearAxle.IsFree)
            {
                RearAxle.DeserializeVariablesRec(reader);
            }
        }

        internal void PostDeserializeVariables()
        {
            if (FrontAxle.IsFree)
            {
                FrontAxle.PostDeserializeVariablesRec();
            }
            if (RearAxle.IsFree)
            {
                RearAxle.PostDeserializeVariablesRec();
            }
        }

        /// <summary>
        /// Writes the speed and the four aero samples ahead of the axle debug data.
        /// </summary>
        internal void SerializeDebug(SerializationWriter writer)
        {
            writer.Write(_dynamics.LongitudinalVelocity);
            writer.Write(_aeroDampingInKg);
            writer.Write(_aeroLateralDampingInKg);
            writer.Write(_aeroLoadInKg);
            writer.Write(_aeroGroundLoadInKg);

            if (FrontAxle.IsFree)
            {
                FrontAxle.SerializeDebugRec(writer);
            }
            if (RearAxle.IsFree)
            {
                RearAxle.SerializeDebugRec(writer);
            }
        }

        /// <summary>
        /// Reads and discards the five leading floats written by SerializeDebug so that the axle
        /// debug data lines up.
        /// </summary>
        internal void DeserializeDebug(SerializationReader reader)
        {
            reader.ReadSingle();
            reader.ReadSingle();
            reader.ReadSingle();
            reader.ReadSingle();
            reader.ReadSingle();

            if (FrontAxle.IsFree)
            {
                FrontAxle.DeserializeDebugRec(reader);
            }
            if (RearAxle.IsFree)
            {
                RearAxle.DeserializeDebugRec(reader);
            }
        }

        /// <summary>
        /// Direct array lookup by enum value; passing FourWheel.Count is out of range and throws.
        /// </summary>
        public Wheel GetWheel(FourWheel wheel)
        {
            return _wheelArray[(int)wheel];
        }

        /// <summary>
        /// Any value other than Front selects the rear wheel.
        /// </summary>
        public Wheel GetLeftWheel(FourWheelAxle axle)
        {
            return (axle == FourWheelAxle.Front) ? FrontLeftWheel : RearLeftWheel;
        }

        public Wheel GetRightWheel(FourWheelAxle axle)
        {
            return (axle == FourWheelAxle.Front) ? FrontRightWheel : RearRightWheel;
        }

        /// <summary>
        /// Any side other than Left selects the right wheel.
        /// </summary>
        public Wheel GetFrontWheel(AxleSide side)
        {
            return (side == AxleSide.Left) ? FrontLeftWheel : FrontRightWheel;
        }

        public Wheel GetRearWheel(AxleSide side)
        {
            return (side == AxleSide.Left) ? RearLeftWheel : RearRightWheel;
        }

        internal int GetWheelCount()
        {
            return 4;
        }

        /// <summary>
        /// Array.Clone makes a shallow copy: the caller gets a new array that holds the same Wheel
        /// objects.
        /// </summary>
        internal Wheel[] GetWheels()
        {
            return (Wheel[])_wheelArray.Clone();
        }

        /// <summary>
        /// Sums the per-axle counts over both axles.
        /// </summary>
        internal int GetWheelCountOnGround()
        {
            int result = 0;

            foreach (Axle axle in _axleArray)
            {
                result += axle.GetWheelCountOnGround();
            }

            return result;
        }

        /// <summary>
        /// Stops at the first axle that does not have all its wheels on the ground.
        /// </summary>
        internal bool AllWheelsOnGround()
        {
            foreach (Axle axle in _axleArray)
            {
                if (!axle.AllWheelsOnGround())
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns false as soon as any axle has a wheel on the ground.
        /// </summary>
        internal bool NoWheelOnGround()
        {
            foreach (Axle axle in _axleArray)
            {
                if (!axle.NoWheelOnGround())
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// An axle flagged as driven must be on the ground as a whole; any other axle is asked
        /// whether its own driven wheels are on the ground. The method fails on the first axle that
        /// fails its test.
        /// </summary>
        internal bool AllDrivenWheelsOnGround()
        {
            foreach (Axle axle in _axleArray)
            {
                if (axle.IsDriven)
                {
                    if (!axle.IsOnGround)
                    {
                        return false;
                    }
                }
                else if (!axle.AllDrivenWheelsOnGround())
                {
                    return false;
                }
            }

            return true;
        }

        internal int GetWheelCountFarFromGround()
        {
            int result = 0;

            foreach (Axle axle in _axleArray)
            {
                result += axle.GetWheelCountFarFromGround();
            }

            return result;
        }

        internal bool AllWheelsFarFromGround()
        {
            foreach (Axle axle in _axleArray)
            {
                if (!axle.AllWheelsFarFromGround())
                {
                    return false;
                }
            }

            return true;
        }

        internal bool NoWheelFarFromGround()
        {
            foreach (Axle axle in _axleArray)
            {
                if (!axle.NoWheelFarFromGround())
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sums the four wheel ground normals and normalizes the sum. Two normals of (0,1,0) and
        /// two of (0,0.8,0.6) sum to (0,3.6,1.2), which normalizes to about (0,0.949,0.316).
        /// Normals that cancel out return the zero vector unnormalized.
        /// </summary>
        internal Vector3 ComputeGroundNormal()
        {
            Vector3 result = Vector3.zero;

            foreach (Wheel wheel in _wheelArray)
            {
                result += wheel.Ground.normal;
            }

            if (result != Vector3.zero)
            {
                result.Normalize();
            }

            return result;
        }

        internal Axle GetAxle(FourWheelAxle axle)
        {
            return _axleArray[(int)axle];
        }

        internal Vector3 GetLocalEulerAngles(FourWheelAxle axle)
        {
            return (axle == FourWheelAxle.Front) ? FrontLocalEulerAngles : RearLocalEulerAngles;
        }

        /// <summary>
        /// Routes through the front or rear property, so that property's change check applies.
        /// </summary>
        internal void SetLocalEulerAngles(FourWheelAxle axle, Vector3 localEulerAngles)
        {
            if (axle == FourWheelAxle.Front)
            {
                FrontLocalEulerAngles = localEulerAngles;
            }
            else
            {
                RearLocalEulerAngles = localEulerAngles;
            }
        }

        /// <summary>
        /// Gives both axles the same ground plane and forced flag.
        /// </summary>
        internal void SetGround(Vector3 normal, float distance, bool isGroundForced = false)
        {
            FrontAxle.SetGround(normal, distance, isGroundForced);
            RearAxle.SetGround(normal, distance, isGroundForced);
        }

        internal void SetGround(Vector3 normal, Vector3 point, bool isGroundForced = false)
        {
            FrontAxle.SetGround(normal, point, isGroundForced);
            RearAxle.SetGround(normal, point, isGroundForced);
        }

        internal void UpdatePosition()
        {
            FrontAxle.UpdatePosition();
            RearAxle.UpdatePosition();
        }

        internal void UpdateRotation()
        {
            FrontAxle.UpdateRotation();
            RearAxle.UpdateRotation();
        }

        internal void UpdateTransform()
        {
            FrontAxle.UpdateTransform();
            RearAxle.UpdateTransform();
        }

        internal void UpdateGameObjectsTransform(AxleSide side)
        {
            FrontAxle.UpdateGameObjectsTransform(side);
            RearAxle.UpdateGameObjectsTransform(AxleSide.Count);
        }

        internal void SetAngularVelocity(float angularVelocity, bool isAngularVelocityLocked)
        {
            FrontAxle.SetAngularVelocity(angularVelocity, isAngularVelocityLocked);
            RearAxle.SetAngularVelocity(angularVelocity, isAngularVelocityLocked);
        }

        internal void SetSlipRatio(float slipRatio, bool isAngularVelocityLocked)
        {
            FrontAxle.SetSlipRatio(slipRatio, isAngularVelocityLocked);
            RearAxle.SetSlipRatio(slipRatio, isAngularVelocityLocked);
        }

        /// <summary>
        /// Also resamples the aero curves at 0 km/h, so the stored aero values match a vehicle at
        /// rest.
        /// </summary>
        internal void ClearVelocity()
        {
            FrontAxle.ClearVelocity();
            RearAxle.ClearVelocity();
            SetAeroFromCurves(0f);
        }

        /// <summary>
        /// Only the steering angles are refreshed here, from the current steering input.
        /// </summary>
        internal void PostSetLockedMotionRec()
        {
            UpdateSteeringAngles();
        }

        /// <summary>
        /// The ground is refreshed before copying only when the front axle's contact offset equals
        /// Wheel.MinContactNormalOffset. The body must also still be live, its data not extracted
        /// and the simplified simulation off. The method then copies velocities, delta angle,
        /// contact offset and slip ratio for each axle into the motion record.
        /// </summary>
        internal void SaveMotion(CarMotion motion)
        {
            Axle frontAxle = FrontAxle;
            Axle rearAxle = RearAxle;

            if (frontAxle.ContactNormalOffset == Wheel.MinContactNormalOffset && _dynamics != null && !_dynamics.IsDestroyed && !_dynamics.HasDataExtracted && !_dynamics.IsSimulationSimplified)
            {
                frontAxle.UpdateGround();
                rearAxle.UpdateGround();
            }

            motion.FrontAxleLateralVelocity = frontAxle.LateralVelocity;
            motion.FrontAxleLongitudinalVelocity = frontAxle.LongitudinalVelocity;
            motion.FrontAxleDeltaAngle = frontAxle.DeltaAngle;
            motion.FrontAxleContactNormalOffset = frontAxle.ContactNormalOffset;
            motion.FrontAxleSlipRatio = frontAxle.SlipRatio;
            motion.RearAxleLateralVelocity = rearAxle.LateralVelocity;
            motion.RearAxleLongitudinalVelocity = rearAxle.LongitudinalVelocity;
            motion.RearAxleDeltaAngle = rearAxle.DeltaAngle;
            motion.RearAxleContactNormalOffset = rearAxle.ContactNormalOffset;
            motion.RearAxleSlipRatio = rearAxle.SlipRatio;
        }

        /// <summary>
        /// The ground is refreshed first when effect events are pending, then the saved state is
        /// restored. Slipping coefficients and braking acceleration are set to zero instead of
        /// restored, and the slip ratio is applied locked.
        /// </summary>
        internal void SetMotion(CarMotion motion)
        {
            Axle frontAxle = FrontAxle;
            Axle rearAxle = RearAxle;

            if (_dynamics.HasToRaiseFxEvent)
            {
                frontAxle.UpdateGround();
                rearAxle.UpdateGround();
            }

            frontAxle.LateralVelocity = motion.FrontAxleLateralVelocity;
            frontAxle.LongitudinalVelocity = motion.FrontAxleLongitudinalVelocity;
            frontAxle.DeltaAngle = motion.FrontAxleDeltaAngle;
            frontAxle.ContactNormalOffset = motion.FrontAxleContactNormalOffset;
            frontAxle.LateralSlippingCoefficient = 0f;
            frontAxle.LongitudinalSlippingCoefficient = 0f;
            frontAxle.BrakingAcceleration = 0f;
            frontAxle.SetSlipRatio(motion.FrontAxleSlipRatio, true);

            rearAxle.LateralVelocity = motion.RearAxleLateralVelocity;
            rearAxle.LongitudinalVelocity = motion.RearAxleLongitudinalVelocity;
            rearAxle.DeltaAngle = motion.RearAxleDeltaAngle;
            rearAxle.ContactNormalOffset = motion.RearAxleContactNormalOffset;
            rearAxle.LateralSlippingCoefficient = 0f;
            rearAxle.LongitudinalSlippingCoefficient = 0f;
            rearAxle.BrakingAcceleration = 0f;
            rearAxle.SetSlipRatio(motion.RearAxleSlipRatio, true);
        }

        /// <summary>
        /// Steering is recomputed after the axles finish, so the wheel angles match the current
        /// steering input.
        /// </summary>
        internal void PostSetMotion()
        {
            FrontAxle.PostSetMotion();
            RearAxle.PostSetMotion();
            UpdateSteeringAngles();
        }

        /// <summary>
        /// Evaluates downforce at each given speed with the current scales, adding the ground part
        /// unconditionally and without the zero clamp used in simulation. For example, samples of
        /// 80 and 20 kg with scales 1 and 0.5 give 90. An empty input returns an empty array.
        /// </summary>
        internal float[] ComputeAeroLoadsInKg(float[] velocitiesInKmph)
        {
            float[] results = new float[velocitiesInKmph.Length];

            for (int i = 0; i < velocitiesInKmph.Length; i++)
            {
                float velocityInKmph = velocitiesInKmph[i];
                results[i] = _aeroLoadScale * GetAeroLoadInKgFromCurve(velocityInKmph) + _aeroGroundLoadScale * GetAeroGroundLoadInKgFromCurve(velocityInKmph);
            }

            return results;
        }

        private float GetAeroDampingInKgFromCurve(float velocityInKmph)
        {
            return _aeroDampingInKgCurve.Evaluate(velocityInKmph);
        }

        private float GetAeroLateralDampingInKgFromCurve(float velocityInKmph)
        {
            return _aeroLateralDampingInKgCurve.Evaluate(velocityInKmph);
        }

        private float GetAeroLoadInKgFromCurve(float velocityInKmph)
        {
            return _aeroLoadInKgCurve.Evaluate(velocityInKmph);
        }

        private float GetAeroGroundLoadInKgFromCurve(float velocityInKmph)
        {
            return _aeroGroundLoadInKgCurve.Evaluate(velocityInKmph);
        }

        /// <summary>
        /// Goes through the properties, so negative curve samples are stored as 0.
        /// </summary>
        private void SetAeroFromCurves(float velocityInKmph)
        {
            AeroDampingInKg = GetAeroDampingInKgFromCurve(velocityInKmph);
            AeroLateralDampingInKg = GetAeroLateralDampingInKgFromCurve(velocityInKmph);
            AeroLoadInKg = GetAeroLoadInKgFromCurve(velocityInKmph);
            AeroGroundLoadInKg = GetAeroGroundLoadInKgFromCurve(velocityInKmph);
        }

        /// <summary>
        /// Builds both axles' lateral friction constraints and solves them together through the
        /// body. If either constraint is null, nothing is applied to either axle.
        /// </summary>
        internal void SimulateLateralFriction(float deltaTime)
        {
            Axle frontAxle = FrontAxle;
            JointConstraint frontLateralConstraint = frontAxle.ComputeLateralFrictionConstraint();
            Axle rearAxle = RearAxle;
            JointConstraint rearLateralConstraint = rearAxle.ComputeLateralFrictionConstraint();

            if (frontLateralConstraint != null && rearLateralConstraint != null)
            {
                _dynamics.ComputeConstraints(frontLateralConstraint, rearLateralConstraint);
                frontAxle.ApplyLateralFrictionContraint(frontLateralConstraint, true, -1f, 1f);
                rearAxle.ApplyLateralFrictionContraint(rearLateralConstraint, true, -1f, -1f);
            }
        }

        /// <summary>
        /// Splits the weight magnitude by load distribution. A weight y of -11772 with distribution
        /// 0.55 gives 6474.6 at the front and 5297.4 at the rear. Each assignment also refreshes
        /// the summary figures.
        /// </summary>
        internal void UpdateSpringForceAtRest()
        {
            float gravityForce = Mathf.Abs(_dynamics.Weight.y);

            float frontGravityLoad = _loadDistribution;
            float frontGravityForce = gravityForce * frontGravityLoad;
            FrontAxleSpringForceAtRest = frontGravityForce;

            float rearGravityLoad = 1f - _loadDistribution;
            float rearGravityForce = gravityForce * rearGravityLoad;
            RearAxleSpringForceAtRest = rearGravityForce;
        }

        /// <summary>
        /// Replaces only the y component, keeping the body's x and z.
        /// </summary>
        private void UpdateLocalCenterOfMassY()
        {
            Vector3 localCenterOfMass = _dynamics.LocalCenterOfMass;
            localCenterOfMass.y = _centerOfMassLocalOffsetY;
            _dynamics.LocalCenterOfMass = localCenterOfMass;
        }

        /// <summary>
        /// Places the centre of mass between the axles by load share: front position 1.4, wheelbase
        /// 2.6 and distribution 0.55 give 1.4 - 2.6 × 0.45 = 0.23. A distribution of 1 puts it on
        /// the front axle and 0 on the rear.
        /// </summary>
        private void UpdateLocalCenterOfMassZ()
        {
            Vector3 localCenterOfMass = _dynamics.LocalCenterOfMass;
            localCenterOfMass.z = FrontAxleLocalPosition - _wheelBase * (1f - _loadDistribution);
            _dynamics.LocalCenterOfMass = localCenterOfMass;
        }

        private void UpdateWheelsLocalPosition()
        {
            Wheel frontLeftWheel = FrontLeftWheel;
            // Height is radius minus clearance, which gives back the hotspot height used in
            // Initialize: 0.33 - 0.28 = 0.05.
            Vector3 frontWheelLocalPosition = new Vector3(-FrontTrackWidth * 0.5f, frontLeftWheel.Radius - FrontAxle.GroundClearance, FrontAxleLocalPosition);
            frontLeftWheel.HotSpotLocalPosition = frontWheelLocalPosition;
            // The right wheel reuses the vector with x negated, which mirrors it across the
            // centreline.
            frontWheelLocalPosition.x = -frontWheelLocalPosition.x;
            FrontRightWheel.HotSpotLocalPosition = frontWheelLocalPosition;

            Wheel rearLeftWheel = RearLeftWheel;
            Vector3 rearWheelLocalPosition = new Vector3(-RearTrackWidth * 0.5f, rearLeftWheel.Radius - RearAxle.GroundClearance, RearAxleLocalPosition);
            rearLeftWheel.HotSpotLocalPosition = rearWheelLocalPosition;
            rearWheelLocalPosition.x = -rearWheelLocalPosition.x;
            RearRightWheel.HotSpotLocalPosition = rearWheelLocalPosition;
        }

        /// <summary>
        /// Gives the two front wheels different angles from one steering input, using half the
        /// front track over the wheelbase as k. With track 1.6, wheelbase 2.6 and input 0.2 rad, k
        /// is about 0.308 and tan is 0.2027. The left wheel gets atan(0.2027 / 0.9376) ≈ 0.213 and
        /// the right atan(0.2027 / 1.0624) ≈ 0.189, so a positive input turns the left wheel more.
        /// </summary>
        internal void UpdateSteeringAngles()
        {
            float inputSteeringAngle = _dynamics.SteeringControl.Angle;
            float trackWidth_over_wheelBase = 0.5f * FrontTrackWidth / _wheelBase;
            // With zero track width, k is 0 and both wheels take the raw input angle.
            if (trackWidth_over_wheelBase != 0f)
            {
                float tan_inputSteeringAngle = Mathf.Tan(inputSteeringAngle);
                float left_denominator = 1f - trackWidth_over_wheelBase * tan_inputSteeringAngle;
                float left_tan_new_steeringAngle = tan_inputSteeringAngle / left_denominator;
                FrontLeftWheelSteeringAngle = Mathf.Atan(left_tan_new_steeringAngle);

                float right_denominator = 1f + trackWidth_over_wheelBase * tan_inputSteeringAngle;
                float right_tan_new_steeringAngle = tan_inputSteeringAngle / right_denominator;
                FrontRightWheelSteeringAngle = Mathf.Atan(right_tan_new_steeringAngle);
            }
            else
            {
                FrontLeftWheelSteeringAngle = inputSteeringAngle;
                FrontRightWheelSteeringAngle = inputSteeringAngle;
            }

            // Both angles are pushed to the wheels only after both have been computed.
            FrontLeftWheel.SetSteeringAngle(FrontLeftWheelSteeringAngle);
            FrontRightWheel.SetSteeringAngle(FrontRightWheelSteeringAngle);
        }

        private void UpdateWheelsLocalEulerAngles()
        {
        }

        /// <summary>
        /// Totals each suspension figure as twice the front axle's value plus twice the rear's:
        /// bump damping of 3000 and 2500 gives 11000. Empty spring length is the mean of the two
        /// axles, so 0.30 and 0.32 give 0.31.
        /// </summary>
        private void UpdateUserData()
        {
            Axle frontAxle = FrontAxle;
            Axle rearAxle = RearAxle;
            _bumpDamping = 2f * frontAxle.BumpDamping + 2f * rearAxle.BumpDamping;
            _reboundDamping = 2f * frontAxle.ReboundDamping + 2f * rearAxle.ReboundDamping;
            _springStiffnessAtRest = 2f * frontAxle.SpringStiffnessAtRest + 2f * rearAxle.SpringStiffnessAtRest;
            _springEmptyLength = 0.5f * (frontAxle.SpringEmptyLength + rearAxle.SpringEmptyLength);
        }
    }
}
