/*
 * Describes one collision of the vehicle: what it hit, where, along which normal and tangent, how
 * hard and how fast. The three material slots for opponent, ground and wall double as hit flags,
 * and MaterialData picks one of them by a fixed priority. IsCollidingGround and IsCollidingWall
 * are null checks on their material slots, while IsCollidingOpponent checks the opponent dynamics
 * reference. Setters are internal, and four numeric ones clamp on write, so readers see no
 * negative values or values past the caps. Clear returns every field to its initial value, while
 * Destroy drops the dynamics and the ground and wall material references.
 */
namespace Drasario.Vehicle
{
    using UnityEngine;

    public class CollisionEventArgs : BaseEventArgs
    {
        private Dynamics _opponentDynamics;

        private MaterialData _opponentMaterialData;

        private MaterialData _groundMaterialData;

        private MaterialData _wallMaterialData;

        private float _normalImpulse;

        private float _normalVelocityInKmph;

        private float _tangentialVelocityInKmph;

        private float _absVelocityInKmph;

        /// <summary>
        /// CollisionType.Count is the value before a type is assigned and the one Clear restores,
        /// so it marks a payload that carries no collision type.
        /// </summary>
        private CollisionType _collisionType = CollisionType.Count;

        private Vector3 _position = Vector3.zero;

        private Vector3 _localPosition = Vector3.zero;

        private Vector3 _normal = Vector3.zero;

        private Vector3 _localNormal = Vector3.zero;

        private Vector3 _tangent = Vector3.zero;

        private Vector3 _localTangent = Vector3.zero;

        internal CollisionEventArgs() : base(EventType.Collision)
        {

        }

        public CollisionType CollisionType
        {
            get
            {
                return this._collisionType;
            }

            internal set
            {
                this._collisionType = value;
            }
        }

        public Dynamics OpponentDynamics
        {
            get
            {
                return this._opponentDynamics;
            }

            internal set
            {
                this._opponentDynamics = value;
            }
        }

        public MaterialData OpponentMaterialData
        {
            get
            {
                return this._opponentMaterialData;
            }

            internal set
            {
                this._opponentMaterialData = value;
            }
        }

        /// <summary>
        /// True whenever opponent dynamics were supplied; OpponentMaterialData is not consulted, so
        /// an opponent without material data still counts as a hit.
        /// </summary>
        public bool IsCollidingOpponent
        {
            get
            {
                return (this._opponentDynamics != null);
            }
        }

        public MaterialData GroundMaterialData
        {
            get
            {
                return this._groundMaterialData;
            }

            internal set
            {
                this._groundMaterialData = value;
            }
        }

        public bool IsCollidingGround
        {
            get
            {
                return (this._groundMaterialData != null);
            }
        }

        public MaterialData WallMaterialData
        {
            get
            {
                return this._wallMaterialData;
            }

            internal set
            {
                this._wallMaterialData = value;
            }
        }

        public bool IsCollidingWall
        {
            get
            {
                return (this._wallMaterialData != null);
            }
        }

        /// <summary>
        /// Priority is wall, then ground, then opponent: if both wall and ground data are set, the
        /// wall's is returned, and the opponent's is used only when the other two are null, in
        /// which case the result can itself be null.
        /// </summary>
        public MaterialData MaterialData
        {
            get
            { 
                if (this._wallMaterialData != null)
                    return this._wallMaterialData;
                
                if (this._groundMaterialData != null)
                    return this._groundMaterialData;   
                
                return this._opponentMaterialData;
            }
        }

        /// <summary>
        /// Falls back to an empty string when no slot holds material data, so callers get a string
        /// rather than null in that case.
        /// </summary>
        public string MaterialName
        {
            get
            { 
                MaterialData materialData = this.MaterialData;

                if (materialData == null)
                    return string.Empty;
                
                return materialData.MaterialName;
            }
        }

        public Vector3 Position
        {
            get
            {
                return this._position;
            }

            internal set
            {
                this._position = value;
            }
        }

        public Vector3 LocalPosition
        {
            get
            {
                return this._localPosition;
            }

            internal set
            {
                this._localPosition = value;
            }
        }

        public Vector3 Normal
        {
            get
            {
                return this._normal;
            }

            internal set
            {
                this._normal = value;
            }
        }

        public Vector3 LocalNormal
        {
            get
            {
                return this._localNormal;
            }

            internal set
            {
                this._localNormal = value;
            }
        }

        public float NormalImpulse
        {
            get
            {
                return this._normalImpulse;
            }

            internal set
            {
                // Clamped to 0..999 on write: an impulse of -3 is stored as 0 and one of 1500 as
                // 999.
                this._normalImpulse = Mathf.Clamp(value, 0, 999);
            }
        }

        public float NormalVelocityInKmph
        {
            get
            {
                return this._normalVelocityInKmph;
            }

            internal set
            {
                // Like the tangential and absolute speeds below, clamped to 0..399 km/h, so 420 is
                // stored as 399 and any negative value as 0.
                this._normalVelocityInKmph = Mathf.Clamp(value, 0, 399);
            }
        }

        public Vector3 Tangent
        {
            get
            {
                return this._tangent;
            }

            internal set
            {
                this._tangent = value;
            }
        }

        public Vector3 LocalTangent
        {
            get
            {
                return this._localTangent;
            }

            internal set
            {
                this._localTangent = value;
            }
        }

        public float TangentialVelocityInKmph
        {
            get
            {
                return this._tangentialVelocityInKmph;
            }

            internal set
            {
                this._tangentialVelocityInKmph = Mathf.Clamp(value, 0, 399);
            }
        }

        public float AbsVelocityInKmph
        {
            get
            {
                return this._absVelocityInKmph;
            }

            internal set
            {
                this._absVelocityInKmph = Mathf.Clamp(value, 0, 399);
            }
        }

        public override void Destroy()
        {
            // After the base teardown, drops the references to the opponent dynamics and to the
            // ground and wall material data. As a result, IsCollidingOpponent, IsCollidingGround
            // and IsCollidingWall all read false afterwards.
            base.Destroy();

            this._opponentDynamics = null;
            this._groundMaterialData = null;
            this._wallMaterialData = null;
        }

        /// <summary>
        /// The opponent material is reset with the others, so a cleared payload (an Exit) names no
        /// material.
        /// </summary>
        public override void Clear()
        {
            // The numeric fields below are zeroed directly rather than through their clamping
            // setters; 0 lies inside every clamp range, so the stored values stay in range.
            base.Clear();

            this._collisionType = CollisionType.Count;
            this._opponentDynamics = null;
            this._opponentMaterialData = null;
            this._groundMaterialData = null;
            this._wallMaterialData = null;

            this._position = Vector3.zero;
            this._localPosition = Vector3.zero;
            this._normal = Vector3.zero;
            this._localNormal = Vector3.zero;
            this._normalImpulse = 0;
            this._normalVelocityInKmph = 0;

            this._tangent = Vector3.zero;
            this._localTangent = Vector3.zero;
            this._tangentialVelocityInKmph = 0;
            this._absVelocityInKmph = 0;
        }
    }
}
