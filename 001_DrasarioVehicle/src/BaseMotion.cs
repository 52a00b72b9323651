/*
 * Holds one snapshot of a vehicle's state: world-space linear and angular velocity, position and
 * rotation, plus engine, gear, clutch, braking and steering values. Position and rotation are
 * mirrored into a local-to-world matrix. Every local/world conversion uses that matrix, and so
 * does each derived local velocity such as lateral, pitch or yaw, which is recomputed on each
 * read. Two snapshots feed ComputeMeasureFrom to get finite-difference accelerations, and Lerp
 * blends two snapshots into this one. Set, Serialize, Deserialize and Lerp are virtual, so a
 * subclass can append its own fields after the base ones.
 */
using Drasario.Common;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Vehicle
{
    /// <summary>
    /// Motion in world space.
    /// </summary>
    public abstract class BaseMotion
    {
        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        internal float EngineVelocity
        {
            get { return _engineVelocity; }
            set { _engineVelocity = value; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        internal GearBoxRatio GearBoxRatioId
        {
            get { return _gearBoxRatioId; }
            set { _gearBoxRatioId = value; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        internal Vector3 Velocity
        {
            get { return _velocity; }
            set { _velocity = value; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        internal Vector3 AngularVelocity
        {
            get { return _angularVelocity; }
            set { _angularVelocity = value; }
        }
        
        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        internal float LateralVelocity
        {
            // Recomputed on every read: the world velocity is turned into local space through
            // _localToWorld, and the Axis value, used as an index, picks one component.
            get { return GetLocalVelocity(Axis.Lateral); }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        internal float VerticalVelocity
        {
            get { return GetLocalVelocity(Axis.Vertical); }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        internal float LongitudinalVelocity
        {
            get { return GetLocalVelocity(Axis.Longitudinal); }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        internal float PitchVelocity
        {
            // Pitch, yaw and roll are the local angular velocity components about the lateral,
            // vertical and longitudinal axes, taken the same way as the linear ones above.
            get { return GetLocalAngularVelocity(Axis.Lateral); }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        internal float YawVelocity
        {
            get { return GetLocalAngularVelocity(Axis.Vertical); }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        internal float RollVelocity
        {
            get { return GetLocalAngularVelocity(Axis.Longitudinal); }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        internal Matrix4x4 LocalToWorld
        {
            get { return _localToWorld; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        internal Vector3 Position
        {
            get { return _position; }
            set
            {
                // The matrix is updated together with the cached field so that GetLocalVector,
                // GetPoint and the other conversions use the new pose at once; writing _position
                // directly would leave them stale.
                _localToWorld.SetPosition(value);
                _position = value;
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        internal Quaternion Rotation
        {
            get { return _rotation; }
            set
            {
                // Same pairing as Position, keeping _localToWorld in step with _rotation.
                _localToWorld.SetRotation(value);
                _rotation = value;
            }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        internal float EnginePosition
        {
            get { return _enginePosition; }
            set { _enginePosition = value; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        internal float ClutchPosition
        {
            get { return _clutchPosition; }
            set { _clutchPosition = value; }
        }
        
        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        internal float BrakingControlPosition
        {
            get { return _brakingControlPosition; }
            set { _brakingControlPosition = value; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        internal float SteeringControlPosition
        {
            get { return _steeringControlPosition; }
            set { _steeringControlPosition = value; }
        }

        internal abstract BaseMotion Clone();

        /// <summary>
        /// Checks only the two velocity vectors, the position and the rotation; the engine, clutch,
        /// braking and steering scalars are not inspected.
        /// </summary>
        internal bool IsValid()
        {
            return _velocity.IsValid() && _angularVelocity.IsValid() && _position.IsValid() && _rotation.IsValid();
        }

        /// <summary>
        /// Copies every base field from motion. Position and Rotation go through their setters so
        /// the matrix is rebuilt, which assigning the backing fields alone would not do. A null
        /// motion throws on the first read.
        /// </summary>
        internal virtual void Set(BaseMotion motion)
        {
            _engineVelocity = motion.EngineVelocity;
            _gearBoxRatioId = motion.GearBoxRatioId;

            _velocity = motion.Velocity;
            _angularVelocity = motion.AngularVelocity;

            Position = motion.Position;
            Rotation = motion.Rotation;

            _enginePosition = motion.EnginePosition;
            _clutchPosition = motion.ClutchPosition;
            _brakingControlPosition = motion.BrakingControlPosition;

            _steeringControlPosition = motion.SteeringControlPosition;
        }

        /// <summary>
        /// Writes the fields in a fixed order that Deserialize reads back one to one, so changing
        /// either order alone corrupts every later field. The gear id is cast to a single byte, so
        /// only ids from 0 to 255 survive the round trip.
        /// </summary>
        internal virtual void Serialize(SerializationWriter writer)
        {
            writer.Write(_engineVelocity);
            writer.Write((byte)_gearBoxRatioId);

            _velocity.Serialize(writer);
            _angularVelocity.Serialize(writer);

            _position.Serialize(writer);
            _rotation.Serialize(writer);

            writer.Write(_enginePosition);
            writer.Write(_clutchPosition);
            writer.Write(_brakingControlPosition);

            writer.Write(_steeringControlPosition);
        }

        internal virtual void Deserialize(SerializationReader reader)
        {
            _engineVelocity = reader.ReadSingle();
            _gearBoxRatioId = (GearBoxRatio)reader.ReadByte();

            _velocity.Deserialize(reader);
            _angularVelocity.Deserialize(reader);

            _position.Deserialize(reader);
            // Values are read straight into the backing fields, so the matrix has to be refreshed
            // by hand after the position and again after the rotation.
            _localToWorld.SetPosition(_position);

            _rotation.Deserialize(reader);
            _localToWorld.SetRotation(_rotation);

            _enginePosition = reader.ReadSingle();
            _clutchPosition = reader.ReadSingle();
            _brakingControlPosition = reader.ReadSingle();

            _steeringControlPosition = reader.ReadSingle();
        }

        /// <summary>
        /// Call on the newer motion with the older one as previousMotion. Each velocity is
        /// converted with its own motion's rotation before subtracting, so a velocity that turns
        /// with the body gives no acceleration here even though its world direction changed.
        /// Example: a local longitudinal velocity of 10 then 12 over an elapsedTime of 0.5 gives
        /// (12 - 10) × 2 = 4 on that axis. An elapsedTime of 0 makes the reciprocal infinite, so
        /// the accelerations come out infinite or NaN. absCurvatureRadius is passed through
        /// unchanged.
        /// </summary>
        internal MotionMeasure ComputeMeasureFrom(BaseMotion previousMotion, float elapsedTime, 
            float absCurvatureRadius = float.MaxValue)
        {
            MotionMeasure motionMeasure = 
                new MotionMeasure(elapsedTime, absCurvatureRadius);

            float reciprocalElapsedTime = 1.0f / elapsedTime;

            motionMeasure.LocalAcceleration =
                ( // new local velocity
                    this.GetLocalVelocity() -
                    // previous local velocity
                    previousMotion.GetLocalVelocity()) *
                // reciprocal elapsed time
                reciprocalElapsedTime;

            motionMeasure.LocalAngularAcceleration =
                ( // new local angular velocity
                    this.GetLocalAngularVelocity() -
                    // previous local angular velocity
                    previousMotion.GetLocalAngularVelocity()) *
                // reciprocal elapsed time
                reciprocalElapsedTime;

            // The previous values are stored as the initial ones and this motion's as the final
            // ones, so the measure carries both ends of the interval.
            motionMeasure.InitialLongitudinalVelocity = previousMotion.LongitudinalVelocity;
            motionMeasure.LongitudinalVelocity = this.LongitudinalVelocity;

            motionMeasure.InitialYawVelocity = previousMotion.YawVelocity;
            motionMeasure.YawVelocity = this.YawVelocity;

            return motionMeasure;
        }

        /// <summary>
        /// Same as ComputeMeasureFrom without the angular parts: only the linear local acceleration
        /// and the two longitudinal velocities are filled in.
        /// </summary>
        internal LinearMotionMeasure ComputeLinearMeasureFrom(BaseMotion previousMotion, float elapsedTime,
            float absCurvatureRadius = float.MaxValue)
        {
            LinearMotionMeasure motionMeasure = 
                new LinearMotionMeasure(elapsedTime, absCurvatureRadius);

            float reciprocalElapsedTime = 1.0f / elapsedTime;

            motionMeasure.LocalAcceleration =
                ( // new local velocity
                    this.GetLocalVelocity() -
                    // previous local velocity
                    previousMotion.GetLocalVelocity()) *
                // reciprocal elapsed time
                reciprocalElapsedTime;

            motionMeasure.InitialLongitudinalVelocity = previousMotion.LongitudinalVelocity;
            motionMeasure.LongitudinalVelocity = this.LongitudinalVelocity;

            return motionMeasure;
        }

        /// <summary>
        /// Only Linear selects the linear velocity. Every other MotionType returns the angular
        /// velocity.
        /// </summary>
        internal Vector3 GetVelocity(MotionType type)
        {
            if (type == MotionType.Linear)
                return _velocity;
            return _angularVelocity;
        }

        internal Vector3 GetVelocityAtAnchor(Vector3 anchor)
        {
            // Rigid-body velocity at an offset: the linear velocity plus the cross product of the
            // angular velocity with anchor. The anchor is an offset from the body origin expressed
            // in world axes, not an absolute world position. The local overload gets such an
            // offset by rotating a local one with GetVector.
            return _velocity + _angularVelocity.CrossProduct(anchor);
        }

        internal Vector3 GetVelocityAtLocalAnchor(Vector3 localAnchor)
        {
            return GetVelocityAtAnchor(GetVector(localAnchor));
        }

        internal void AddVelocity(Vector3 velocity)
        {
            Velocity += velocity;
        }

        internal void AddAngularVelocity(Vector3 angularVelocity)
        {
            AngularVelocity += angularVelocity;
        }

        internal Vector3 GetLocalVelocity()
        {
            return GetLocalVector(_velocity);
        }

        internal Vector3 GetLocalAngularVelocity()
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
            // Only the chosen local component is replaced; the others are read back and rewritten,
            // so they keep their values up to float rounding. Example: with longitudinal 5 and
            // lateral 1, setting longitudinal to 0 leaves lateral at 1.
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
            Vector3 velocityAtAnchor = GetVelocityAtAnchor(anchor);
            return GetLocalVector(velocityAtAnchor);
        }

        internal Vector3 GetLocalVelocityAtLocalAnchor(Vector3 localAnchor)
        {
            Vector3 velocityAtAnchor = GetVelocityAtLocalAnchor(localAnchor);
            return GetLocalVector(velocityAtAnchor);
        }

        internal bool IsSlowerThan(float velocityThreshold)
        {
            // Compares the squared speed (velocity dotted with itself) with
            // velocityThreshold.Square(), so no square root is taken. This method and the next
            // three differ only in using <=, <, >= or >.
            return _velocity.DotProduct(_velocity) <= velocityThreshold.Square();
        }

        internal bool IsStrictlySlowerThan(float velocityThreshold)
        {
            return _velocity.DotProduct(_velocity) < velocityThreshold.Square();
        }

        internal bool IsFasterThan(float velocityThreshold)
        {
            return _velocity.DotProduct(_velocity) >= velocityThreshold.Square();
        }

        internal bool IsStrictlyFasterThan(float velocityThreshold)
        {
            return _velocity.DotProduct(_velocity) > velocityThreshold.Square();
        }
        
        internal bool IsSlowerThan(float velocityThreshold, Axis localAxis)
        {
            // These overloads compare one signed local component, not a magnitude, so a velocity
            // of -8 along the axis counts as slower than a threshold of 1.
            return GetLocalVelocity(localAxis) <= velocityThreshold;
        }

        internal bool IsStrictlySlowerThan(float velocityThreshold, Axis localAxis)
        {
            return GetLocalVelocity(localAxis) < velocityThreshold;
        }

        internal bool IsFasterThan(float velocityThreshold, Axis localAxis)
        {
            return GetLocalVelocity(localAxis) >= velocityThreshold;
        }

        internal bool IsStrictlyFasterThan(float velocityThreshold, Axis localAxis)
        {
            return GetLocalVelocity(localAxis) > velocityThreshold;
        }

        internal bool IsMovingForward(float velocityThreshold)
        {
            // Forward and back are signed tests on the longitudinal component, so the caller sets
            // the sign of the threshold: IsMovingBack(-2) needs at least 2 backwards. With
            // threshold 0, a vehicle at rest counts as both moving forward and moving back, while
            // both Strictly versions return false.
            return IsFasterThan(velocityThreshold, Axis.Longitudinal);
        }

        internal bool IsStrictlyMovingForward(float velocityThreshold)
        {
            return IsStrictlyFasterThan(velocityThreshold, Axis.Longitudinal);
        }

        internal bool IsMovingBack(float velocityThreshold)
        {
            return IsSlowerThan(velocityThreshold, Axis.Longitudinal);
        }

        internal bool IsStrictlyMovingBack(float velocityThreshold)
        {
            return IsStrictlySlowerThan(velocityThreshold, Axis.Longitudinal);
        }

        internal void ClearVelocity()
        {
            // Only the kinematic velocities are zeroed; the engine velocity and the control
            // positions keep their values.
            _velocity = Vector3.zero;
            _angularVelocity = Vector3.zero;
        }

        internal Vector3 GetAxis(Axis localAxis)
        {
            // Reads the world-space direction of a local axis from the matrix: lateral maps to
            // right, vertical to up and longitudinal to forward.
            switch (localAxis)
            {
                case Axis.Lateral: return _localToWorld.GetRight();
                case Axis.Vertical: return _localToWorld.GetUp();
                case Axis.Longitudinal: return _localToWorld.GetForward();
            }
            // Any other Axis value falls through to a zero vector instead of throwing.
            return Vector3.zero;
        }

        /// <summary>
        /// Converts a point position from world space to the local space.
        /// </summary>
        /// <param name="point">A position in world space.</param>
        /// <returns>A position in local space.</returns>
        internal Vector3 GetLocalPoint(Vector3 point)
        {
            return _localToWorld.PreMultiplyPoint3x4(point);
        }

        /// <summary>
        /// Converts a vector direction in world space to the local space.
        /// </summary>
        /// <param name="vector">A vector in world space.</param>
        /// <returns>A vector in local space.</returns>
        internal Vector3 GetLocalVector(Vector3 vector)
        {
            return _localToWorld.PreMultiplyVector(vector);
        }
        
        /// <summary>
        /// Converts a position from local space to world space.
        /// </summary>
        /// <param name="localVector">A position in local space.</param>
        /// <returns>A position in world space.</returns>
        internal Vector3 GetPoint(Vector3 localVector)
        {
            return _localToWorld.PostMultiplyPoint3x4(localVector);
        }
        
        /// <summary>
        /// Converts a direction from local space to world space.
        /// </summary>
        /// <param name="localVector">A direction in local space.</param>
        /// <returns>A vector in world space.</returns>
        internal Vector3 GetVector(Vector3 localVector)
        {
            return _localToWorld.PostMultiplyVector(localVector);
        }

        internal float GetCurvatureRadius()
        {
            float yawVelocity = this.YawVelocity;
            // The result is longitudinal velocity divided by yaw velocity. A yaw smaller in size
            // than Mathf.Epsilon is treated as straight travel and gives float.MaxValue. Example:
            // 20 forward with a yaw of 0.5 gives 40. The result is negative when the two have
            // opposite signs, so it is signed, unlike what the absCurvatureRadius parameter above
            // takes.
            if (Mathf.Abs(yawVelocity) < Mathf.Epsilon)
                return float.MaxValue;
            return LongitudinalVelocity / yawVelocity;
        }

        /// <summary>
        /// Blends previousMotion toward nextMotion and stores the result in this motion.
        /// Mathf.Lerp, Vector3.Lerp and Quaternion.Slerp clamp the coefficient to 0..1, so 1.5
        /// yields nextMotion's continuous values.
        /// </summary>
        internal virtual void Lerp(BaseMotion previousMotion, BaseMotion nextMotion, float coefficient)
        {
            _engineVelocity = Mathf.Lerp(
                previousMotion.EngineVelocity,
                nextMotion.EngineVelocity,
                coefficient);

            // The gear id cannot be blended, so it switches to the next one only at a coefficient
            // of exactly 1. At 0.99 the previous gear is kept, and also at 1.5, even though the
            // clamped fields already equal nextMotion's.
            _gearBoxRatioId = (coefficient == 1)
                ? nextMotion.GearBoxRatioId
                : previousMotion.GearBoxRatioId;

            _velocity = Vector3.Lerp(
                previousMotion.Velocity,
                nextMotion.Velocity,
                coefficient);

            _angularVelocity = Vector3.Lerp(
                previousMotion.AngularVelocity,
                nextMotion.AngularVelocity,
                coefficient);

            // Position and Rotation use their setters so the matrix follows the blended pose;
            // rotation uses spherical interpolation rather than a component-wise blend.
            this.Position = Vector3.Lerp(
                previousMotion.Position,
                nextMotion.Position,
                coefficient);

            this.Rotation = Quaternion.Slerp(
                previousMotion.Rotation,
                nextMotion.Rotation,
                coefficient);

            _enginePosition = Mathf.Lerp(
                previousMotion.EnginePosition,
                nextMotion.EnginePosition,
                coefficient);

            _clutchPosition = Mathf.Lerp(
                previousMotion.ClutchPosition,
                nextMotion.ClutchPosition,
                coefficient);

            _brakingControlPosition = Mathf.Lerp(
                previousMotion.BrakingControlPosition,
                nextMotion.BrakingControlPosition,
                coefficient);

            _steeringControlPosition = Mathf.Lerp(
                previousMotion.SteeringControlPosition,
                nextMotion.SteeringControlPosition,
                coefficient);
        }

        private float _engineVelocity;
        private float _enginePosition;
        private float _clutchPosition;
        private float _brakingControlPosition;
        private float _steeringControlPosition;

        /// <summary>
        /// Starts at GearBoxRatio.Count rather than the enum's zero value until a gear is assigned.
        /// </summary>
        private GearBoxRatio _gearBoxRatioId = GearBoxRatio.Count;

        private Vector3 _velocity = Vector3.zero;
        private Vector3 _angularVelocity = Vector3.zero;

        /// <summary>
        /// Identity matches the initial zero position and identity rotation, so the matrix and the
        /// cached pose agree from construction.
        /// </summary>
        private Matrix4x4 _localToWorld = Matrix4x4.identity;

        private Vector3 _position = Vector3.zero;
        private Quaternion _rotation = Quaternion.identity;
    }
}
