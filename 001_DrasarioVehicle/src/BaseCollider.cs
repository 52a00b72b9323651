/*
 * Tracks a vehicle's collisions with ground, walls and other bodies, turns them into per-step
 * contact point lists, and reports impact, friction and exit effects through the owning Dynamics.
 * Unity collision callbacks feed TryAddCollision, which sorts each accepted collision into a
 * ground, wall or opponent list and starts activation. Derived classes turn those lists into
 * contact points with the TryUpdate*ContactPoints helpers, which use up the collisions. A
 * four-phase state advanced by PreSimulate and PostSimulate keeps a collision alive for
 * DeactivationTime seconds after contacts stop, and it sets the CollisionType that TryRaiseEvent
 * sends, with LateUpdate stepping Impact to Friction and Exit to Count. Bounds built in
 * TryInitialize back the queries for farthest corners, projections and overlap against another
 * vehicle.
 */
namespace Drasario.Vehicle {
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    using Common;

    public abstract class BaseCollider {
        #region Variables
        /// <summary>
        /// Owning vehicle; nearly every method reads its position, rigidbody or flags, so it must
        /// stay set until Destroy clears it.
        /// </summary>
        protected Dynamics _dynamics = null;

        // satus
        private CollisionType _collisionType = CollisionType.Count;

        /// <summary>
        /// Cleared at the start of Update and OR-ed to true by each TryUpdate*ContactPoints call
        /// that found collisions, so it reflects only the current step.
        /// </summary>
        private bool _isColliding = false;

        /// <summary>
        /// Count means no phase yet; Start puts the collider in Deactivated.
        /// </summary>
        private CollisionState _state = CollisionState.Count;
        private float _deactivationTime = 0.2f;
        /// <summary>
        /// Reset on every state change and advanced only while in Deactivation.
        /// </summary>
        private float _stateTimer = 0.0f;

        // ground
        private MaterialData _groundMaterialData = null;
        /// <summary>
        /// Pending collisions from the callbacks; TryUpdateContactPoints turns them into
        /// _groundContactPoints and clears them, while the contact points stay until the next
        /// conversion or Deactivated.
        /// </summary>
        private List<Collision> _groundCollisions = new List<Collision>();
        protected List<ContactPoint> _groundContactPoints = new List<ContactPoint>();
        protected float _groundDampingCoefficient = 1000.0f;
        protected float _groundAngularDampingCoefficient = 1000.0f;

        // wall
        private MaterialData _wallMaterialData = null;
        private List<Collision> _wallCollisions = new List<Collision>();
        protected List<ContactPoint> _wallContactPoints = new List<ContactPoint>();

        // opponent
        private MaterialData _opponentMaterialData = null;
        private List<Collision> _opponentCollisions = new List<Collision>();
        protected List<ContactPoint> _opponentContactPoints = new List<ContactPoint>();
        /// <summary>
        /// Filled only by opponent collisions with a rigidbody, and cleared again by PostSimulate
        /// and OnCollisionExit.
        /// </summary>
        protected Dynamics _opponentDynamics = null;

        // bounds
        private Bounds _localBounds;

        // collison normal
        private Vector3 _collisionGlobalNormal = Vector3.zero;

        /// <summary>
        /// One args object is reused for every raise, so any handler holding a reference sees its
        /// fields overwritten on the next event.
        /// </summary>
        protected CollisionEventArgs _eventArgs = new CollisionEventArgs();

        // validation delegate
        private CollisionValidationEventHandler _collisionValidationEventHandler = null;
        #endregion

        #region Properties
        [ShowInDebug][FieldColor(0.4f, 0.6f, 0.8f)] public bool IsColliding { get { return _isColliding; } }
        [ShowInDebug][FieldColor(0.4f, 0.6f, 0.8f)] public Bounds LocalBounds { get { return _localBounds; } }
        [ShowInDebug][FieldColor(0.4f, 0.6f, 0.8f)] public CollisionType CollisionType { get { return _collisionType; } }

        /// <summary>
        /// Unlike IsCollidingWall this checks only the contact points, not the material data.
        /// </summary>
        [ShowInDebug][FieldColor(0.4f, 0.6f, 0.8f)] public bool IsCollidingGround { get { return _groundContactPoints.Count > 0; } }
        [ShowInDebug][FieldColor(0.4f, 0.6f, 0.8f)] public bool IsCollidingWall { get { return (_wallMaterialData != null && _wallContactPoints.Count > 0); } }
        [ShowInDebug][FieldColor(0.4f, 0.6f, 0.8f)] public bool IsCollidingOpponent { get { return _opponentContactPoints.Count > 0; } }
        [ShowInDebug][FieldColor(0.4f, 0.6f, 0.8f)] public bool IsCollidingHero { get { return (_opponentDynamics != null && _opponentDynamics.IsHero); } }

        [FieldColor(0.4f, 0.6f, 0.8f)] public CollisionState State { get { return _state; } }
        [ShowInDebug][FieldColor(0.4f, 0.6f, 0.8f)] public bool IsActivated { get { return _state == CollisionState.Activated; } }
        /// <summary>
        /// True in both Activation and Activated, while IsActivated is true only in Activated.
        /// </summary>
        [ShowInDebug][FieldColor(0.4f, 0.6f, 0.8f)] public bool IsActive { get { return (_state == CollisionState.Activation || _state == CollisionState.Activated); } }
        [FieldColor(0.6f, 0.8f, 0.4f)]
        public float DeactivationTime {
            get { return _deactivationTime; }

            // Negative values become zero; with zero, the first UpdateState in Deactivation ends
            // it, because the timer plus any non-negative deltaTime is at least zero.
            set { _deactivationTime = Mathf.Max(0.0f, value); }
        }
        [ShowInDebug][FieldColor(0.4f, 0.6f, 0.8f)] public bool IsDeactivated { get { return _state == CollisionState.Deactivated; } }

        /// <summary>
        /// Removing before adding keeps a handler from being subscribed twice, so it runs once per
        /// collision however often it is added.
        /// </summary>
        public event CollisionValidationEventHandler CollisionValidationEventHandler {
            add {
                _collisionValidationEventHandler -= value;
                _collisionValidationEventHandler += value;
            }

            remove {
                _collisionValidationEventHandler -= value;
            }
        }

        [ShowInDebug][FieldColor(0.4f, 0.6f, 0.8f)] public MaterialData GroundMaterialData { get { return _groundMaterialData; } }
        /// <summary>
        /// ToArray hands out a copy, so callers cannot change the live list.
        /// </summary>
        [ShowInDebug][FieldColor(0.4f, 0.6f, 0.8f)] public ContactPoint[] GroundContactPoints { get { return _groundContactPoints.ToArray(); } }

        [ShowInDebug][FieldColor(0.4f, 0.6f, 0.8f)] public MaterialData WallMaterialData { get { return _wallMaterialData; } }
        [ShowInDebug][FieldColor(0.4f, 0.6f, 0.8f)] public ContactPoint[] WallContactPoints { get { return _wallContactPoints.ToArray(); } }

        [ShowInDebug][FieldColor(0.4f, 0.6f, 0.8f)] public ContactPoint[] VehicleContactPoints { get { return _opponentContactPoints.ToArray(); } }

        [HideInInspector]public Vector3 CollisionGlobalNormal {
            get { return _collisionGlobalNormal; }
        }

        [HideInInspector]public CollisionEventArgs EventArgs {
            get { return _eventArgs; }
        }
        #endregion

        /// <summary>
        /// Mirrors the last value passed to EnableCollisionBetweenVehicles.
        /// </summary>
        internal static bool IsCollisionBetweenVehiclesEnabled = false;

        /// <summary>
        /// Turns collisions of the "Ignore Raycast" layer with itself on or off in the physics
        /// settings and records the choice.
        /// </summary>
        public static void EnableCollisionBetweenVehicles(bool isEnabled) {
            int ungroupedLayer = LayerMask.NameToLayer("Ignore Raycast");
            Physics.IgnoreLayerCollision(ungroupedLayer, ungroupedLayer, !isEnabled);

            IsCollisionBetweenVehiclesEnabled = isEnabled;
        }

        internal BaseCollider(Dynamics dynamics) {
            _dynamics = dynamics;
        }

        /// <summary>
        /// Releases references for safe destroy.
        /// </summary>
        internal virtual void Destroy() {
            // After this, the lists and the args are null, so Destroy must be the last call on the
            // object.
            _dynamics = null;

            if (_groundCollisions != null) {
                _groundCollisions.Clear();
                _groundCollisions = null;
            }

            if (_groundContactPoints != null) {
                _groundContactPoints.Clear();
                _groundContactPoints = null;
            }

            if (_wallCollisions != null) {
                _wallCollisions.Clear();
                _wallCollisions = null;
            }

            if (_wallContactPoints != null) {
                _wallContactPoints.Clear();
                _wallContactPoints = null;
            }

            if (_opponentCollisions != null) {
                _opponentCollisions.Clear();
                _opponentCollisions = null;
            }

            if (_opponentContactPoints != null) {
                _opponentContactPoints.Clear();
                _opponentContactPoints = null;
            }

            _opponentDynamics = null;

            if (_eventArgs != null) {
                _eventArgs.Destroy();
                _eventArgs = null;
            }
        }

        internal bool TryInitialize(bool isSimplified) {
            // compute local bounds
            var meshRenderers = _dynamics.Transform.FindChildRecursively("Bundle").FindChildrenComponentsRecursively(typeof(MeshRenderer));
            // Fails when the "Bundle" child holds no mesh renderer, before any collider is
            // touched.
            if (meshRenderers == null || meshRenderers.Length == 0) {
                return false;
            }

            // make sure colliders are unused
            var colliders = _dynamics.Transform.FindComponentsRecursively(typeof(Collider));
            // Removes every Collider under the vehicle before the rigidbody check, so a later
            // failure still leaves it without them; Object.Destroy applies at the end of the
            // frame.
            foreach (var collider in colliders) {
                UnityEngine.Object.Destroy(collider);
            }

            // fails if no rigid body on dynamics
            if (_dynamics.Rigidbody == null) {
                return false;
            }

            Bounds localBounds;

            // encapsulate bounds
            localBounds = new Bounds();

            // encapsulates P bounds
            foreach (var meshRenderer in meshRenderers) {
                var mr = (MeshRenderer)meshRenderer;
                // Only the first renderer whose name has both this prefix and "RES" is used; the
                // break stops after it.
                if (!mr.name.Contains("MergedMesh Car_osp_") || !mr.name.Contains("RES"))
                    continue;

                // A default Bounds is a zero-size box at the origin, so Encapsulate grows the box
                // from that point.
                localBounds.Encapsulate(mr.bounds);
                break;
            }

            // encapsulates line bounds (if needed)
            foreach (var meshRenderer in meshRenderers) {
                var mr = (MeshRenderer)meshRenderer;
                // The second pass takes the first renderer with the other prefix in the same way,
                // so at most two renderers shape the bounds.
                if (!mr.name.Contains("MergedMesh Car_osl_") || !mr.name.Contains("RES"))
                    continue;

                localBounds.Encapsulate(mr.bounds);
                break;
            }

            // check encapsulated bounds has valid size
            if (localBounds.size.sqrMagnitude < 0.1f) {
                // A squared diagonal under 0.1 (a diagonal under about 0.32) is treated as no
                // match.
                Debug.LogError("BaseCollider.TryInitialize: No valid mesh renderer named \"MergedMesh Car_osp_...\" or \"MergedMesh Car_osl_...\" !");
                return false;
            }

            // Raising the center by 0.05 and shrinking the height by 0.05 lifts the bottom by
            // 0.075 and the top by 0.025; a box with center y 0.6 and height 1.2 spans 0.0 to 1.2
            // before and 0.075 to 1.225 after.
            float adjust = 0.1f;

            Vector3 center = localBounds.center;
            center.y += 0.5f * adjust;
            localBounds.center = center;

            Vector3 size = localBounds.size;
            size.y -= 0.5f * adjust;
            localBounds.size = size;

            Initialize(localBounds, isSimplified);
            return true;
        }

        protected virtual void Initialize(Bounds localBounds, bool isSimplified) {
            // Keeps the bounds for the geometric queries, then moves the rigidbody's center of
            // mass to the bounds' center height, keeping its x and z from LocalCenterOfMass.
            _localBounds = localBounds;

            var currentCenter = _dynamics.LocalCenterOfMass;
            float newYCenter = localBounds.center.y;
            _dynamics.Rigidbody.centerOfMass = new Vector3(currentCenter.x, newYCenter, currentCenter.z);
        }

        private bool TryAddCollision(Collision collision) {
            // A finished opponent takes no collisions at all.
            if (_dynamics.IsOpponent && _dynamics.IsRaceFinished)
                return false;

            var defaultMaterialData = _dynamics.MeshColliderToMaterial != null ? _dynamics.MeshColliderToMaterial.DefaultMaterialData : null;

            var meshCollider = collision.collider as MeshCollider;

            // A non-mesh collider, or a vehicle with no material map, is treated as an opponent
            // hit, which needs the vehicle to be activated.
            if (meshCollider == null || _dynamics.MeshColliderToMaterial == null) {
                if (!_dynamics.IsActivated) {
                    return false;
                }

                if (collision.rigidbody != null) {
                    // An out argument is always assigned, so _opponentDynamics is overwritten even
                    // when the lookup fails; a hit without a rigidbody leaves it as it was.
                    if (Dynamics.TryGetInstance(collision.rigidbody, out _opponentDynamics) == false)
                        return false;

                    if (_opponentDynamics.IsOpponent && _opponentDynamics.IsRaceFinished)
                        return false;
                }

                // Opponent hits take the default material, which is null when there is no material
                // map.
                _opponentMaterialData = defaultMaterialData;
                _opponentCollisions.Add(collision);
                TryActivate();
                return true;
            }

            MaterialData materialData;

            // A mesh collider with no mapped material falls back to the default one and is dropped
            // only when there is none.
            bool success = _dynamics.MeshColliderToMaterial.TryGetMaterialDataFromMeshCollider(meshCollider, out materialData);
            if (!success) {
                if (defaultMaterialData == null) {
                    return false;
                }

                materialData = defaultMaterialData;
            }

            // With no subscriber, every mesh collision is rejected, so ground and wall contacts
            // need a validation handler.
            var eventHandler = _collisionValidationEventHandler;
            if (eventHandler == null) {
                return false;
            }

            bool isValid;
            eventHandler(this, materialData, collision, out isValid);
            if (isValid == false) {
                return false;
            }

            // The latest valid collision decides the ground or wall material, so with several
            // contacts the last one reported wins.
            if (materialData.IsGround) {
                _groundMaterialData = materialData;
                _groundCollisions.Add(collision);
            } else {
                _wallMaterialData = materialData;
                _wallCollisions.Add(collision);
            }

            TryActivate();
            return true;
        }

        /// <summary>
        /// Puts the collider back in Deactivated with empty lists and cleared args, ready for a new
        /// run.
        /// </summary>
        internal virtual void Start() {
            _isColliding = false;

            // satus
            _state = CollisionState.Deactivated;
            _stateTimer = 0.0f;

            // ground
            _groundMaterialData = null;
            _groundCollisions.Clear();
            _groundContactPoints.Clear();

            // wall
            _wallMaterialData = null;
            _wallCollisions.Clear();
            _wallContactPoints.Clear();

            // opponent
            _opponentMaterialData = null;
            _opponentCollisions.Clear();
            _opponentContactPoints.Clear();
            _opponentDynamics = null;

            // eventArgs
            _eventArgs.Clear();
        }

        internal void OnCollisionEnter(Collision collision) {
            // Collisions that arrive before motion is initialized are ignored.
            if (_dynamics.IsMotionInitialized) {
                TryAddCollision(collision);
            }
        }

        internal void OnCollisionStay(Collision collision) {
            // Stay events add the same collision again each step; while contact lasts, TryActivate
            // keeps pulling the state out of Deactivation.
            if (_dynamics.IsMotionInitialized) {
                TryAddCollision(collision);
            }
        }

        /// <summary>
        /// Clears every pending collision, not only the one that ended; contact points and
        /// materials stay until the next conversion or Deactivated.
        /// </summary>
        internal void OnCollisionExit(Collision collision) {
            // ground
            _groundCollisions.Clear();

            // WARNING : do not reset groundMaterialData

            // wall
            _wallCollisions.Clear();

            // WARNING : do not reset wallMaterialData

            // opponent
            _opponentCollisions.Clear();

            // WARNING : do not reset opponentMaterialData

            _opponentDynamics = null;
        }

        /// <summary>
        /// Deactivated moves to Activation and returns true; Deactivation jumps straight back to
        /// Activated (keeping the current collision type) but returns false, as do all other
        /// phases.
        /// </summary>
        internal bool TryActivate() {
            if (this.IsDeactivated) {
                return TrySetState(CollisionState.Activation);
            } else if (_state == CollisionState.Deactivation) {
                TrySetState(CollisionState.Activated);
            }

            return false;
        }

        /// <summary>
        /// Activated moves to Deactivation to start the grace timer; Activation goes straight to
        /// Deactivated, so a collision first seen in the same step it ends never reaches Activated.
        /// </summary>
        internal bool TryDeactivate() {
            if (this.IsActivated) {
                return TrySetState(CollisionState.Deactivation);
            } else if (_state == CollisionState.Activation) {
                TrySetState(CollisionState.Deactivated);
            }

            return false;
        }

        /// <summary>
        /// Forces Deactivated with no grace time, which also resets materials and contact points
        /// and sets the Exit type when the state changes.
        /// </summary>
        internal void Deactivate() {
            TrySetState(CollisionState.Deactivated);
        }

        /// <summary>
        /// Activation lasts exactly one call; Deactivation ends once the timer reaches
        /// DeactivationTime, e.g. four steps of 0.05 s with the 0.2 s default.
        /// </summary>
        private void UpdateState(float deltaTime) {
            switch (_state) {
                case CollisionState.Activation:
                    TrySetState(CollisionState.Activated);
                    break;

                case CollisionState.Deactivation:
                    _stateTimer += deltaTime;
                    if (_stateTimer >= _deactivationTime) {
                        TrySetState(CollisionState.Deactivated);
                    }
                    break;
            }
        }

        private bool _TrySetState(CollisionState state) {
            // Same-state requests do nothing and return false, so the side effects in TrySetState
            // run only on a real change.
            if (_state == state) {
                return false;
            }

            _state = state;
            _stateTimer = 0.0f;
            return true;
        }

        /// <summary>
        /// Activation always marks an Impact; Activated sets Friction only if no Impact is pending,
        /// so an Impact survives until LateUpdate turns it into Friction.
        /// </summary>
        private bool TrySetState(CollisionState state) {
            if (_TrySetState(state) == false) {
                return false;
            }

            switch (state) {
                case CollisionState.Activation:
                    // update collision type
                    _collisionType = CollisionType.Impact;
                    break;

                case CollisionState.Activated:
                    // update collision type
                    if (_collisionType != CollisionType.Impact) {
                        _collisionType = CollisionType.Friction;
                    }
                    break;

                // Deactivated sets Exit, which TryRaiseEvent sends with cleared args until
                // LateUpdate turns it into Count.
                case CollisionState.Deactivated:
                    _isColliding = false;

                    // update collision type
                    _collisionType = CollisionType.Exit;

                    // reset collision materials
                    _groundMaterialData = null;
                    _wallMaterialData = null;
                    _opponentMaterialData = null;

                    // reset contact points
                    _groundContactPoints.Clear();
                    _wallContactPoints.Clear();
                    _opponentContactPoints.Clear();
                    break;
            }

            return true;
        }

        /// <summary>
        /// Sums positions and normals; only with more than one point is the position averaged and
        /// the normal normalized, so a single point is used as is and an empty list gives a zero
        /// position and normal.
        /// </summary>
        protected void ComputeContactPointsData(List<ContactPoint> contactPoints, out Vector3 contactPosition, out Vector3 contactAnchor, out Vector3 contactNormal) {
            int length = contactPoints.Count;

            contactPosition = Vector3.zero;
            contactNormal = Vector3.zero;
            for (int i = 0; i < length; i++) {
                ContactPoint cp = contactPoints[i];
                contactPosition = contactPosition + cp.point;
                contactNormal = contactNormal + cp.normal;
            }

            if (length > 1) {
                // average position for multiple contact points
                contactPosition = contactPosition / length;

                // normalize normal
                contactNormal.Normalize();
            }

            // diff to provide local coordinates, relative to dynamic's position
            contactAnchor = contactPosition - _dynamics.Position;
        }

        /// <summary>
        /// Always clears the output first, so an empty input leaves no contact points and returns
        /// false.
        /// </summary>
        private bool TryUpdateContactPoints(List<Collision> inCollisions, List<ContactPoint> outContactPoints) {
            // clear contact points
            outContactPoints.Clear();

            if (inCollisions.Count == 0)
                return false;

            // get contact data from collisions
            for (int i = 0; i < inCollisions.Count; i++) {
                var contacts = inCollisions[i].contacts;
                foreach (var contactPoint in contacts) {
                    bool exists = false;
                    for (int j = 0; j < outContactPoints.Count; j++) {
                        // Points already in the list (by IsEqualTo with a Mathf.Epsilon tolerance)
                        // are skipped, so the same contact from repeated Stay events is kept once.
                        if (outContactPoints[j].point.IsEqualTo(contactPoint.point, Mathf.Epsilon)) {
                            exists = true;
                        }
                    }

                    if (!exists) {
                        outContactPoints.Add(contactPoint);
                    }
                }
            }

            // clear collisions
            inCollisions.Clear();

            return true;
        }

        /// <summary>
        /// A wall or opponent contact counts as an obstacle when the DotProduct of its normal and
        /// direction is below -1 + tolerance; with a tolerance of 0.3 the threshold is -0.7, so a
        /// normal facing straight back at the direction (-1) counts and a side normal (0) does not.
        /// </summary>
        internal bool HasObstacle(Vector3 direction, float dotProductTolerance) {
            float minTolerance = -1.0f + dotProductTolerance;

            // check contact with wall
            for (int i = 0; i < _wallContactPoints.Count; i++) {
                ContactPoint contactPoint = _wallContactPoints[i];
                if (contactPoint.normal.DotProduct(direction) < minTolerance) {
                    return true;
                }
            }

            // check contact with opponent
            for (int i = 0; i < _opponentContactPoints.Count; i++) {
                if (_opponentContactPoints[i].normal.DotProduct(direction) < minTolerance) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The three helpers share TryUpdateContactPoints and OR their result into _isColliding, so
        /// any one list with collisions marks the step as colliding.
        /// </summary>
        protected bool TryUpdateGroundContactPoints() {
            bool success = TryUpdateContactPoints(_groundCollisions, _groundContactPoints);

            _isColliding |= success;

            return success;
        }

        protected bool TryUpdateWallContactPoints() {
            bool success = TryUpdateContactPoints(_wallCollisions, _wallContactPoints);

            _isColliding |= success;

            return success;
        }

        protected bool TryUpdateOpponentContactPoints() {
            bool success = TryUpdateContactPoints(_opponentCollisions, _opponentContactPoints);

            _isColliding |= success;

            return success;
        }

        /// <summary>
        /// Clears _isColliding before derived classes add contacts, and stores the direction of the
        /// velocity change since PreviousVelocity, or zero when the velocity did not change.
        /// </summary>
        internal virtual void Update(out bool isMotionUpdatedFromPhysX) {
            _isColliding = false;

            isMotionUpdatedFromPhysX = false;

            // update collision normal
            if (_dynamics.Rigidbody != null) {
                var collisionNormal = _dynamics.Rigidbody.velocity - _dynamics.PreviousVelocity;
                _collisionGlobalNormal = (collisionNormal != Vector3.zero ? collisionNormal.normalized : collisionNormal);
            }
        }

        /// <summary>
        /// Steps a one-step Impact to Friction and an Exit to Count, so each is seen for one cycle
        /// before the next type.
        /// </summary>
        internal virtual void LateUpdate() {
            switch (_collisionType) {
                case CollisionType.Impact:
                    _collisionType = CollisionType.Friction;
                    break;

                case CollisionType.Exit:
                    _collisionType = CollisionType.Count;
                    break;
            }
        }

        internal virtual void PreSimulate(float deltaTime) {
            UpdateState(deltaTime);
        }

        /// <summary>
        /// Drops any unconverted collisions and the opponent, then starts or ends deactivation; a
        /// collision added again before the next PreSimulate brings the state back.
        /// </summary>
        internal virtual void PostSimulate(float deltaTime) {
            // ground
            _groundCollisions.Clear();

            // wall
            _wallCollisions.Clear();

            // opponent
            _opponentCollisions.Clear();
            _opponentDynamics = null;

            TryDeactivate();
        }

        internal virtual float GetSignedMinDistance(Plane plane, float directionSign, out float signedFrontDistance) {
            // The base version uses only the vehicle's position and returns the same value for
            // both outputs; directionSign flips which side of the plane counts as positive.
            float signedDistance = directionSign * plane.GetDistanceToPoint(_dynamics.Position);

            signedFrontDistance = signedDistance;

            return signedDistance;
        }

        /// <summary>
        /// Computes the farthest position relative to a 3D direction, in local space.
        /// Ex : if localDirection is Vector3.up, the position returned is that of the bounds corner that is the farthest towards top altitude.
        /// </summary>
        /// <param name="localDirection">Direction (in local space) to compute farthest position from.</param>
        /// <returns>Farthest local position location.</returns>
        private Vector3 GetLocalFarthestPosition(Vector3 localDirection) {
            Vector3 farLocalPosition;

            // The corner is taken from ±extents around the local origin (the bounds center is not
            // added), and a zero component picks the positive side; direction (-1, 0, 2) gives
            // (-ex, ey, ez).
            farLocalPosition.x = (localDirection.x < 0.0f) ? -_localBounds.extents.x : _localBounds.extents.x;
            farLocalPosition.y = (localDirection.y < 0.0f) ? -_localBounds.extents.y : _localBounds.extents.y;
            farLocalPosition.z = (localDirection.z < 0.0f) ? -_localBounds.extents.z : _localBounds.extents.z;

            return farLocalPosition;
        }

        internal Vector3 GetFarthestPosition(Vector3 direction) {
            // Turns the direction into local space, picks the corner, then maps it back to world
            // space around the vehicle's position.
            var localDirection = _dynamics.GetLocalVector(direction);

            Vector3 localFarthestPosition = this.GetLocalFarthestPosition(localDirection);

            return _dynamics.Position + _dynamics.GetVector(localFarthestPosition);
        }

        private Vector3 GetLocalProjectionPosition(Vector3 localDirection) {
            // Scales the direction until it first meets a face of the ±extents box: the factor is
            // the smallest |extent / component| over the non-zero components.
            float projectionCoefficient = localDirection.x != 0.0f ? Mathf.Abs(_localBounds.extents.x / localDirection.x) : float.MaxValue;

            projectionCoefficient = (localDirection.y != 0.0f) ? Mathf.Min(projectionCoefficient, Mathf.Abs(_localBounds.extents.y / localDirection.y)) : projectionCoefficient;
            projectionCoefficient = (localDirection.z != 0.0f) ? Mathf.Min(projectionCoefficient, Mathf.Abs(_localBounds.extents.z / localDirection.z)) : projectionCoefficient;

            // An all-zero direction leaves the factor at MaxValue and returns the origin; with
            // extents (1, 0.5, 2) and direction (0, 0.5, 1) the factors are 1 and 2, so the result
            // (0, 0.5, 1) lies on the top face.
            if (projectionCoefficient == float.MaxValue)
                return Vector3.zero;

            return projectionCoefficient * localDirection;
        }

        internal Vector3 GetProjectionPosition(Vector3 direction) {
            var localDirection = _dynamics.GetLocalVector(direction);

            var localProjection = GetLocalProjectionPosition(localDirection);

            return _dynamics.Position + _dynamics.GetVector(localProjection);
        }

        private void ComputeOverlappingData(Dynamics opponentDynamics, Axis axis, out float localOffset, out float localOverlappingCoefficient) {
            // up/down max overlapping
            BaseCollider opponentCollider = opponentDynamics.Collider;

            // Projects the opponent's farthest corners along this vehicle's axis into its local
            // frame and compares them with its own ±extent on that axis.
            var localPosX = _dynamics.GetAxis(axis);

            var posMax = opponentCollider.GetFarthestPosition(localPosX);
            var posMaxLocal = _dynamics.GetLocalPoint(posMax);

            var posMin = opponentCollider.GetFarthestPosition(-localPosX);
            var posMinLocal = _dynamics.GetLocalPoint(posMin);


            float extentX = this._localBounds.extents[(int)axis];
            localOffset = 0.0f;
            localOverlappingCoefficient = 0.0f;

            // Opponent wholly beyond +extent gives a positive gap offset; overlapping from the
            // positive side gives a coefficient in [0, 1); spanning the whole size gives 1. With
            // extent 1, an opponent from 0.5 to 3 gives (1 - 0.5) / 2 = 0.25, and one from 2 to 4
            // gives offset 1.
            if (posMaxLocal[(int)axis] > extentX) {
                if (posMinLocal[(int)axis] > extentX) {
                    localOffset = posMinLocal[(int)axis] - extentX;
                }
                else if (posMinLocal[(int)axis] > -extentX) {
                    var sizeX = this._localBounds.size[(int)axis];
                    localOverlappingCoefficient = (extentX - posMinLocal[(int)axis]) / sizeX;
                }
                else {
                    localOverlappingCoefficient = 1.0f;
                }
            }
            else if (posMaxLocal[(int)axis] > -extentX) {
                // Here the opponent's far end lies inside the box, and the sign marks overlap from
                // the negative side: the coefficient is in [-1, 0), so a far end at -0.5 with
                // extent 1 gives (-1 + 0.5) / 2 = -0.25.
                var sizeX = this._localBounds.size[(int)axis];
                localOverlappingCoefficient = (-extentX - posMaxLocal[(int)axis]) / sizeX;
            }
            else {
                // Opponent wholly below -extent gives a gap offset of zero or less.
                localOffset = posMaxLocal[(int)axis] + extentX;
            }
        }

        internal void ComputeOverlappingData(Dynamics opponentDynamics, out Vector3 localOffset, out Vector3 localOverlappingCoefficient) {
            BaseCollider opponentCollider = opponentDynamics.Collider;

            localOffset = Vector3.zero;
            localOverlappingCoefficient = Vector3.zero;
            // Runs each axis from Axis.Lateral up to Axis.Count and stores the results by the
            // axis's integer value as a vector component.
            for (Axis axis = Axis.Lateral; axis < Axis.Count; axis++) {
                float outOffset, outOverlap;
                ComputeOverlappingData(opponentDynamics, axis, out outOffset, out outOverlap);
                localOffset[((int)axis)] = outOffset;
                localOverlappingCoefficient[((int)axis)] = outOverlap;
            }
            return;
        }

        private void RaiseEvent(List<ContactPoint> contactPoints, Dynamics opponentDynamics) {
            // set collision type
            _eventArgs.CollisionType = _collisionType;

            // set dynamics, material data
            _eventArgs.OpponentDynamics = opponentDynamics;
            // Copies the materials of the last accepted collisions, which may be stale until
            // Deactivated clears them.
            _eventArgs.OpponentMaterialData = _opponentMaterialData;
            _eventArgs.GroundMaterialData = _groundMaterialData;
            _eventArgs.WallMaterialData = _wallMaterialData;

            // get collision position
            Vector3 contactPosition;
            Vector3 contactAnchor;
            Vector3 contactNormal;
            ComputeContactPointsData(contactPoints, out contactPosition, out contactAnchor, out contactNormal);

            _eventArgs.Position = contactPosition;
            _eventArgs.LocalPosition = _dynamics.GetLocalVector(contactAnchor);

            // compute normal relative to dynamics
            _eventArgs.Normal = contactNormal;
            _eventArgs.LocalNormal = _dynamics.GetLocalVector(contactNormal);

            // get relative velocity
            Vector3 velocity = _dynamics.GetVelocityAtPosition(contactPosition);

            if (opponentDynamics != null) {
                velocity -= opponentDynamics.GetVelocityAtPosition(contactPosition);
            }

            // compute normal velocity magnitude
            float normalVelocityMagnitude = Mathf.Abs(velocity.DotProduct(contactNormal));

            // compute impulse to velocity coefficient
            float normalImpulseCoefficient = _dynamics.GetImpulseToVelocityCoefficient(contactAnchor, contactNormal, contactAnchor, contactNormal);

            // compute normalImpulse
            if (Mathf.Abs(normalImpulseCoefficient) > Mathf.Epsilon) {
                // With a coefficient near zero, NormalImpulse is not assigned and keeps the value
                // left by an earlier raise.
                _eventArgs.NormalImpulse = Mathf.Abs(normalVelocityMagnitude / normalImpulseCoefficient);
            }

            _eventArgs.NormalVelocityInKmph = normalVelocityMagnitude * Constants.MpsToKmph;

            // compute tangent velocity magnitude
            Vector3 tangentVelocity = velocity - contactNormal * velocity.DotProduct(contactNormal);
            float tangentVelocityMagnitude = tangentVelocity.magnitude;

            // compute tangential velocity in km/h
            if (tangentVelocityMagnitude > Mathf.Epsilon) {
                _eventArgs.TangentialVelocityInKmph = tangentVelocityMagnitude * Constants.MpsToKmph;

                // The absolute velocity field is given the tangential speed, the same as
                // TangentialVelocityInKmph.
                _eventArgs.AbsVelocityInKmph = tangentVelocityMagnitude * Constants.MpsToKmph;

                var tangent = tangentVelocity / tangentVelocityMagnitude;
                _eventArgs.Tangent = tangent;
                _eventArgs.LocalTangent = _dynamics.GetLocalVector(tangent);
            }
            else {
                // With no sliding motion the tangent fields are zeroed instead of dividing by a
                // near-zero length.
                _eventArgs.TangentialVelocityInKmph = 0.0f;
                _eventArgs.AbsVelocityInKmph = 0.0f;
                _eventArgs.Tangent = Vector3.zero;
                _eventArgs.LocalTangent = Vector3.zero;
            }

            // raise event
            _dynamics.TryRaiseFxEvent(_eventArgs);
        }

        protected bool TryRaiseEvent(List<ContactPoint> contactPoints = null, Dynamics opponentDynamics = null) {
            // Nothing is sent while motion is locked, after LateUpdate has moved Exit to Count, or
            // when the vehicle does not want FX events.
            if (_dynamics.IsMotionLocked || _collisionType == CollisionType.Count || _dynamics.HasToRaiseFxEvent == false) {
                return false;
            }

            // raise event
            switch (_collisionType) {
                // Impact and Friction both fill the args from the contact points; callers must
                // pass a list for these types.
                case CollisionType.Impact:
                    RaiseEvent(contactPoints, opponentDynamics);
                    break;

                case CollisionType.Friction:
                    RaiseEvent(contactPoints, opponentDynamics);
                    break;

                case CollisionType.Exit:
                    // Exit sends a cleared args object carrying only the type, since there are no
                    // contacts to describe.
                    _eventArgs.Clear();
                    _eventArgs.CollisionType = CollisionType.Exit;
                    _dynamics.TryRaiseFxEvent(_eventArgs);
                    break;
            }

            return true;
        }
    }
}
