/*
 * Runs a rolling start in three steps. Start asks the racing line analyzer for a position using
 * the negated run-up distance, places the vehicle there and records its racing line distance. The
 * activated state then sets speed from racing line progress between the start and end velocities
 * while steering toward a point ahead. Stop hands over to normal motion at the end velocity. The
 * run-up distance is 0.5 * (start + end velocity) * duration and is recomputed by each setter.
 * _isActivatable is set again by each successful placement and cleared by Stop or the Disabled
 * state.
 */
using UnityEngine;
using Drasario.Common;

namespace Drasario.Vehicle
{
    public class RollingStartContext : BaseContext
    {
        private float _duration;
        private float _startVelocity;
        private float _endVelocity;
        private float _distance;
        private float _startRacingLineDistance;
        private float _endRacingLineDistance;
        private bool _isActivatable = true;
        private float _racingLineLateralCoefficient = 0.5f;
        /// <summary>
        /// Keeps the configured duration so that Start can restore _duration after Stop has set it
        /// to 0.
        /// </summary>
        private float _nominalDuration;

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float Duration
        {
            get => _duration;
            set
            {
                _duration = Mathf.Max(0f, value);
                _nominalDuration = _duration;
                UpdateDistance();
            }
        }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float StartVelocityInKmph
        {
            get => _startVelocity * Constants.MpsToKmph;
            set
            {
                _startVelocity = Mathf.Max(0f, value) * Constants.KmphToMps;
                UpdateDistance();
            }
        }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float EndVelocityInKmph
        {
            get => _endVelocity * Constants.MpsToKmph;
            set
            {
                _endVelocity = Mathf.Max(0f, value) * Constants.KmphToMps;
                UpdateDistance();
            }
        }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float Distance => _distance;

        internal RollingStartContext(Dynamics dynamics, float duration, float startVelocityInKmph, float endVelocityInKmph, float endRacingLineDistance, float racingLineLateralCoefficient = 0.5f) : base(dynamics)
        {
            // Each setter recomputes the distance, so it is correct once all three values are set.
            Initialize(duration, startVelocityInKmph, endVelocityInKmph);

            _endRacingLineDistance = endRacingLineDistance;

            _racingLineLateralCoefficient = racingLineLateralCoefficient;
        }

        private void UpdateDistance()
        {
            // Example: start 0 m/s, end 20 m/s and duration 10 s give 0.5 * 20 * 10 = 100 m, the
            // distance covered at constant acceleration.
            _distance = 0.5f * (_startVelocity + _endVelocity) * _duration;
        }

        public void Initialize(float duration, float startVelocityInKmph, float endVelocityInKmph)
        {
            Duration = duration;
            StartVelocityInKmph = startVelocityInKmph;
            EndVelocityInKmph = endVelocityInKmph;
        }

        public override void Start()
        {
            base.Start();

            _duration = _nominalDuration;

            // The negated run-up distance is passed as the look-ahead value. If no position is
            // found, the vehicle is not moved and _isActivatable keeps its current value.
            float lookAheadTime = -_distance;

            if (_dynamics.RacingLineAnalyzer.TryGetPosition(0f, ref lookAheadTime, _racingLineLateralCoefficient, float.MaxValue, out var position, out RacingLineItem item, out float weight))
            {
                Quaternion rotation = item.GetRotation(weight);

                _dynamics.SetTransform(position, rotation, default(Vector3));
                _dynamics.UpdatePhysXMotion(true);

                // Refreshes the analyzer at the new position before RacingLineDistance is read as
                // the start of the speed interpolation.
                _dynamics.RacingLineAnalyzer.TryUpdate(position, item.Forward, false, -1f);

                _startRacingLineDistance = _dynamics.RacingLineDistance;

                _isActivatable = true;
            }
        }

        public override void Stop()
        {
            base.Stop();

            // The end velocity is handed over only if the start was never disabled. A zero end
            // velocity also locks motion on the next update.
            if (_isActivatable)
            {
                _dynamics.TryApplyInitialMotion();
                _dynamics.LongitudinalVelocity = _endVelocity;
                _dynamics.TryUpdatePhysXMotion(true);

                if (_endVelocity == 0f)
                    _dynamics.IsMotionLockedNextUpdate = true;

                _isActivatable = false;
            }

            // With _duration at 0, the timer test in IsDeactivatable compares against 0 until
            // Start restores the nominal value.
            _duration = 0f;
        }

        internal override bool IsActivatable()
        {
            if (!base.IsActivatable())
                return false;

            return _isActivatable;
        }

        internal override bool IsDeactivatable()
        {
            if (!base.IsDeactivatable())
                return false;

            // Ends after twice the duration or once the end racing line distance is reached.
            // Example: a 10 s duration allows up to 20 s.
            return StateTimer >= 2f * _duration || _dynamics.RacingLineDistance >= _endRacingLineDistance;
        }

        protected override bool TrySetState(ContextState state)
        {
            if (!base.TrySetState(state))
                return false;

            switch (state)
            {
                case ContextState.Activation:

                    _dynamics.IsMotionLockedNextUpdate = false;

                    break;

                // Disabling clears _isActivatable, so a later Stop skips the velocity hand-over.
                case ContextState.Disabled:

                    if (_endVelocity == 0f)
                        _dynamics.IsMotionLockedNextUpdate = true;

                    _isActivatable = false;

                    break;
            }

            return true;
        }

        internal override void ClearVelocity()
        {
            // Do nothing
        }

        protected override void SimulateActivationState(float deltaTime)
        {
            // Do nothing
        }

        protected override void SimulateActivatedState(float deltaTime)
        {
            // Motion is unlocked on every activated step, so an earlier lock does not hold the
            // vehicle.
            _dynamics.IsMotionLockedNextUpdate = false;
            // Speed follows racing line progress rather than elapsed time. The recorded start
            // distance maps to the start velocity and the end distance to the end velocity.
            _dynamics.LongitudinalVelocity = Utils.ClampedIntervalLerp(_dynamics.RacingLineDistance, _startRacingLineDistance, _endRacingLineDistance, _startVelocity, _endVelocity);

            // Steering aims at the racing line point found with a look-ahead value of 3. If no
            // point is found, steering is left unchanged.
            float lookAheadTime = 3f;

            if (_dynamics.RacingLineAnalyzer.TryGetPosition(0f, ref lookAheadTime, _racingLineLateralCoefficient, float.MaxValue, out Vector3 position))
                _dynamics.SetSteeringControlPositionFromTarget(position);
        }

        protected override void SimulateDeactivationState(float deltaTime)
        {
            // Do nothing
        }
    }
}
