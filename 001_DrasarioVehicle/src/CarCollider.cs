/*
 * Builds and runs the physics colliders of a car. Initialize moves the car's object to the Ignore
 * Raycast layer and, from the local bounds, adds either one box or a box shrunk by the height plus
 * four capsules that round its edges, all without friction or bounce. Each Update raises one
 * collision event, choosing wall, opponent or ground contacts in that priority. For the hero
 * outside replay reading, a wall hit also rectifies the motion read back from PhysX. PreSimulate
 * damps a car lying upside down on the ground and a grounded car touching a wall.
 */
namespace Drasario.Vehicle
{
    using UnityEngine;

    using Drasario.Common;
    using Drasario.Serialization;

    public class CarCollider : BaseCollider
    {
        #region PRIVATE MEMBERS

        private Vector3 _localBoxCenter = Vector3.zero;

        private Vector3 _localFrontCapsuleCenter = Vector3.zero;
        private Vector3 _localRearCapsuleCenter = Vector3.zero;
        private Vector3 _localLeftCapsuleCenter = Vector3.zero;
        private Vector3 _localRightCapsuleCenter = Vector3.zero;

        /// <summary>
        /// Corner points on the front and rear capsule lines, at the same x as the left and right
        /// capsule centers. GetSignedMinDistance measures these four points.
        /// </summary>
        private Vector3 _localFrontLeftCapsuleCenter = Vector3.zero;
        private Vector3 _localFrontRightCapsuleCenter = Vector3.zero;
        private Vector3 _localRearLeftCapsuleCenter = Vector3.zero;
        private Vector3 _localRearRightCapsuleCenter = Vector3.zero;

        /// <summary>
        /// Half the shrunk box's height. It sets the capsule radius and widens the plane distances
        /// in GetSignedMinDistance.
        /// </summary>
        private float _capsuleRadius;
        private float _capsuleSqrRadius;

        private CapsuleCollider _frontCapsule;

        private float _rollAngle;

        private float _maxRollAngleToRectifyMotion = 0.2f;

        private JointConstraint _firstConstraint = new JointConstraint();
        private JointConstraint _secondConstraint = new JointConstraint();

        #endregion

        #region PROPERTIES

        [HideInInspector]
        public CapsuleCollider FrontCapsule { get { return _frontCapsule; } }

        #endregion

        #region CONSTRUCTORS

        /// <summary>
        /// Both joint constraints take the car's rigidbody as their first body from construction
        /// on.
        /// </summary>
        internal CarCollider(Dynamics dynamics)
            : base(dynamics)
        {
            Rigidbody body = dynamics.Rigidbody;
            _firstConstraint.FirstBody = body;
            _secondConstraint.FirstBody = body;
        }

        #endregion

        #region METHODS

        /// <summary>
        /// The null checks let a second Destroy skip the constraints already released.
        /// </summary>
        internal override void Destroy()
        {
            base.Destroy();
            if (_firstConstraint != null)
            {
                _firstConstraint.Destroy();
                _firstConstraint = null;
            }
            if (_secondConstraint != null)
            {
                _secondConstraint.Destroy();
                _secondConstraint = null;
            }
        }

        protected override void Initialize(Bounds localBounds, bool isSimplified)
        {
            base.Initialize(localBounds, isSimplified);
            int layer = LayerMask.NameToLayer("Ignore Raycast");
            _dynamics.gameObject.layer = layer;

            

            // Every collider center is raised by this offset above the bounds center.
            const float localBoxCenterDY = 0.1f;

            _localBoxCenter = localBounds.center;
            _localBoxCenter.y += localBoxCenterDY;

            // Example: bounds of 2 by 1.4 by 4.5 give a box of 0.6 by 1.4 by 3.1, a radius of 0.7
            // and extents of 0.3, 0.7 and 1.55. Each capsule center then sits 1.55 or 0.3 from the
            // bounds center and reaches 0.7 further, so the outer faces land back on the original
            // bounds.
            Vector3 size = localBounds.size;
            size.x -= size.y;
            size.z -= size.y;
            Vector3 extents = size * 0.5f;

            float diameter = size.y;
            float radius = extents.y;

            _capsuleRadius = radius;
            _capsuleSqrRadius = radius.Square();

            _localFrontCapsuleCenter = localBounds.center;
            _localFrontCapsuleCenter.y += localBoxCenterDY;
            _localFrontCapsuleCenter.z += extents.z;

            _localFrontLeftCapsuleCenter = _localFrontCapsuleCenter;
            _localFrontLeftCapsuleCenter.x -= extents.x;

            _localFrontRightCapsuleCenter = _localFrontCapsuleCenter;
            _localFrontRightCapsuleCenter.x += extents.x;

            _localRearCapsuleCenter = localBounds.center;
            _localRearCapsuleCenter.y += localBoxCenterDY;
            _localRearCapsuleCenter.z -= extents.z;

            _localRearLeftCapsuleCenter = _localRearCapsuleCenter;
            _localRearLeftCapsuleCenter.x -= extents.x;

            _localRearRightCapsuleCenter = _localRearCapsuleCenter;
            _localRearRightCapsuleCenter.x += extents.x;

            _localLeftCapsuleCenter = localBounds.center;
            _localLeftCapsuleCenter.x -= extents.x;
            _localLeftCapsuleCenter.y += localBoxCenterDY;

            _localRightCapsuleCenter = localBounds.center;
            _localRightCapsuleCenter.x += extents.x;
            _localRightCapsuleCenter.y += localBoxCenterDY;

            // The simplified setup uses one box of the full, unshrunk bounds at the raised center
            // and adds no capsules, so FrontCapsule stays null.
            if (isSimplified)
            {
                BoxCollider boxCollider = _dynamics.gameObject.AddComponent<BoxCollider>();
                boxCollider.material.dynamicFriction = 0f;
                boxCollider.material.staticFriction = 0f;
                boxCollider.material.bounciness = 0f;
                boxCollider.center = _localBoxCenter;
                boxCollider.size = localBounds.size;
                return;
            }

            float bounciness = 0f;

            BoxCollider boxCollider1 = _dynamics.gameObject.AddComponent<BoxCollider>();
            boxCollider1.material.dynamicFriction = 0f;
            boxCollider1.material.staticFriction = 0f;
            boxCollider1.material.bounciness = bounciness;
            boxCollider1.center = _localBoxCenter;
            boxCollider1.size = size;

            CapsuleCollider frontCapsule = _dynamics.gameObject.AddComponent<CapsuleCollider>();
            frontCapsule.material.dynamicFriction = 0f;
            frontCapsule.material.staticFriction = 0f;
            frontCapsule.material.bounciness = bounciness;
            frontCapsule.center = _localFrontCapsuleCenter;
            // Direction 0 lays the capsule along local x. A height of size.x plus the diameter
            // equals the original bounds width, which is 2.0 in the example above.
            frontCapsule.direction = 0;
            frontCapsule.height = size.x + diameter;
            frontCapsule.radius = radius;
            _frontCapsule = frontCapsule;

            CapsuleCollider rearCapsule = _dynamics.gameObject.AddComponent<CapsuleCollider>();
            rearCapsule.material.dynamicFriction = 0f;
            rearCapsule.material.staticFriction = 0f;
            rearCapsule.material.bounciness = bounciness;
            rearCapsule.center = _localRearCapsuleCenter;
            rearCapsule.direction = 0;
            rearCapsule.height = size.x + diameter;
            rearCapsule.radius = radius;

            CapsuleCollider leftCapsule = _dynamics.gameObject.AddComponent<CapsuleCollider>();
            leftCapsule.material.dynamicFriction = 0f;
            leftCapsule.material.staticFriction = 0f;
            leftCapsule.material.bounciness = bounciness;
            leftCapsule.center = _localLeftCapsuleCenter;
            // Direction 2 lays the side capsules along local z, spanning the full original bounds
            // length, which is 4.5 in the example.
            leftCapsule.direction = 2;
            leftCapsule.height = size.z + diameter;
            leftCapsule.radius = radius;

            CapsuleCollider rightCapsule = _dynamics.gameObject.AddComponent<CapsuleCollider>();
            rightCapsule.material.dynamicFriction = 0f;
            rightCapsule.material.staticFriction = 0f;
            rightCapsule.material.bounciness = bounciness;
            rightCapsule.center = _localRightCapsuleCenter;
            rightCapsule.direction = 2;
            rightCapsule.height = size.z + diameter;
            rightCapsule.radius = radius;

			Debug.LogWarning("Colliders: Add right capsule collider");
        }

        internal override void Start()
        {
            base.Start();
            _rollAngle = 0f;
        }

        /// <summary>
        /// Reads the motion back from PhysX first and reports this through the out flag. The result
        /// is always true.
        /// </summary>
        private bool TryRectifyMotion(out bool isMotionUpdatedFromPhysX)
        {
            _dynamics.UpdateMotionFromPhysX();
            isMotionUpdatedFromPhysX = true;
            
            if (!_dynamics.IsOnGround)
            {
                // Runs only in the air, when the collision is an impact or the car is not moving
                // very slowly.
                if (CollisionType == CollisionType.Impact || !_dynamics.IsMovingVerySlowly)
                {
                    Vector3 velocity = _dynamics.Velocity;

                    // One step of gravity, including the extra coefficient, scaled by the dynamics
                    // mass over the rigidbody mass. Example: gravity of -9.81, an extra
                    // coefficient of 0.5, a step of 0.02 and a ratio of 1 give -0.2943, so any
                    // upward or slower downward speed becomes -0.2943.
                    float gravityDY = Physics.gravity.y * (1f + _dynamics.ExtraGravityCoefficient) * Time.deltaTime;
                    float scale = _dynamics.Mass / _dynamics.Rigidbody.mass;
                    gravityDY *= scale;

                    velocity.y = Mathf.Min(velocity.y, gravityDY);

                    _dynamics.Velocity = velocity;
                }
            }
            
            // Roll velocity is zeroed only while the roll angle, to either side, stays at or below
            // this limit, so larger rolls keep their spin.
            if (Mathf.Abs(_dynamics.GetRollAngle()) <= _maxRollAngleToRectifyMotion)
            {
                _dynamics.RollVelocity = 0f;
            }
            
            return true;
        }

        #region COLLISIONS

        /// <summary>
        /// The base update runs first and may itself refresh the motion from PhysX, and a rectify
        /// below overwrites the flag with true. Each branch returns, so at most one event is raised
        /// per update: wall contacts win over opponents, and opponents win over ground.
        /// </summary>
        internal override void Update(out bool isMotionUpdatedFromPhysX)
        {
            base.Update(out isMotionUpdatedFromPhysX);
            if (TryUpdateWallContactPoints())
            {
                TryRaiseEvent(_wallContactPoints, null);
                if (_dynamics.IsHero && !_dynamics.IsReadingReplay)
                {
                    TryRectifyMotion(out isMotionUpdatedFromPhysX);
                }
                return;
            }
            if (TryUpdateOpponentContactPoints())
            {
                TryRaiseEvent(_opponentContactPoints, _opponentDynamics);
                return;
            }
            if (TryUpdateGroundContactPoints())
            {
                TryRaiseEvent(_groundContactPoints, null);
                return;
            }
            // With no contact points found and an exit collision, an event with no points and no
            // opponent is raised.
            if (CollisionType == CollisionType.Exit) TryRaiseEvent(null, null);
        }

        internal override void PreSimulate(float deltaTime)
        {
            base.PreSimulate(deltaTime);
            // The car must be in the air, with its up axis pointing nearly straight down and at
            // least four ground contacts.
            if (_dynamics.IsOnAir
                && _dynamics.LocalToWorld.GetUp().y < -0.9f
                && TryUpdateGroundContactPoints()
                && _groundContactPoints.Count >= 4)
            {
                // This is the magnitude of the velocity. Since it is positive here, the sign below
                // is 1 and the impulse points against the velocity.
                float normalizedSpeed = _dynamics.Velocity.magnitude;
                if (normalizedSpeed > Mathf.Epsilon)
                {
                    float massMomentum = _dynamics.Mass * normalizedSpeed;
                    // Capping at mass times speed keeps the impulse no larger than the car's
                    // momentum. Example: mass 1000, speed 2, damping coefficient 5000 and a step
                    // of 0.02 give min(200, 2000) = 200.
                    float deltaMomentumValue = Mathf.Min
                    (
                        _groundDampingCoefficient * normalizedSpeed * deltaTime,
                        massMomentum
                    );

                    Vector3 deltaMomentum = -Mathf.Sign(normalizedSpeed)
                        * (_dynamics.Velocity / normalizedSpeed)
                        * deltaMomentumValue;

                    // Only the anchor of the ground contacts is used; the impulse is applied
                    // there.
                    ComputeContactPointsData
                    (
                        _groundContactPoints,
                        out Vector3 _,
                        out Vector3 anchor,
                        out Vector3 __
                    );

                    _dynamics.AddImpulseAtAnchor(deltaMomentum, anchor, false);
                }
                // This angular damping sits outside the speed check, so it also runs when the car
                // is nearly still.
                _dynamics.ApplyAngularDampingImpulse(_groundAngularDampingCoefficient, deltaTime, 1f);
            }
            // While a wall is touched, the method returns before the roll angle is refreshed, so
            // _rollAngle keeps its value from the last step without a wall.
            if (IsCollidingWall)
            {
                if (_dynamics.IsOnGround)
                {
                    _dynamics.ApplyAnisotropicDampingImpulse
                    (
                        WallMaterialData.DampingCoefficient, deltaTime,
                        Vector3.zero, 0f, Vector3.up, -1f, 1f
                    );
                }
                return;
			}
			_rollAngle = _dynamics.GetRollAngle();
        }

        internal override float GetSignedMinDistance
        (
            Plane plane, float directionSign, out float signedFrontDistance
        )
        {
            // Signed plane distances of the four corner centers, positive on the normal side, are
            // reduced to a minimum and a maximum.
            Vector3 pointFrontLeft = _dynamics.GetPoint(_localFrontLeftCapsuleCenter);
            float distance = plane.GetDistanceToPoint(pointFrontLeft);
            float minDistance = distance;
            float maxDistance = distance;

            Vector3 pointFrontRight = _dynamics.GetPoint(_localFrontRightCapsuleCenter);
            distance = plane.GetDistanceToPoint(pointFrontRight);
            minDistance = Mathf.Min(minDistance, distance);
            maxDistance = Mathf.Max(maxDistance, distance);

            Vector3 pointRearLeft = _dynamics.GetPoint(_localRearLeftCapsuleCenter);
            distance = plane.GetDistanceToPoint(pointRearLeft);
            minDistance = Mathf.Min(minDistance, distance);
            maxDistance = Mathf.Max(maxDistance, distance);

            Vector3 pointRearRight = _dynamics.GetPoint(_localRearRightCapsuleCenter);
            distance = plane.GetDistanceToPoint(pointRearRight);
            minDistance = Mathf.Min(minDistance, distance);
            maxDistance = Mathf.Max(maxDistance, distance);
               
            // For a positive direction this is the farthest capsule reach along the normal.
            // Otherwise it is the radius minus the smallest distance.
            signedFrontDistance = directionSign > 0f
                ? maxDistance + _capsuleRadius
                : _capsuleRadius - minDistance;

            // Corners on both sides of the plane give 0. Mathf.Sign returns 1 for 0, so a corner
            // lying on the plane counts as positive.
            if (Mathf.Sign(minDistance) != Mathf.Sign(maxDistance)) return 0f;
            // When all corners are behind the plane, a non-zero result comes only if even the
            // nearest corner's capsule stays fully behind it. That negative gap is multiplied by
            // directionSign.
            if (Mathf.Sign(minDistance) == -1f)
            {
                return maxDistance < -_capsuleRadius
                    ? directionSign * (maxDistance + _capsuleRadius)
                    : 0f;
            }
            // Example with radius 0.7 and corner distances from 1.0 to 2.2: direction +1 returns
            // 0.3 with signedFrontDistance 2.9, and direction -1 returns -0.3 with
            // signedFrontDistance -0.3.
            return minDistance > _capsuleRadius
                ? directionSign * (minDistance - _capsuleRadius)
                : 0f;
        }

        #endregion

        #endregion
    }
}
