/*
 * Simulates a two-wheeled vehicle on top of the shared Dynamics base: an engine, clutch and
 * gearbox drive the rear wheel of a TwoWheelElement whose front wheel is free. In each step, while
 * the vehicle is active and a wheel touches the ground, speed-keyed curves refresh the gyroscopic
 * effect, lean limits and rider offsets; the body's angular velocity is then rewritten toward an
 * empirical yaw and lean, the wheels are simulated, and lateral contact impulses act at each
 * grounded wheel. The engine is simulated in every step, whatever the ground state. After each
 * step a reused MotorCycleMotion snapshot is saved and validated, and the wheel and ground queries
 * are forwarded to the two-wheel element.
 */
using UnityEngine;
using Drasario.Common;
using Drasario.Serialization;

namespace Drasario.Vehicle
{
    public class MotorCycleDynamics : Dynamics
    {
        /// <summary>
        /// Owns both wheels; the ground state, contact axes, wheel base and rear-wheel lean used by
        /// the lean formulas all come from it.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        TwoWheelElement _twoWheelElement;

        /// <summary>
        /// Max position of the engine in the reverse state: [0, 1].
        /// </summary>
        [SerializeField]
        [HideInInspector]
        float _maxEnginePositionInReverseState;

        /// <summary>
        /// SimulateEmpirically maps the absolute speed between this threshold and the next one onto
        /// _blendingCoefficient's 0..1 range; negative values are raised to 0 by the property
        /// setter.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        float _velocityInKmphForBlendingCoefficientToZero;

        [SerializeField]
        [HideInInspector]
        float _velocityInKmphForBlendingCoefficientToOne;

        /// <summary>
        /// Recomputed each empirical step. At 0 the yaw rate is left as it is and the lean target
        /// comes only from steering geometry; at 1 the yaw rate is replaced by the gyroscopic
        /// target and the lean target comes only from the rider's lateral position.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        float _blendingCoefficient;

        /// <summary>
        /// Empirical formula: velocityInKmph -> gyroscopic effect.
        /// </summary>
        /// <seealso cref="SetGyroscopicEffectFromCurve"/>
        /// <seealso cref="SimulateEmpirically"/>
        internal AnimationCurve _gyroscopicEffectCurve;

        /// <summary>
        /// The 5 set in the constructor holds only until the first empirical step replaces it with
        /// the curve value.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        float _gyroscopicEffect;

        /// <summary>
        /// Empirical formula: velocityInKmph -> maxLateralLeanVelocity.
        /// </summary>
        /// <seealso cref="SetMaxLateralLeanVelocityFromCurve"/>
        /// <seealso cref="SimulateEmpirically"/>
        internal AnimationCurve _maxLateralLeanVelocityCurve;

        [SerializeField]
        [HideInInspector]
        float _maxLateralLeanVelocity;

        /// <summary>
        /// x is rewritten from the steering control position each empirical step; z picks the
        /// lie-down or sit-up rider offset in UpdateRiderLocalOffset.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        Vector3 _riderLocalPosition;

        /// <summary>
        /// Empirical formula: velocityInKmph -> maxRiderLieDownOffset.
        /// </summary>
        /// <seealso cref="SetMaxRiderLieDownOffsetFromCurve"/>
        /// <seealso cref="UpdateRiderLocalOffset"/>
        /// <seealso cref="SimulateEmpirically"/>
        internal AnimationCurve _maxRiderLieDownOffsetCurve;

        [SerializeField]
        [HideInInspector]
        float _maxRiderLieDownOffset;

        /// <summary>
        /// Empirical formula: velocityInKmph -> maxRiderSitUpOffset.
        /// </summary>
        /// <seealso cref="SetMaxRiderSitUpOffsetFromCurve"/>
        /// <seealso cref="UpdateRiderLocalOffset"/>
        /// <seealso cref="SimulateEmpirically"/>
        internal AnimationCurve _maxRiderSitUpOffsetCurve;

        [SerializeField]
        [HideInInspector]
        float _maxRiderSitUpOffset;

        /// <summary>
        /// UpdateRiderLocalOffset rewrites this each empirical step with x and y at 0.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        Vector3 _riderLocalOffset;

        /// <summary>
        /// Empirical formula: velocityInKmph -> maxLateralLeanAngle.
        /// </summary>
        /// <seealso cref="SetMaxLateralLeanAngleFromCurve"/>
        /// <seealso cref="SimulateEmpirically"/>
        internal AnimationCurve _maxLateralLeanAngleCurve;

        [SerializeField]
        [HideInInspector]
        float _maxLateralLeanAngle;

        /// <summary>
        /// Multiplies the wheel's spring force at rest to cap the lateral contact impulse for the
        /// front wheel in each step; 100 by default.
        /// </summary>
        internal float _frontFriction;

        internal float _rearFriction;

        /// <summary>
        /// A single snapshot filled by PostSimulate after each step and returned by Motion, so
        /// anyone holding it sees it change from step to step.
        /// </summary>
        MotorCycleMotion _motion = new MotorCycleMotion();

        #region Constructor

        internal MotorCycleDynamics() : base()
        {
            // sub-constructors

            _engine = new Engine(this);
            _clutch = new Clutch(this);
            _gearBox = new GearBox(this);
            _twoWheelElement = new TwoWheelElement(this);

            // construction

            _maxEnginePositionInReverseState = 0.1f;

            // The blending thresholds are in km/h, as are the curve keys below, which are set at 0
            // and 300.
            _velocityInKmphForBlendingCoefficientToZero = 10f;
            _velocityInKmphForBlendingCoefficientToOne = 50f;
            _blendingCoefficient = 0f;
            _gyroscopicEffectCurve = new AnimationCurve();
            // Evaluates to 15 at standstill and 30 at 300 km/h; Unity curves hold the end value by
            // default beyond the last key, so faster speeds also give 30.
            _gyroscopicEffectCurve.AddKey(0f, 15f);
            _gyroscopicEffectCurve.AddKey(300f, 30f);
            _gyroscopicEffect = 5f;
            _maxLateralLeanVelocityCurve = new AnimationCurve();
            _maxLateralLeanVelocityCurve.AddKey(0f, 4f);
            _maxLateralLeanVelocityCurve.AddKey(300f, 8f);
            _maxLateralLeanVelocity = 2f;

            _riderLocalPosition = Vector3.zero;
            _maxRiderLieDownOffsetCurve = new AnimationCurve();
            // A curve with one key evaluates to that key's 0.5 at every speed, so the lie-down and
            // sit-up limits stay constant until more keys are added.
            _maxRiderLieDownOffsetCurve.AddKey(0f, 0.5f);
            _maxRiderLieDownOffset = 0.5f;
            _maxRiderSitUpOffsetCurve = new AnimationCurve();
            _maxRiderSitUpOffsetCurve.AddKey(0f, 0.5f);
            _maxRiderSitUpOffset = 0.5f;
            _riderLocalOffset = Vector3.zero;
            _maxLateralLeanAngleCurve = new AnimationCurve();
            // Lean-angle limit in radians, rising from Constants.Pi_4 at standstill to
            // Constants.Pi_2 at 300 km/h.
            _maxLateralLeanAngleCurve.AddKey(0f, Constants.Pi_4);
            _maxLateralLeanAngleCurve.AddKey(300f, Constants.Pi_2);
            _maxLateralLeanAngle = Constants.Pi_4;

            _frontFriction = 100f;
            _rearFriction = 100f;

            // connection

            _gearBox.Connect();
            // Connected once every part exists, in the order gearbox, clutch, engine; Reset
            // repeats the same order.
            _clutch.Connect();
            _engine.Connect();
        }

        #endregion Constructor

        #region Properties

        public override bool IsOnGround
        {
            get { return _twoWheelElement.IsOnGround; }
        }

        public override bool IsOnAir
        {
            get { return _twoWheelElement.IsOnAir; }
        }

        public bool IsAutoFallDisabled
        {
            get { return _flags.GetBit((int)MotorCycleDynamicFlag.AutoFallDisabled); }
            private set { _flags.SetBit((int)MotorCycleDynamicFlag.AutoFallDisabled, value); }
        }

        public bool IsFallDisabled
        {
            get { return _flags.GetBit((int)MotorCycleDynamicFlag.FallDisabled); }
            set { _flags.SetBit((int)MotorCycleDynamicFlag.FallDisabled, value); }
        }

        public float MaxEnginePositionInReverseState
        {
            get { return _maxEnginePositionInReverseState; }
            // Clamped to 0..1, so 1.5 is stored as 1.
            internal set { _maxEnginePositionInReverseState = Mathf.Clamp01(value); }
        }

        public float VelocityInKmphForBlendingCoefficientToZero
        {
            get { return _velocityInKmphForBlendingCoefficientToZero; }
            internal set { _velocityInKmphForBlendingCoefficientToZero = Mathf.Max(0f, value); }
        }

        public float VelocityInKmphForBlendingCoefficientToOne
        {
            get { return _velocityInKmphForBlendingCoefficientToOne; }
            internal set { _velocityInKmphForBlendingCoefficientToOne = Mathf.Max(0f, value); }
        }

        public float BlendingCoefficient
        {
            get { return _blendingCoefficient; }
        }

        public float GyroscopicEffect
        {
            get { return _gyroscopicEffect; }
            // A negative curve value is stored as 0, and a value of 0 makes
            // ReviseAngularVelocityEmpirically skip the yaw revision.
            internal set { _gyroscopicEffect = Mathf.Max(0f, value); }
        }

        public float MaxLateralLeanVelocity
        {
            get { return _maxLateralLeanVelocity; }
            internal set { _maxLateralLeanVelocity = Mathf.Max(0f, value); }
        }

        public Vector3 RiderLocalPosition
        {
            get { return _riderLocalPosition; }
            internal set { _riderLocalPosition = value; }
        }

        public float RiderLateralPosition
        {
            get { return _riderLocalPosition.x; }
            // Writes only x; SimulateEmpirically sets it from the steering control position, and
            // the lean target multiplies it by the max lean angle.
            internal set { _riderLocalPosition.x = value; }
        }

        public float RiderLongitudinalPosition
        {
            get { return _riderLocalPosition.z; }
            // UpdateRiderLocalOffset reads this z: a positive value selects the lie-down limit, a
            // negative one the sit-up limit, and 0 gives no offset.
            internal set { _riderLocalPosition.z = value; }
        }

        public float MaxRiderLieDownOffset
        {
            get { return _maxRiderLieDownOffset; }
            internal set { _maxRiderLieDownOffset = Mathf.Clamp01(value); }
        }

        public float MaxRiderSitUpOffset
        {
            get { return _maxRiderSitUpOffset; }
            internal set { _maxRiderSitUpOffset = Mathf.Clamp01(value); }
        }

        public Vector3 RiderLocalOffset
        {
            get { return _riderLocalOffset; }
            internal set { _riderLocalOffset = value; }
        }

        public float MaxLateralLeanAngle
        {
            get { return _maxLateralLeanAngle; }
            // Clamped to at least 0; a value of 0 leaves the revised longitudinal angular velocity
            // at 0.
            internal set { _maxLateralLeanAngle = Mathf.Max(0f, value); }
        }

        public override BaseMotion Motion
        {
            get { return _motion; }
        }

        #endregion Properties

        #region Serialization

        /// <summary>
        /// The base class writes the drive train down to the driven rear wheel; the free front
        /// wheel follows it.
        /// </summary>
        protected override void SerializeDescription(SerializationWriter writer)
        {
            base.SerializeDescription(writer);
            // The front wheel comes right after the base description; the three read paths below
            // read it in the same position, so all four methods must keep this order.
            _twoWheelElement.FrontWheel.SerializeDescriptionRec(writer);
        }

        protected override void DeserializeDescription(SerializationReader reader)
        {
            base.DeserializeDescription(reader);
            _twoWheelElement.FrontWheel.DeserializeDescriptionRec(reader);
        }

        protected override void DeserializeOutdatedDescription(SerializationReader reader)
        {
            base.DeserializeOutdatedDescription(reader);
            _twoWheelElement.FrontWheel.DeserializeOutdatedDescriptionRec(reader);
        }

        public override void PostDeserializeDescription()
        {
            base.PostDeserializeDescription();
            _twoWheelElement.FrontWheel.PostDeserializeDescriptionRec();
        }

        #endregion Serialization

        #region Non-public methods related to MonoBehaviour

        internal override void Reset()
        {
            base.Reset();

            // base.Reset makes a new engine, clutch and gearbox, connected here as in the
            // constructor; the gearbox drives the rear wheel. The start context and the collider
            // are the parts the base class runs.
            _startContext = new StartContext(this);
            _collider = new CarCollider(this);
            _gearBox.Connect();
            _clutch.Connect();
            _engine.Connect();
            _twoWheelElement.RearWheel.SetInputShaft(_gearBox.OutputShaft);
        }

        // Use this for initialization
        public override void Initialize(bool isColliderSimplified)
        {
            base.Initialize(isColliderSimplified);

            _twoWheelElement.Initialize();

            // When the collider fails to initialize, _localBounds keeps its previous value.
            if (_collider.TryInitialize(isColliderSimplified))
            {
                _localBounds = _collider.LocalBounds;
            }
        }

        protected override void _Start()
        {
            base._Start();

            _engine.StartRec();
            _twoWheelElement.Start();
        }

        protected override void PreSimulate(float deltaTime)
        {
            base.PreSimulate(deltaTime);

            _engine.PreSimulate(deltaTime);
            _twoWheelElement.PreSimulate(deltaTime);
        }

        protected override void PostSimulate(float deltaTime)
        {
            base.PostSimulate(deltaTime);

            // As for the car: the motion snapshot follows every step, and it is valid while its
            // values are.
            SaveMotion(_motion);
            IsMotionValid = _motion.IsValid();
        }

        #endregion Non-public methods related to MonoBehaviour

        #region Non-public methods

        protected override void SimulateStep(float deltaTime)
        {
            base.SimulateStep(deltaTime);

            // Read once, so both guarded blocks use the same ground state even though the wheels
            // are simulated between them.
            bool noWheelOnGround = NoWheelOnGround();

            // simulation

            if (!IsDeactivated && !noWheelOnGround)
            {
                // The empirical revision rewrites AngularVelocity before the wheels are simulated
                // in the same step.
                SimulateEmpirically();

                _twoWheelElement.Simulate(deltaTime);
            }

            // Outside the guards, so the engine keeps advancing while deactivated or with no wheel
            // on the ground.
            _engine.Simulate(deltaTime);

            // application of wheel contact impulse

            if (!IsDeactivated && !noWheelOnGround)
            {
                ApplyWheelsContactImpulse(deltaTime);
            }
        }

        void SimulateEmpirically()
        {
            // Absolute speed, so reversing blends like driving forward; converted from m/s because
            // every curve and threshold is keyed in km/h.
            float velocityInKmph = Mathf.Abs(LongitudinalVelocity) * Constants.MpsToKmph;

            _blendingCoefficient = Utils.ClampedIntervalLerp(
                velocityInKmph,
                _velocityInKmphForBlendingCoefficientToZero,
                _velocityInKmphForBlendingCoefficientToOne,
                0f, 1f);

            // Refreshes the five limits for the current speed before UpdateRiderLocalOffset and
            // ReviseAngularVelocityEmpirically use them below.
            SetGyroscopicEffectFromCurve(velocityInKmph);
            SetMaxLateralLeanVelocityFromCurve(velocityInKmph);
            SetMaxRiderLieDownOffsetFromCurve(velocityInKmph);
            SetMaxRiderSitUpOffsetFromCurve(velocityInKmph);
            SetMaxLateralLeanAngleFromCurve(velocityInKmph);

            // The steering control position becomes the rider's lateral position, which sets the
            // lean target as the blending coefficient approaches 1.
            RiderLateralPosition = _steeringControl.Position;

            UpdateRiderLocalOffset();
            ReviseAngularVelocityEmpirically();
        }

        void ApplyWheelsContactImpulse(float deltaTime)
        {
            // Built only for a wheel on the ground; null marks a wheel without contact and skips
            // it in both the compute and apply stages.
            JointConstraint frontWheelJointConstraint = null;
            if (_twoWheelElement.IsFrontWheelOnGround)
            {
                frontWheelJointConstraint = new JointConstraint();
                Wheel wheel = _twoWheelElement.FrontWheel;

                frontWheelJointConstraint.FirstAnchor = GetVector(wheel.ContactLocalAnchor);
                frontWheelJointConstraint.Vector = GetVector(wheel.ContactLocalLateral);
                Vector3 velocity = GetVelocityAtAnchor(frontWheelJointConstraint.FirstAnchor);
                // The offset is the negated component of the contact-point velocity along the
                // wheel's lateral axis, e.g. 0.4 m/s sideways gives -0.4.
                frontWheelJointConstraint.VelocityOffset = -Vector3Extensions.DotProduct(velocity, frontWheelJointConstraint.Vector);
                // The cap scales with friction, wheel load and step length: 100 times the spring
                // force at rest times deltaTime, so halving deltaTime halves the cap.
                frontWheelJointConstraint.MaxImpulse = _frontFriction * wheel.SpringForceAtRest * deltaTime;
            }

            JointConstraint rearWheelJointConstraint = null;
            if (_twoWheelElement.IsRearWheelOnGround)
            {
                rearWheelJointConstraint = new JointConstraint();
                Wheel wheel = _twoWheelElement.RearWheel;

                rearWheelJointConstraint.FirstAnchor = GetVector(wheel.ContactLocalAnchor);
                rearWheelJointConstraint.Vector = GetVector(wheel.ContactLocalLateral);
                Vector3 velocity = GetVelocityAtAnchor(rearWheelJointConstraint.FirstAnchor);
                rearWheelJointConstraint.VelocityOffset = -Vector3Extensions.DotProduct(velocity, rearWheelJointConstraint.Vector);
                rearWheelJointConstraint.MaxImpulse = _rearFriction * wheel.SpringForceAtRest * deltaTime;
            }

            // The constraints are solved together when both wheels touch, then applied.
            if (frontWheelJointConstraint != null && rearWheelJointConstraint != null)
            {
                ComputeConstraints(frontWheelJointConstraint, rearWheelJointConstraint);
            }
            else if (frontWheelJointConstraint != null)
            {
                ComputeConstraint(frontWheelJointConstraint);
            }
            else if (rearWheelJointConstraint != null)
            {
                ComputeConstraint(rearWheelJointConstraint);
            }

            // Each grounded wheel's constraint is applied, whichever of the three compute paths
            // ran.
            if (frontWheelJointConstraint != null)
            {
                ApplyConstraint(frontWheelJointConstraint, true, -1f, 1f);
            }

            if (rearWheelJointConstraint != null)
            {
                ApplyConstraint(rearWheelJointConstraint, true, -1f, 1f);
            }
        }

        internal float GetGyroscopicEffectFromCurve(float velocityInKmph)
        {
            // Unity AnimationCurve evaluation; with the default wrap mode, speeds outside the
            // keyed range take the nearest end value.
            return _gyroscopicEffectCurve.Evaluate(velocityInKmph);
        }

        internal void SetGyroscopicEffectFromCurve(float velocityInKmph)
        {
            GyroscopicEffect = GetGyroscopicEffectFromCurve(velocityInKmph);
        }

        internal float GetMaxLateralLeanVelocityFromCurve(float velocityInKmph)
        {
            return _maxLateralLeanVelocityCurve.Evaluate(velocityInKmph);
        }

        internal void SetMaxLateralLeanVelocityFromCurve(float velocityInKmph)
        {
            MaxLateralLeanVelocity = GetMaxLateralLeanVelocityFromCurve(velocityInKmph);
        }

        /// <summary>
        /// Revise angular velocity empirically
        /// </summary>
        void ReviseAngularVelocityEmpirically()
        {
            // Works on a local copy and writes AngularVelocity back once at the end.
            Vector3 angularVelocity = AngularVelocity;

            // If _gyroscopicEffect is positive then revise

            if (_gyroscopicEffect > 0f)
            {
                // Only the component along the contact normal changes: it moves from its current
                // value toward the gyroscopic effect times the yaw rate implied by the rear
                // wheel's lean.
                Vector3 normalAxis = GetVector(_twoWheelElement.ContactLocalNormal);
                float normalAngularVelocity = Vector3Extensions.DotProduct(angularVelocity, normalAxis);
                float revisedNormalAngularVelocity = _gyroscopicEffect * GetNormalAngularVelocityFromLateralLeanAngle();

                // The move is scaled by the blending coefficient, e.g. current 0.2, target 0.6 and
                // coefficient 0.5 give 0.4.
                angularVelocity += _blendingCoefficient * normalAxis * (revisedNormalAngularVelocity - normalAngularVelocity);
            }

            // If _maxLateralLeanAngle is non-zero then revise

            float revisedLateralLeanAngle = (1f - _blendingCoefficient) * GetLateralLeanAngleFromSteeringAngle() +
                _blendingCoefficient * _riderLocalPosition.x * _maxLateralLeanAngle;

            // The target lean blends the steering-derived lean, weighted 1 - b, with the rider's
            // lateral position times the max lean angle, weighted b, and is then clamped to plus
            // or minus the max; e.g. b = 1, rider at 0.5 and max Constants.Pi_4 give half of
            // Constants.Pi_4.
            revisedLateralLeanAngle = Mathf.Clamp(revisedLateralLeanAngle, -_maxLateralLeanAngle, _maxLateralLeanAngle);

            // Stays 0 when the max lean angle is 0, which removes all rotation about the
            // longitudinal axis.
            float revisedLongitudinalAngularVelocity = 0f;

            if (_maxLateralLeanAngle != 0f)
            {
                // Floor on the current lean in the gain: below 0.5 rad the gain is 0.5 divided by
                // the max lean angle, and above it the gain grows with the lean, so corrections
                // strengthen as the bike leans further.
                const float minAngleFactorOnConvergenceRate = 0.5f;

                // The lean error times that gain is mapped from the plus-or-minus max lean angle
                // range onto the plus-or-minus max lean velocity range and negated; e.g. max lean
                // 0.785 rad, current lean 0.2 and target 0.5 give 0.3 × 0.5 / 0.785 ≈ 0.19 as the
                // mapped input.
                revisedLongitudinalAngularVelocity = -Utils.ClampedIntervalLerp((revisedLateralLeanAngle - _twoWheelElement.RearWheel.LateralLeanAngle)
                    * (Mathf.Max(Mathf.Abs(_twoWheelElement.RearWheel.LateralLeanAngle), minAngleFactorOnConvergenceRate) / _maxLateralLeanAngle),
                    -_maxLateralLeanAngle, _maxLateralLeanAngle,
                    -_maxLateralLeanVelocity, _maxLateralLeanVelocity);
            }

            // The longitudinal component is replaced outright rather than blended: the old
            // component is subtracted and the revised one added.
            Vector3 longitudinalAxis = GetVector(_twoWheelElement.ContactLocalLongitudinal);
            float oldLongitudinalAngularVelocity = Vector3Extensions.DotProduct(angularVelocity, longitudinalAxis);
            angularVelocity += longitudinalAxis * (revisedLongitudinalAngularVelocity - oldLongitudinalAngularVelocity);

            AngularVelocity = angularVelocity;
        }

        internal float GetMaxRiderLieDownOffsetFromCurve(float velocityInKmph)
        {
            return _maxRiderLieDownOffsetCurve.Evaluate(velocityInKmph);
        }

        internal void SetMaxRiderLieDownOffsetFromCurve(float velocityInKmph)
        {
            MaxRiderLieDownOffset = GetMaxRiderLieDownOffsetFromCurve(velocityInKmph);
        }

        internal float GetMaxRiderSitUpOffsetFromCurve(float velocityInKmph)
        {
            return _maxRiderSitUpOffsetCurve.Evaluate(velocityInKmph);
        }

        internal void SetMaxRiderSitUpOffsetFromCurve(float velocityInKmph)
        {
            MaxRiderSitUpOffset = GetMaxRiderSitUpOffsetFromCurve(velocityInKmph);
        }

        internal float GetMaxLateralLeanAngleFromCurve(float velocityInKmph)
        {
            return _maxLateralLeanAngleCurve.Evaluate(velocityInKmph);
        }

        internal void SetMaxLateralLeanAngleFromCurve(float velocityInKmph)
        {
            MaxLateralLeanAngle = GetMaxLateralLeanAngleFromCurve(velocityInKmph);
        }

        float GetNormalAngularVelocityFromLateralLeanAngle()
        {
            float curvatureRadius = GetCurvatureRadiusFromLateralLeanAngle();
            // float.MaxValue is the radius helper's upright sentinel; it yields zero yaw rather
            // than dividing by it.
            if (curvatureRadius == float.MaxValue)
            {
                return 0f;
            }

            float longitudinalVelocity = LongitudinalVelocity;
            if (Mathf.Abs(curvatureRadius) > Mathf.Epsilon)
            {
                // Yaw rate is speed over radius with the sign flipped, e.g. 10 m/s on a radius of
                // -20 m gives 0.5.
                return -longitudinalVelocity / curvatureRadius;
            }

            return 0f;
        }

        float GetCurvatureRadiusFromLateralLeanAngle()
        {
            float lateralLeanAngle = _twoWheelElement.RearWheel.LateralLeanAngle;

            // Solves tan(lean) = v² / (G·R) for R = -v²·cos(lean) / (G·sin(lean)), negative for a
            // positive lean while moving; an upright rear wheel, where sin(lean) is near zero,
            // returns float.MaxValue.
            float denominator = Constants.G * Mathf.Sin(lateralLeanAngle);
            if (Mathf.Abs(denominator) > Mathf.Epsilon)
            {
                return -LongitudinalVelocity.Square() * Mathf.Cos(lateralLeanAngle) / denominator;
            }

            return float.MaxValue;
        }

        float GetCurvatureRadiusFromSteeringAngle()
        {
            // Radius is wheel base over tan(steer), e.g. a 1.4 m wheel base at 0.1 rad gives about
            // 14 m; straight steering returns float.MaxValue.
            float tangent = Mathf.Tan(_steeringControl.Angle);
            if (Mathf.Abs(tangent) > Mathf.Epsilon)
            {
                return _twoWheelElement.WheelBase / tangent;
            }

            return float.MaxValue;
        }

        float GetSteeringAngleFromLateralLeanAngle()
        {
            float curvatureRadius = GetCurvatureRadiusFromLateralLeanAngle();

            if (Mathf.Abs(curvatureRadius) > Mathf.Epsilon)
            {
                return Mathf.Clamp(Mathf.Atan(_twoWheelElement.WheelBase / curvatureRadius), -Constants.Pi_4, Constants.Pi_4);
            }

            return 0f;
        }

        float GetLateralLeanAngleFromSteeringAngle()
        {
            float curvatureRadius = GetCurvatureRadiusFromSteeringAngle();

            // With straight steering R is float.MaxValue, so the atan term below becomes
            // effectively 0 and only the lateral-velocity term remains.
            float denominator = Constants.G * curvatureRadius;
            if (Mathf.Abs(denominator) <= Mathf.Epsilon)
            {
                return 0f;
            }

            // This is the angle on axis of instantaneous curvature at the center of mass
            float result = 0.7f * Mathf.Atan(LongitudinalVelocity.Square() / denominator);

            // This is an empirical amplitude to eliminate the lateral velocity
            float lateralVelocityRetention = 0.05f;

            // Subtracts 0.05 times the rear wheel's lateral velocity, e.g. 2 m/s sideways lowers
            // the lean by 0.1 rad.
            return result - lateralVelocityRetention * _twoWheelElement.RearWheel.LateralVelocity;
        }

        void UpdateRiderLocalOffset()
        {
            // The offset acts only along z; x and y are set to 0.
            float maxLongitudinalRiderLocalOffset = 0f;

            float longitudinalPosition = RiderLongitudinalPosition;
            if (longitudinalPosition > 0f)
            {
                // If the rider lies down (or out) and releases accelerator, its position will be back
                if (!_engine.IsActive)
                {
                    longitudinalPosition = 0f;
                }

                // Position times the lie-down limit, e.g. 0.8 with a limit of 0.5 gives 0.4
                // forward.
                maxLongitudinalRiderLocalOffset = longitudinalPosition * _maxRiderLieDownOffset;
            }
            else if (longitudinalPosition < 0f)
            {
                // Scaled by brake input: a rider at -1 with braking 0.5 and a limit of 0.5 gives
                // -0.25, and no braking gives 0.
                longitudinalPosition *= _brakingControl.Position;

                maxLongitudinalRiderLocalOffset = longitudinalPosition * _maxRiderSitUpOffset;
            }

            _riderLocalOffset.Set(0f, 0f, maxLongitudinalRiderLocalOffset);
        }

        void UpdateSteeringPosition()
        {
            Vector3 handleLocalPosition = new Vector3(0f, 0f, _twoWheelElement.FrontWheelLocalPosition);
            Vector3 localVelocity = GetLocalVelocityAtLocalAnchor(handleLocalPosition);

            float angle = Mathf.Abs(localVelocity.x) > 0.001f ? Mathf.Tan(localVelocity.z / localVelocity.x) : 0f;
            _steeringControl.UpdatePositionFromAngle(angle);
        }
        #endregion Non-public methods

        #region Public methods

        internal override void UpdateTransform()
        {
            base.UpdateTransform();

            // The wheels follow the body, as the car's do.
            foreach (Wheel wheel in _twoWheelElement._wheelArray)
            {
                wheel.UpdateTransform();
            }
        }

        internal override BaseMotion CreateMotionInstance()
        {
            return new MotorCycleMotion();
        }

        internal override BaseMotion SaveMotion()
        {
            // Fills a fresh snapshot, unlike PostSimulate, which reuses _motion, so the returned
            // object is not changed by later steps.
            var motion = new MotorCycleMotion();
            SaveMotion(motion);

            return motion;
        }

        public override int GetWheelCount()
        {
            return _twoWheelElement.GetWheelCount();
        }

        public override Wheel[] GetWheels()
        {
            // Returns the element's own array rather than a copy, so callers share the same wheel
            // references the simulation uses.
            return _twoWheelElement._wheelArray;
        }

        public override int GetWheelCountOnGround()
        {
            return _twoWheelElement.GetWheelCountOnGround();
        }

        public override bool AllWheelsOnGround()
        {
            return _twoWheelElement.AllWheelsOnGround();
        }

        public override bool NoWheelOnGround()
        {
            return _twoWheelElement.NoWheelOnGround();
        }

        public override bool AllDrivenWheelsOnGround()
        {
            return _twoWheelElement.AllDrivenWheelsOnGround();
        }

        public override int GetWheelCountFarFromGround()
        {
            return _twoWheelElement.GetWheelCountFarFromGround();
        }

        public override bool AllWheelsFarFromGround()
        {
            return _twoWheelElement.AllWheelsFarFromGround();
        }

        public override bool NoWheelFarFromGround()
        {
            return _twoWheelElement.NoWheelFarFromGround();
        }

        #endregion Public methods

        #region Debug

        internal override void ForceWheelsAtRest(bool areWheelsForcedAtRest)
        {
            base.ForceWheelsAtRest(areWheelsForcedAtRest);
        }

        internal override void ForceWheelsAtClampedLowerStop(bool areWheelsForcedAtClampedLowerStop)
        {
            base.ForceWheelsAtClampedLowerStop(areWheelsForcedAtClampedLowerStop);
        }

        internal override void ForceWheelsAtUpperStop(bool areWheelsForcedAtUpperStop)
        {
            base.ForceWheelsAtUpperStop(areWheelsForcedAtUpperStop);
        }

        #endregion Debug
    }

    /// <summary>
    /// The motorcycle's motion: the world-space motion of the base class.
    /// </summary>
    public class MotorCycleMotion : BaseMotion
    {
        /// <summary>
        /// Builds a new MotorCycleMotion and fills it from this one through Set.
        /// </summary>
        internal override BaseMotion Clone()
        {
            MotorCycleMotion motion = new MotorCycleMotion();
            motion.Set(this);
            return motion;
        }
    }
}
