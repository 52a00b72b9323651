/*
 * Builds a table of in-between positions and rotations from one motion snapshot to the next, then
 * samples it with a 0–1 coefficient. Initialize must run before Lerp. It integrates the previous
 * snapshot's velocities over stepCount fixed steps, blending them toward the next snapshot's
 * velocities. It then spreads the leftover gap so that the last entry matches the next snapshot
 * exactly. The arrays are sized once from maxStepCount and reused.
 */
using UnityEngine;

namespace Drasario.Vehicle
{
    public class MotionInterpolator
    {
        int _maxStepCount;
        int _stepCount;
        /// <summary>
        /// Cached 1/stepCount, used to split the end-point error into equal shares.
        /// </summary>
        float _invStepCount;
        float _timeStep;

        Vector3[] _positions;
        Quaternion[] _rotations;

        BaseMotion _previousMotion;
        BaseMotion _nextMotion;

        internal MotionInterpolator(int maxStepCount, float timeStep)
        {
            _maxStepCount = maxStepCount;
            _timeStep = timeStep;

            _positions = new Vector3[_maxStepCount];
            _rotations = new Quaternion[_maxStepCount];
        }

        void InitializePositions()
        {
            Vector3 velocity = _previousMotion.Velocity;
            Vector3 avoidVelocity = (_nextMotion.Velocity - velocity) / _stepCount;

            Vector3 position = _previousMotion.Position;

            for (int i = 0; i < _stepCount; ++i)
            {
                position += velocity * _timeStep;
                velocity += avoidVelocity;
                _positions[i] = position;
            }

            // Entry i gets (i+1)/stepCount of the gap, so the last entry lands exactly on the next
            // position; with stepCount 4 and a gap of (4,0,0), the offsets are 1, 2, 3 and 4 along
            // x.
            Vector3 avoidPosition = (_nextMotion.Position - _positions[_stepCount - 1]) * _invStepCount;

            for (int i = 0; i < _stepCount; ++i)
                _positions[i] += (i + 1) * avoidPosition;
        }

        void InitializeRotations()
        {
            Vector3 velocity = _previousMotion.AngularVelocity;
            Vector3 avoidVelocity = (_nextMotion.AngularVelocity - velocity) / _stepCount;

            Quaternion rotation = _previousMotion.Rotation;

            for (int i = 0; i < _stepCount; ++i)
            {
                float speed = velocity.magnitude;

                // Near-zero speed gives no usable axis, so the rotation is carried over unchanged
                // rather than dividing by it.
                if (speed > Mathf.Epsilon)
                {
                    float angleInRad = speed * _timeStep;
                    Vector3 rotationAxis = velocity / speed;
                    rotation = Quaternion.AngleAxis(angleInRad * Common.Constants.RadToDeg, rotationAxis) * rotation;
                }

                velocity += avoidVelocity;
                _rotations[i] = rotation;
            }

            // The offset is taken in the last entry's local frame, to match the right-hand
            // multiplication below; the full offset applied to the last entry yields the next
            // rotation.
            Quaternion rotationOffset = Quaternion.Inverse(_rotations[_stepCount - 1]) * _nextMotion.Rotation;
            rotationOffset.ToAngleAxis(out float angleInDeg, out Vector3 axis);
            // ToAngleAxis gives 0–360 degrees; wrapping makes the correction take the shorter way,
            // so 350 becomes -10.
            if (angleInDeg > 180f)
                angleInDeg -= 360f;
            float avoidAngleInDeg = angleInDeg * _invStepCount;

            for (int i = 0; i < _stepCount; ++i)
                _rotations[i] *= Quaternion.AngleAxis((i + 1) * avoidAngleInDeg, axis);
        }

        /// <summary>
        /// stepCount must be between 1 and the constructor's maxStepCount, because the arrays are
        /// never resized.
        /// </summary>
        internal void Initialize(int stepCount, BaseMotion previousMotion, BaseMotion nextMotion)
        {
            _stepCount = stepCount;
            _invStepCount = 1.0f / stepCount;

            _previousMotion = previousMotion;
            _nextMotion = nextMotion;

            InitializePositions();
            InitializeRotations();
        }

        internal void Lerp(float coefficient, ref BaseMotion motion)
        {
            motion.Lerp(_previousMotion, _nextMotion, coefficient);

            // Maps the coefficient onto entries 0 to stepCount-1. With stepCount 5 and coefficient
            // 0.3, this gives 1.2, so entries 1 and 2 are blended at 0.2. A coefficient of 1 takes
            // the else branch, so index+1 is not read.
            float position = coefficient * (_stepCount - 1);
            int index = Mathf.FloorToInt(position);
            float lerpCoefficient = position - index;

            if (lerpCoefficient > Mathf.Epsilon)
            {
                motion.Position = Vector3.Lerp(_positions[index], _positions[index + 1], lerpCoefficient);
                motion.Rotation = Quaternion.Slerp(_rotations[index], _rotations[index + 1], lerpCoefficient);
            }
            else
            {
                motion.Position = _positions[index];
                motion.Rotation = _rotations[index];
            }
        }
    }
}
