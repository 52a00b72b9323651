using UnityEngine;

// Joint constraint
// Constrain two points on two bodies when we simulate a physical step
// With a constant offset and a directional impulse

namespace Drasario.Vehicle
{
    // Data associated with the joint constraint
    public class JointConstraint
    {
        /// <summary>
        /// Index 0 holds the first body and anchor, index 1 the second; the paired properties below
        /// rely on this order.
        /// </summary>
        private Rigidbody[] _bodies = new Rigidbody[(int)JointBody.Count];
        private Vector3[] _anchors = new Vector3[(int)JointBody.Count];

        // Vector of the constraint in world space
        private Vector3 _vector = Vector3.zero;

        // Constant offset of the constraint
        private float _velocityOffset = 0.0f;

        // The maximum impulse (linear velocity * mass) to resolve the constraint
        // given the mass of the bodies
        private float _maxImpulse = 0.0f;
        
        // The applied offset impulse normalized between 0 and maxImpulse
        private float _impulseNorm = 0.0f;



        /// <summary>
        /// Starts with zeroed values, so Impulse is a zero vector until Vector and ImpulseNorm are
        /// set.
        /// </summary>
        internal JointConstraint()
        {
            _bodies = new Rigidbody[(int)JointBody.Count];
            _anchors = new Vector3[(int)JointBody.Count];
            _vector = Vector3.zero;
            _velocityOffset = 0.0f;
            _maxImpulse = 0.0f;
            _impulseNorm = 0.0f;
        }
        
        internal Rigidbody FirstBody
        {
            get { return _bodies[0]; }
            set { _bodies[0] = value; }
        }

        internal Rigidbody SecondBody
        {
            get { return _bodies[1]; }
            set { _bodies[1] = value; }
        }

        internal Vector3 FirstAnchor
        {
            get { return _anchors[0]; }
            set { _anchors[0] = value; }
        }

        internal Vector3 SecondAnchor
        {
            get { return _anchors[1]; }
            set { _anchors[1] = value; }
        }

        internal Vector3 Vector
        {
            get { return _vector; }
            set { _vector = value; }
        }

        internal float VelocityOffset
        {
            get { return _velocityOffset; }
            set { _velocityOffset = value; }
        }

        internal float MaxImpulse
        {
            get { return _maxImpulse; }
            // Negative values are clamped to zero, so MaxImpulse is never below zero.
            set { _maxImpulse = Mathf.Max(0.0f, value); }
        }

        internal float ImpulseNorm
        {
            get { return _impulseNorm; }
            set { _impulseNorm = value; }
        }

        internal Vector3 Impulse
        {
            // The impulse is the direction vector scaled by the applied norm; with a unit vector
            // and a norm of 3, the impulse has length 3.
            get { return _impulseNorm * _vector; }
        }

        /// <summary>
        /// After this call every body and anchor accessor throws, because the backing arrays are
        /// null.
        /// </summary>
        internal void Destroy()
        {
            _bodies = null;
            _anchors = null;
        }
    }
}
