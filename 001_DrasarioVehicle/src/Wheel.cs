/*
 * Models one wheel of a vehicle body. Each step it probes the ground under the tyre, places the
 * wheel along its own up axis between a lower and an upper stop, and pushes the body with a
 * spring-and-damper impulse along the contact normal. PreSimulate runs UpdatePositionFromGround
 * before the base step. That sets the contact offset, stop flags, load and contact frame, which
 * ApplySuspensionImpulse later reads from Simulate, so the ground update must come first each
 * step. The spring follows a progressive curve whose zero-force length is recomputed whenever its
 * inputs change, and that length also limits how far the wheel may hang. Position flags share one
 * bit set, and description and variable state are written and read back in fixed, matching orders.
 */
using System;
using Drasario.Common;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Vehicle
{
    public sealed class Wheel : Hub
    {
        /// <summary>
        /// Floor for the contact offset, and also the marker for no usable contact. StartRec and a
        /// ground facing away from the wheel both leave the offset at exactly this value, which
        /// IsContactPositionValid compares against.
        /// </summary>
        internal static readonly float MinContactNormalOffset = -100f;

        /// <summary>
        /// Gap between the clamped wheel offset and the ground offset at or above which
        /// IsFarFromGround is set. Example: wheel held at -0.2 with ground at -0.45 gives 0.25, so
        /// the wheel counts as far and LoadImpulse becomes zero.
        /// </summary>
        internal static readonly float GroundThreshold = 0.2f;

        /// <summary>
        /// Probe ray pointing straight down in world space; TryUpdateGround moves only its origin
        /// for each query.
        /// </summary>
        private Ray _ray = new Ray(Vector3.zero, -Vector3.up);

        /// <summary>
        /// Result of the last probe, overwritten by every raycast, hit or miss.
        /// </summary>
        private RaycastHit _hitInfo;

        /// <summary>
        /// Ground plane under the wheel. It keeps its previous value when a probe misses and is not
        /// probed at all while IsGroundForced is set.
        /// </summary>
        private Plane _ground;

        /// <summary>
        /// Written only when the hit collider is a MeshCollider and the body has a material lookup;
        /// any other hit leaves the previous value in place.
        /// </summary>
        private MaterialData _groundMaterialData;

        private Transform _hotspot;

        private Transform _transform;

        /// <summary>
        /// Child named Stator below the wheel transform; it is shifted down when the wheel goes
        /// past the upper stop.
        /// </summary>
        private Transform _statorTransform;

        /// <summary>
        /// Child named Rotor under the stator, spun about its local x axis by the wheel angle.
        /// </summary>
        private Transform _rotorTransform;

        private float _groundClearance;

        /// <summary>
        /// World frame of the wheel. UpdatePosition fills its position and UpdateRotation its
        /// rotation, and its axes become Lateral, Normal and Longitudinal.
        /// </summary>
        private Matrix4x4 _localToWorld = Matrix4x4.identity;

        /// <summary>
        /// Offset from the hotspot in body space; only its y part is ever set, to the normal
        /// offset.
        /// </summary>
        private Vector3 _localPosition = Vector3.zero;

        /// <summary>
        /// Steering rotation relative to the body, about the body's up axis.
        /// </summary>
        private Quaternion _localRotation = Quaternion.identity;

        private float _lateralLeanAngle;

        private float _bumpDamping;

        private float _reboundDamping;

        /// <summary>
        /// Body speed at the contact along the contact normal, scaled by the normal cosine.
        /// Negative values mean compression and select bump damping.
        /// </summary>
        private float _damperVelocity;

        /// <summary>
        /// Both limits start unbounded, so the damper is unclamped until a description sets them.
        /// </summary>
        private float _maxDamperForce = float.MaxValue;

        private float _maxDamperVelocity = float.MaxValue;

        private float _springForceAtRest;

        private float _springStiffnessBias;

        private float _springStiffnessAtRest;

        /// <summary>
        /// Suspension offset at which the spring force is zero. It is negative for a positive rest
        /// force and is also the lowest offset the wheel may hang at.
        /// </summary>
        private float _springEmptyLength;

        private float _lowerStop;

        private float _upperStop = 0.1f;

        /// <summary>
        /// Suspension travel, upper stop minus lower stop.
        /// </summary>
        private float _stopOffset;

        /// <summary>
        /// Change of the normal offset over one step, times the dynamics frequency.
        /// </summary>
        private float _normalVelocity;

        /// <summary>
        /// Offset along the wheel normal that brings the tyre bottom onto the ground, before
        /// clamping to the lower stop.
        /// </summary>
        private float _contactNormalOffset;

        /// <summary>
        /// Actual wheel offset along its normal: the contact offset, but never below
        /// ClampedLowerStop.
        /// </summary>
        private float _normalOffset;

        /// <summary>
        /// Ranges from 0 at the clamped lower stop to 1 at offset zero and above.
        /// </summary>
        private float _loadCoefficient;

        private float _aeroLoadImpulse;

        private Vector3 _hotspotLocalPosition = Vector3.zero;

        private Vector3 _statorLocalPosition = Vector3.zero;

        /// <summary>
        /// Stator position read from the scene. It is restored before each upper-stop shift so
        /// shifts never add up across steps.
        /// </summary>
        private Vector3 _initialStatorLocalPosition = Vector3.zero;

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsFront
        {
            get
            {
                return _flags.GetBit((int)WheelFlag.Front);
            }
            internal set
            {
                _flags.SetBit((int)WheelFlag.Front, value);
                // Front and rear exclude each other. Clearing the partner passes false, which
                // skips this branch, so the two setters stop after one call.
                if (value)
                {
                    IsRear = false;
                }
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsRear
        {
            get
            {
                return _flags.GetBit((int)WheelFlag.Rear);
            }
            internal set
            {
                _flags.SetBit((int)WheelFlag.Rear, value);
                if (value)
                {
                    IsFront = false;
                }
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsLeft
        {
            get
            {
                return _flags.GetBit((int)WheelFlag.Left);
            }
            internal set
            {
                _flags.SetBit((int)WheelFlag.Left, value);
                // Left and right exclude each other in the same way as front and rear.
                if (value)
                {
                    IsRight = false;
                }
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsRight
        {
            get
            {
                return _flags.GetBit((int)WheelFlag.Right);
            }
            internal set
            {
                _flags.SetBit((int)WheelFlag.Right, value);
                if (value)
                {
                    IsLeft = false;
                }
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsFrontLeft
        {
            get
            {
                return IsFront && IsLeft;
            }
            // True sets Front and Left and so clears Rear and Right. False clears both bits,
            // leaving the wheel neither front nor left.
            internal set
            {
                IsFront = value;
                IsLeft = value;
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsFrontRight
        {
            get
            {
                return IsFront && IsRight;
            }
            internal set
            {
                IsFront = value;
                IsRight = value;
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsRearLeft
        {
            get
            {
                return IsRear && IsLeft;
            }
            internal set
            {
                IsRear = value;
                IsLeft = value;
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsRearRight
        {
            get
            {
                return IsRear && IsRight;
            }
            internal set
            {
                IsRear = value;
                IsRight = value;
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsGroundForced
        {
            get
            {
                return _flags.GetBit((int)WheelFlag.GroundForced);
            }
            internal set
            {
                _flags.SetBit((int)WheelFlag.GroundForced, value);
            }
        }

        [HideInInspector]
        public bool IsContactPositionValid
        {
            get
            {
                // Exact comparison holds because the sentinel is stored unchanged by StartRec, and
                // by SetContactNormalOffset whenever the computed offset is at or below the floor.
                return _contactNormalOffset != MinContactNormalOffset;
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsForcedAtRest
        {
            get
            {
                return _flags.GetBit((int)WheelFlag.ForcedAtRest);
            }
            internal set
            {
                _flags.SetBit((int)WheelFlag.ForcedAtRest, value);
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsForcedAtClampedLowerStop
        {
            get
            {
                return _flags.GetBit((int)WheelFlag.ForcedAtClampedLowerStop);
            }
            internal set
            {
                _flags.SetBit((int)WheelFlag.ForcedAtClampedLowerStop, value);
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsForcedAtUpperStop
        {
            get
            {
                return _flags.GetBit((int)WheelFlag.ForcedAtUpperStop);
            }
            internal set
            {
                _flags.SetBit((int)WheelFlag.ForcedAtUpperStop, value);
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsGyroscopicEffectEnabled
        {
            get
            {
                return _flags.GetBit((int)WheelFlag.GyroscopicEffectEnabled);
            }
            internal set
            {
                _flags.SetBit((int)WheelFlag.GyroscopicEffectEnabled, value);
            }
        }

        [HideInInspector]
        public Ray Ray
        {
            get
            {
                return _ray;
            }
        }

        [HideInInspector]
        public RaycastHit HitInfo
        {
            get
            {
                return _hitInfo;
            }
        }

        [HideInInspector]
        public Plane Ground
        {
            get
            {
                return _ground;
            }
        }

        public MaterialData GroundMaterialData
        {
            get
            {
                return _groundMaterialData;
            }
        }

        public Transform HotSpot
        {
            get
            {
                return _hotspot;
            }
            internal set
            {
                _hotspot = value;
            }
        }

        public Vector3 HotSpotLocalPosition
        {
            get
            {
                return _hotspotLocalPosition;
            }
            internal set
            {
                _hotspotLocalPosition = value;
                // The hotspot transform may not be assigned yet; the value is kept and used by
                // UpdatePosition either way.
                if (_hotspot != null)
                {
                    _hotspot.localPosition = value;
                }
            }
        }

        public Transform Transform
        {
            get
            {
                return _transform;
            }
            internal set
            {
                // Also looks up the stator and rotor children and records the stator's rest
                // position.
                SetTransform(value);
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float GroundClearance
        {
            get
            {
                return _groundClearance;
            }
            internal set
            {
                _groundClearance = value;
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float LateralLeanAngle
        {
            get
            {
                return _lateralLeanAngle;
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public Vector3 LocalPosition
        {
            get
            {
                return _localPosition;
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public Quaternion LocalRotation
        {
            get
            {
                return _localRotation;
            }
        }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float BumpDamping
        {
            get
            {
                return _bumpDamping;
            }
            internal set
            {
                // Negative damping is stored as zero.
                _bumpDamping = Mathf.Max(0f, value);
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float ReboundDamping
        {
            get
            {
                return _reboundDamping;
            }
            internal set
            {
                _reboundDamping = Mathf.Max(0f, value);
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float Damping
        {
            get
            {
                // Zero velocity counts as rebound; only a strictly negative, compressing velocity
                // uses bump damping.
                if (!(_damperVelocity < 0f))
                {
                    return _reboundDamping;
                }
                return _bumpDamping;
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float DamperVelocity
        {
            get
            {
                return _damperVelocity;
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float MaxDamperVelocity
        {
            get
            {
                return _maxDamperVelocity;
            }
            internal set
            {
                _maxDamperVelocity = Mathf.Max(0f, value);
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float ClampedDamperVelocity
        {
            get
            {
                // Example: velocity -2 with a limit of 1.5 gives -1.5.
                return Mathf.Clamp(_damperVelocity, 0f - _maxDamperVelocity, _maxDamperVelocity);
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float DamperForce
        {
            get
            {
                // Opposes the motion. Bump damping 3000 at velocity -0.5 gives +1500, pushing the
                // body away from the ground.
                return 0f - Damping * ClampedDamperVelocity;
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float MaxDamperForce
        {
            get
            {
                return _maxDamperForce;
            }
            internal set
            {
                _maxDamperForce = Mathf.Max(0f, value);
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float ClampedDamperForce
        {
            get
            {
                // The force limit is applied after the velocity limit, so both bound the result.
                return Mathf.Clamp(DamperForce, 0f - _maxDamperForce, _maxDamperForce);
            }
        }

        [HideInInspector]
        public float SpringForceAtRest
        {
            get
            {
                return _springForceAtRest;
            }
            internal set
            {
                // The value is floored at zero. The empty length is recomputed only when the
                // stored value actually changes.
                float clampedValue = Mathf.Max(0f, value);
                if (_springForceAtRest != clampedValue)
                {
                    _springForceAtRest = clampedValue;
                    UpdateSpringEmptyLength();
                }
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float SpringStiffnessBias
        {
            get
            {
                return _springStiffnessBias;
            }
            internal set
            {
                float clampedValue = Mathf.Max(0f, value);
                if (_springStiffnessBias != clampedValue)
                {
                    _springStiffnessBias = clampedValue;
                    UpdateSpringEmptyLength();
                }
            }
        }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float SpringStiffnessAtRest
        {
            get
            {
                return _springStiffnessAtRest;
            }
            internal set
            {
                float clampedValue = Mathf.Max(0f, value);
                if (_springStiffnessAtRest != clampedValue)
                {
                    _springStiffnessAtRest = clampedValue;
                    UpdateSpringEmptyLength();
                }
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float SpringStiffness
        {
            get
            {
                return GetSpringStiffness(_normalOffset);
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float SpringEmptyLength
        {
            get
            {
                return _springEmptyLength;
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float SpringForceAtLowerStop
        {
            get
            {
                // Evaluated at the raw lower stop, which may lie below the empty length where the
                // curve gives a negative or zero force.
                return GetSpringForce(_lowerStop);
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float SpringForceAtClampedLowerStop
        {
            get
            {
                return GetSpringForce(ClampedLowerStop);
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float SpringForce
        {
            get
            {
                return GetSpringForce(_normalOffset);
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float SpringForceAtUpperStop
        {
            get
            {
                return GetSpringForce(_upperStop);
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float LowerStop
        {
            get
            {
                return _lowerStop;
            }
            internal set
            {
                // Only the travel is refreshed, since the lower stop is not an input of the spring
                // curve.
                if (_lowerStop != value)
                {
                    _lowerStop = value;
                    UpdateStopOffset();
                }
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float MaxLowerStop
        {
            get
            {
                return _springEmptyLength;
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float ClampedLowerStop
        {
            get
            {
                // Offsets below the empty length would give a negative spring force. Example:
                // LowerStop -0.3 with empty length -0.2 gives -0.2.
                return Mathf.Max(_lowerStop, MaxLowerStop);
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsIntoLowerStop
        {
            get
            {
                return _flags.GetBit((int)WheelFlag.IntoLowerStop);
            }
            private set
            {
                _flags.SetBit((int)WheelFlag.IntoLowerStop, value);
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float UpperStop
        {
            get
            {
                return _upperStop;
            }
            internal set
            {
                if (_upperStop != value)
                {
                    _upperStop = value;
                    // The upper stop sets the stiffness slope, so the empty length changes as well
                    // as the travel.
                    UpdateSpringEmptyLength();
                    UpdateStopOffset();
                }
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsIntoUpperStop
        {
            get
            {
                return _flags.GetBit((int)WheelFlag.IntoUpperStop);
            }
            private set
            {
                _flags.SetBit((int)WheelFlag.IntoUpperStop, value);
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float StopOffset
        {
            get
            {
                return _stopOffset;
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float NormalVelocity
        {
            get
            {
                return _normalVelocity;
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float ContactNormalOffset
        {
            get
            {
                return _contactNormalOffset;
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float NormalOffset
        {
            get
            {
                return _normalOffset;
            }
        }

        [HideInInspector]
        public float LoadCoefficient
        {
            get
            {
                return _loadCoefficient;
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float AeroLoadImpulse
        {
            get
            {
                return _aeroLoadImpulse;
            }
            internal set
            {
                _aeroLoadImpulse = Mathf.Max(0f, value);
            }
        }

        internal Wheel(Dynamics dynamics)
            : base(dynamics)
        {
        }

        internal void InitializeTransform()
        {
            // Needs Transform assigned. The steering rotation is taken from the scene object, the
            // offset is reset and the world frame rebuilt.
            _localPosition = Vector3.zero;
            _localRotation = _transform.localRotation;
            UpdateTransform();
        }

        internal override void SerializeDescriptionRec(SerializationWriter writer)
        {
            // Field order must match DeserializeDescriptionRec and
            // DeserializeOutdatedDescriptionRec exactly.
            base.SerializeDescriptionRec(writer);
            writer.WriteObject(_hotspotLocalPosition);
            writer.Write(_groundClearance);
            writer.Write(_bumpDamping);
            writer.Write(_reboundDamping);
            writer.Write(_maxDamperForce);
            writer.Write(_maxDamperVelocity);
            writer.Write(_springForceAtRest);
            writer.Write(_springStiffnessBias);
            writer.Write(_springStiffnessAtRest);
            writer.Write(_springEmptyLength);
            writer.Write(_lowerStop);
            writer.Write(_upperStop);
        }

        internal override void DeserializeDescriptionRec(SerializationReader reader)
        {
            base.DeserializeDescriptionRec(reader);
            // Raw values are assigned without the setters' clamping; derived values are rebuilt in
            // PostDeserializeDescriptionRec.
            _hotspotLocalPosition = (Vector3)reader.ReadObject();
            _groundClearance = reader.ReadSingle();
            _bumpDamping = reader.ReadSingle();
            _reboundDamping = reader.ReadSingle();
            _maxDamperForce = reader.ReadSingle();
            _maxDamperVelocity = reader.ReadSingle();
            _springForceAtRest = reader.ReadSingle();
            _springStiffnessBias = reader.ReadSingle();
            _springStiffnessAtRest = reader.ReadSingle();
            _springEmptyLength = reader.ReadSingle();
            _lowerStop = reader.ReadSingle();
            _upperStop = reader.ReadSingle();
            base.IsValid = true;
        }

        internal override void DeserializeOutdatedDescriptionRec(SerializationReader reader)
        {
            base.DeserializeOutdatedDescriptionRec(reader);
            // After the base's outdated read, the wheel fields are read in the same order as the
            // current format.
            _hotspotLocalPosition = (Vector3)reader.ReadObject();
            _groundClearance = reader.ReadSingle();
            _bumpDamping = reader.ReadSingle();
            _reboundDamping = reader.ReadSingle();
            _maxDamperForce = reader.ReadSingle();
            _maxDamperVelocity = reader.ReadSingle();
            _springForceAtRest = reader.ReadSingle();
            _springStiffnessBias = reader.ReadSingle();
            _springStiffnessAtRest = reader.ReadSingle();
            _springEmptyLength = reader.ReadSingle();
            _lowerStop = reader.ReadSingle();
            _upperStop = reader.ReadSingle();
            base.IsValid = true;
        }

        internal override void PostDeserializeDescriptionRec()
        {
            base.PostDeserializeDescriptionRec();
            // The serialized empty length is replaced here by one computed from the loaded spring
            // parameters and upper stop.
            UpdateRotorInertia();
            UpdateSpringEmptyLength();
            UpdateStopOffset();
        }

        internal override void DestroyRec()
        {
            base.DestroyRec();
            _hotspot = null;
            _transform = null;
            _statorTransform = null;
            _rotorTransform = null;
        }

        internal override void StartRec()
        {
            base.StartRec();
            // Restores the downward probe direction before the first ground query.
            _ray.direction = -Vector3.up;
            if (!IsGroundForced)
            {
                // A Unity plane with an up normal and distance 1000 lies at y = -1000. An unprobed
                // wheel therefore finds no ground near it and hangs at its lower stop.
                SetGround(Vector3.up, 1000f);
            }
            _lateralLeanAngle = 0f;
            _localToWorld = Matrix4x4.identity;
            _localPosition = Vector3.zero;
            _localRotation = Quaternion.identity;
            _damperVelocity = 0f;
            // The contact stays invalid until the first probe, and the wheel starts fully extended
            // at ClampedLowerStop.
            _contactNormalOffset = MinContactNormalOffset;
            _normalOffset = ClampedLowerStop;
            _loadCoefficient = 0f;
            _aeroLoadImpulse = 0f;
        }

        internal override void PreSimulate(float deltaTime)
        {
            // Places the wheel on the ground before the base step so the contact frame and flags
            // are current for this step.
            UpdatePositionFromGround(deltaTime);
            base.PreSimulate(deltaTime);
        }

        internal override void Simulate(float deltaTime)
        {
            base.Simulate(deltaTime);
            // Runs after the base step, advancing the angle step and applying the suspension
            // impulse.
            _Simulate(deltaTime);
        }

        internal override void SerializeVariablesRec(SerializationWriter writer)
        {
            base.SerializeVariablesRec(writer);
            // Order must match DeserializeVariablesRec.
            writer.Write(_lateralLeanAngle);
            _localToWorld.Serialize(writer);
            _localPosition.Serialize(writer);
            _localRotation.Serialize(writer);
            writer.Write(_damperVelocity);
            writer.Write(_contactNormalOffset);
            writer.Write(_normalOffset);
            writer.Write(_aeroLoadImpulse);
        }

        internal override void DeserializeVariablesRec(SerializationReader reader)
        {
            base.DeserializeVariablesRec(reader);
            _lateralLeanAngle = reader.ReadSingle();
            _localToWorld.Deserialize(reader);
            _localPosition.Deserialize(reader);
            _localRotation.Deserialize(reader);
            _damperVelocity = reader.ReadSingle();
            _contactNormalOffset = reader.ReadSingle();
            _normalOffset = reader.ReadSingle();
            _aeroLoadImpulse = reader.ReadSingle();
        }

        /// <summary>
        /// Nothing is rebuilt here; UpdatePositionFromGround recomputes the contact state at the
        /// next PreSimulate.
        /// </summary>
        internal override void PostDeserializeVariablesRec()
        {
        }

        internal override void SerializeDebugRec(SerializationWriter writer)
        {
            base.SerializeDebugRec(writer);
            writer.Write(_lateralLeanAngle);
            writer.WriteObject(_localToWorld);
            writer.WriteObject(_localPosition);
            // The world position is written along with the local values.
            writer.WriteObject(Position);
            writer.WriteObject(_localRotation);
            writer.Write(_damperVelocity);
            writer.Write(_contactNormalOffset);
            writer.Write(_normalOffset);
            writer.Write(_aeroLoadImpulse);
        }

        internal override void DeserializeDebugRec(SerializationReader reader)
        {
            base.DeserializeDebugRec(reader);
            // Reads and discards each debug value in the order SerializeDebugRec writes them, only
            // to keep the reader aligned.
            reader.ReadSingle();
            reader.ReadObject();
            _ = (Vector3)reader.ReadObject();
            _ = (Vector3)reader.ReadObject();
            _ = (Quaternion)reader.ReadObject();
            reader.ReadSingle();
            reader.ReadSingle();
            reader.ReadSingle();
            reader.ReadSingle();
        }

        internal void _Simulate(float deltaTime)
        {
            // Angle step for this frame; UpdateGameObjectRotation shows Angle + DeltaAngle on the
            // rotor.
            DeltaAngle = AngularVelocity * deltaTime;
            ApplySuspensionImpulse(deltaTime);
        }

        internal void SetGround(Vector3 normal, float distance, bool isGroundForced = false)
        {
            _ground.normal = normal;
            _ground.distance = distance;
            // Every call overwrites the forced flag, so forcing survives only when true is passed.
            IsGroundForced = isGroundForced;
        }

        internal void SetGround(Vector3 normal, Vector3 point, bool isGroundForced = false)
        {
            _ground.Set(normal, point);
            IsGroundForced = isGroundForced;
        }

        private void SetTransform(Transform transform)
        {
            if (transform != null)
            {
                // Stator is searched anywhere below the wheel transform and Rotor under the
                // stator. The stator's current local position becomes the rest position used by
                // SetContactNormalOffset.
                _statorTransform = transform.FindChildRecursively("Stator", true);
                _statorLocalPosition = _statorTransform.localPosition;
                _initialStatorLocalPosition = _statorLocalPosition;
                _rotorTransform = _statorTransform.FindChild("Rotor", true);
            }
            else
            {
                _statorTransform = null;
                _statorLocalPosition = Vector3.zero;
                _initialStatorLocalPosition = Vector3.zero;
                _rotorTransform = null;
            }
            _transform = transform;
        }

        internal void UpdatePosition()
        {
            // Hotspot plus offset in body space, mapped to world by the body.
            Vector3 localPoint = _localPosition + _hotspotLocalPosition;
            Vector3 point = _dynamics.GetPoint(localPoint);
            _localToWorld.SetPosition(point);
            Position = point;
        }

        private void UpdateGameObjectPosition()
        {
            // Needs Transform, stator and rotor assigned. The wheel object gets only the offset,
            // and the stator gets the upper-stop shift.
            _transform.localPosition = _localPosition;
            _statorTransform.localPosition = _statorLocalPosition;
        }

        internal void UpdateRotation()
        {
            // Body rotation first, then steering in the body frame.
            Quaternion rotation = _dynamics.Rotation * _localRotation;
            _localToWorld.SetRotation(rotation);
            Lateral = _localToWorld.GetRight();
            Normal = _localToWorld.GetUp();
            Longitudinal = _localToWorld.GetForward();
            Anchor = _localToWorld.PostMultiplyVector(_localPosition);
        }

        private void UpdateGameObjectRotation()
        {
            _transform.localRotation = _localRotation;
            // Angle is in radians and is converted to degrees for AngleAxis.
            _rotorTransform.localRotation = Quaternion.AngleAxis((Angle + DeltaAngle) * Constants.RadToDeg, Vector3.right);
        }

        internal void UpdateTransform()
        {
            // Both steps write into _localToWorld; the rotation step also derives Anchor from it.
            UpdatePosition();
            UpdateRotation();
        }

        internal void UpdateGameObjectTransform()
        {
            UpdateGameObjectPosition();
            UpdateGameObjectRotation();
        }

        private bool TryUpdateGround(Vector3 contactPosition)
        {
            // The ray starts 1 above the tyre bottom and reaches 10. Ground from 1 above to 9
            // below the tyre bottom is found; anything else leaves the old plane.
            float rayStartHeight = 1f;
            _ray.origin = contactPosition + rayStartHeight * Vector3.up;
            if (!Physics.Raycast(_ray, out _hitInfo, 10f))
            {
                return false;
            }
            MeshCollider meshCollider = _hitInfo.collider as MeshCollider;
            if (meshCollider != null && _dynamics.MeshColliderToMaterial != null)
            {
                _dynamics.MeshColliderToMaterial.TryGetMaterialDataFromMeshCollider(meshCollider, out _groundMaterialData);
            }
            // The plane goes through the hit point with the surface normal, and forcing is
            // cleared.
            SetGround(_hitInfo.normal, _hitInfo.point);
            return true;
        }

        internal Vector3 UpdateGround()
        {
            // The offset is reset so the probe starts at the zero-offset hub position. The probe
            // point is the tyre bottom along the wheel normal.
            _localPosition = Vector3.zero;
            UpdatePosition();
            Vector3 probePoint = Position - Radius * Normal;
            if (!IsGroundForced)
            {
                TryUpdateGround(probePoint);
            }
            return probePoint;
        }

        private void SetContactTransform(Vector3 contactNormal, Vector3 contactLongitudinal)
        {
            // OrthoNormalize makes both vectors unit length and bends longitudinal to be
            // perpendicular to the normal, so the cross product below is a unit lateral axis.
            Vector3.OrthoNormalize(ref contactNormal, ref contactLongitudinal);
            ContactNormal = contactNormal;
            ContactLocalNormal = _dynamics.GetLocalVector(contactNormal);
            ContactLongitudinal = contactLongitudinal;
            ContactLocalLongitudinal = _dynamics.GetLocalVector(contactLongitudinal);
            ContactLateral = contactNormal.CrossProduct(contactLongitudinal);
            ContactLocalLateral = _dynamics.GetLocalVector(ContactLateral);
        }

        private void UpdatePositionFromGround(float deltaTime)
        {
            Vector3 point = UpdateGround();
            SetContactTransform(_ground.normal, Longitudinal);
            // Cosine between the ground normal and the wheel up axis; it converts the plane
            // distance into a distance along the wheel normal.
            float normalCosine = ContactNormal.DotProduct(Normal);
            float contactNormalOffset = MinContactNormalOffset;
            if (normalCosine > Mathf.Epsilon)
            {
                // Example: flat ground at y=0 with the probe at y=0.05 gives a distance of 0.05
                // and cosine 1, so the offset is -0.05 and the wheel extends. A cosine of epsilon
                // or less keeps the sentinel.
                contactNormalOffset = (0f - _ground.GetDistanceToPoint(point)) / normalCosine;
            }
            SetContactNormalOffset(contactNormalOffset);
        }

        internal void SetContactNormalOffset(float contactNormalOffset)
        {
            contactNormalOffset = Mathf.Max(MinContactNormalOffset, contactNormalOffset);
            _contactNormalOffset = contactNormalOffset;
            float clampedLowerStop = ClampedLowerStop;
            // The wheel follows the ground upward freely but cannot drop below ClampedLowerStop.
            float normalOffset = Mathf.Max(clampedLowerStop, contactNormalOffset);
            IsFarFromGround = normalOffset - contactNormalOffset >= GroundThreshold;
            _normalVelocity = (normalOffset - _normalOffset) * _dynamics.Frequency;
            _normalOffset = normalOffset;
            _localPosition.Set(0f, normalOffset, 0f);
            // Equality counts as hanging, so a contact exactly at the stop gives no suspension
            // impulse.
            bool isHanging = contactNormalOffset <= clampedLowerStop;
            IsIntoLowerStop = isHanging;
            IsIntoUpperStop = normalOffset >= _upperStop;
            _statorLocalPosition = _initialStatorLocalPosition;
            if (IsIntoUpperStop)
            {
                // The wheel offset is not capped at the upper stop; only the visible stator is
                // pulled back. Example: stop 0.1 and offset 0.15 shift the stator by -0.05.
                _statorLocalPosition += (_upperStop - normalOffset) * Vector3.up;
            }
            IsOnAir = isHanging;
            IsOnGround = !isHanging;
            // Example with clamped lower stop -0.2: contact -0.2 gives 0, -0.1 gives 0.5, and 0 or
            // higher gives 1.
            _loadCoefficient = Mathf.Clamp01((clampedLowerStop - contactNormalOffset) / clampedLowerStop);
            if (isHanging)
            {
                // Position is still the zero-offset hub from UpdateGround, so this places the
                // contact on the ground along the wheel normal. In the other branch the normal
                // offset equals the contact offset, giving the same point.
                ContactPosition = Position + (contactNormalOffset - Radius) * Normal;
                _lateralLeanAngle = 0f;
            }
            else
            {
                ContactPosition = Position + (normalOffset - Radius) * Normal;
                // Sine of the angle between the ground normal and the wheel's up axis in the
                // lateral direction. It is clamped to keep Asin defined under rounding.
                float lateralLeanSine = 0f - ContactNormal.DotProduct(Lateral);
                _lateralLeanAngle = Mathf.Asin(Mathf.Clamp(lateralLeanSine, -1f, 1f));
            }
            // Only now is the hub moved to the new offset; ContactLocalAnchor is then taken
            // relative to the body's center of mass.
            UpdatePosition();
            ContactLocalAnchor = _dynamics.GetLocalPoint(ContactPosition) - _dynamics.LocalCenterOfMass;
        }

        internal void SetSteeringAngle(float steeringAngle)
        {
            // The steering angle is in radians; only rotation is refreshed, not position.
            _localRotation = Quaternion.AngleAxis(steeringAngle * Constants.RadToDeg, Vector3.up);
            UpdateRotation();
        }

        internal bool TryUpdateSize()
        {
            if (_statorTransform == null)
            {
                return false;
            }
            // Includes inactive children, and returns false with the size unchanged when the
            // stator has no renderers.
            MeshRenderer[] componentsInChildren = _statorTransform.gameObject.GetComponentsInChildren<MeshRenderer>(true);
            if (componentsInChildren == null || componentsInChildren.Length == 0)
            {
                return false;
            }
            Bounds bounds = default(Bounds);
            bool result = false;
            for (int i = 0; i < componentsInChildren.Length; i++)
            {
                MeshRenderer meshRenderer = componentsInChildren[i];
                // Only renderers whose names contain both Rotor and RES define the size.
                if (meshRenderer.name.Contains("Rotor") && meshRenderer.name.Contains("RES"))
                {
                    // The first match replaces the default bounds; encapsulating into the default
                    // would also take in the origin.
                    if (result)
                        bounds.Encapsulate(meshRenderer.bounds);
                    else
                        bounds = meshRenderer.bounds;
                    result = true;
                }
            }
            if (!result)
            {
                return false;
            }
            // Half the world-space height becomes the radius, and the full x size becomes the
            // width.
            Radius = bounds.extents.y;
            Width = bounds.size.x;
            return true;
        }

        private void UpdateSpringEmptyLength()
        {
            // Without positive stiffness the empty length is zero.
            float springEmptyLength = 0f;
            if (_springStiffnessAtRest > 0f)
            {
                float absStiffnessBias = Mathf.Abs(_springStiffnessBias);
                if (absStiffnessBias > Mathf.Epsilon && Mathf.Abs(UpperStop) > Mathf.Epsilon)
                {
                    // Solves slope*L² - k*L - F = 0 for the negative root, so the force at offset
                    // 0 equals the rest force. Example: k 20000, F 4000, bias 1, stop 0.1 give
                    // slope 200000, root 60000 and L -0.1.
                    float stiffnessSlope = absStiffnessBias * _springStiffnessAtRest / UpperStop;
                    float discriminant = _springStiffnessAtRest * _springStiffnessAtRest + 4f * stiffnessSlope * _springForceAtRest;
                    springEmptyLength = (_springStiffnessAtRest - Mathf.Sqrt(discriminant)) / (2f * stiffnessSlope);
                }
                else
                {
                    // Linear case. Example: F 4000 and k 20000 give -0.2, so the force at offset 0
                    // is 20000 * 0.2 = 4000.
                    springEmptyLength = (0f - _springForceAtRest) / _springStiffnessAtRest;
                }
            }
            _springEmptyLength = springEmptyLength;
        }

        private float GetSpringStiffness(float suspensionOffset)
        {
            // Stiffness grows with compression by the bias factor per UpperStop of travel, as in
            // UpdateSpringEmptyLength (a zero UpperStop keeps it constant), and is floored at zero, so
            // the spring never turns into a pulling force through negative stiffness.
            float bias = Mathf.Abs(UpperStop) > Mathf.Epsilon ? _springStiffnessBias / UpperStop : 0f;
            float stiffness = _springStiffnessAtRest * (1f + bias * (suspensionOffset - _springEmptyLength));
            return Mathf.Max(0f, stiffness);
        }

        private float GetSpringForce(float suspensionOffset)
        {
            // Example: bias 1, stop 0.1, k 20000, L -0.1 at offset 0 give stiffness 40000 and
            // force 4000.
            return GetSpringStiffness(suspensionOffset) * (suspensionOffset - SpringEmptyLength);
        }

        private void UpdateStopOffset()
        {
            _stopOffset = _upperStop - _lowerStop;
        }

        private void ApplySuspensionImpulse(float deltaTime)
        {
            // A hanging wheel pushes nothing, but LoadImpulse below is still updated.
            if (!IsIntoLowerStop)
            {
                float normalCosine = ContactNormal.DotProduct(Normal);
                Vector3 velocityAtLocalAnchor = _dynamics.GetVelocityAtLocalAnchor(ContactLocalAnchor);
                // Positive when the body at the contact moves away from the ground along the
                // contact normal.
                _damperVelocity = normalCosine * velocityAtLocalAnchor.DotProduct(ContactNormal);
                Vector3 contactAnchor = _dynamics.GetVector(ContactLocalAnchor);
                if (IsIntoUpperStop)
                {
                    // Added directly as velocity along the contact normal, using the overshoot
                    // rate past the stop plus any compressing velocity. Example: dt 0.02,
                    // overshoot 0.01 and velocity -1 give 0.004 * (0.5 + 1) = 0.006.
                    Vector3 stopVelocityCorrection = 0.2f * deltaTime * ((_normalOffset - _upperStop) / deltaTime - Mathf.Min(_damperVelocity, 0f)) * ContactNormal;
                    _dynamics.AddVelocityAtAnchor(stopVelocityCorrection, contactAnchor, true);
                }
                // Spring force plus the clamped damper force, applied along the contact normal and
                // scaled by the cosine and the step.
                float suspensionForce = SpringForce + ClampedDamperForce;
                Vector3 suspensionImpulse = ContactNormal * normalCosine * suspensionForce * deltaTime;
                _dynamics.AddImpulseAtAnchor(suspensionImpulse, contactAnchor, true);
            }
            // Near the ground the load is the rest-force impulse plus the aero impulse; beyond
            // GroundThreshold it is zero.
            LoadImpulse = ((!IsFarFromGround) ? ((_springForceAtRest * deltaTime) + _aeroLoadImpulse) : 0f);
        }
    }
}
