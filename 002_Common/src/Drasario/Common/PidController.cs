using UnityEngine;


namespace Drasario.Common
{
    /// <summary>
    /// Fixed-step PID loop working in a normalized space: process and command are mapped into [-1,
    /// 1], the three terms are summed there, and the sum is mapped back into the output range
    /// before being pushed through the output delegate.
    /// </summary>
    public class PidController
    {
        #region Private Fields

        private bool _isStarted;

        private float _elapsedTime;
        /// <summary>
        /// Kept in step with _timeStep; the defaults 100 Hz and 0.01 s already match, and the
        /// Frequency setter updates both together.
        /// </summary>
        private float _frequency = 100.0f; // Hz
        private float _timeStep = 0.01f; // seconds

        private float _proportionalGain = 0.5f;
        private float _integralGain = 2.0f;
        private float _derivativeGain = 0.02f;
        private float _previousError;
        private float _integralError;

        private ReadFloatDelegate _processDelegate;
        private float _processMinValue;
        private float _processMaxValue;        
        private ReadFloatDelegate _commandDelegate;
        private WriteFloatDelegate _outputDelegate;
        private float _outputMinValue;
        private float _outputMaxValue;
        private float _outputValue;

        #endregion


        #region Public Properties

        public bool IsStarted { get { return _isStarted; } }
        public bool IsStopped { get { return !_isStarted; } }

        public float Frequency
        {
            get { return _frequency; }
            set
            {
                // Frequency is floored at 30 Hz, so the step is never longer than 1/30 s. For
                // example, 20 becomes 30 with a step of about 0.0333 s, and 200 stays 200 with a
                // step of 0.005 s.
                float _freq = Mathf.Max(30.0f, value);
                _frequency = _freq;
                _timeStep = 1.0f / _freq;
            }
        }

        public float ProportionalGain
        {
            get { return _proportionalGain; }
            set
            {
                _proportionalGain = value;
                // Changing a gain clears the accumulated integral and the previous error, so the
                // new gain never acts on history built up under the old one.
                ClearRunningErrors();
            }
        }

        public float IntegralGain
        {
            get { return _integralGain; }
            set
            {
                _integralGain = value;
                ClearRunningErrors();
            }
        }

        public float DerivativeGain
        {
            get { return _derivativeGain; }
            set
            {
                _derivativeGain = value;
                ClearRunningErrors();
            }
        }

        public float ProcessMinValue
        {
            get { return _processMinValue; }
            set { _processMinValue = value; }
        }

        public float ProcessMaxValue
        {
            get { return _processMaxValue; }
            set { _processMaxValue = value; }
        }

        public float OutputMinValue
        {
            get { return _outputMinValue; }
            set { _outputMinValue = value; }
        }

        public float OutputMaxValue
        {
            get { return _outputMaxValue; }
            set { _outputMaxValue = value; }
        }

        public float OutputValue { get { return _outputValue; } }

        #endregion


        #region Constructors

        public PidController(
            float proportionalGain, 
            float integralGain, 
            float derivativeGain, 
            float processMinValue, 
            float processMaxValue, 
            float outputMinValue, 
            float outputMaxValue,
            ReadFloatDelegate processDelegate,
            ReadFloatDelegate commandDelegate,
            WriteFloatDelegate outputDelegate)
        {
            _proportionalGain = proportionalGain;
            _integralGain = integralGain;
            _derivativeGain = derivativeGain;
            _processMinValue = processMinValue;
            _processMaxValue = processMaxValue;
            _outputMinValue = outputMinValue;
            _outputMaxValue = outputMaxValue;
            _processDelegate = processDelegate;
            _commandDelegate = commandDelegate;
            _outputDelegate = outputDelegate;
        }

        #endregion


        #region Public Methods

        /// <summary>
        /// Stops the loop and drops the three delegates. Compute called afterwards on a controller
        /// that is started again would invoke null delegates.
        /// </summary>
        public void OnDestroy()
        {
            Debug.Log("The p.i.d. controller is destroyed");
            TryStop();
            _processDelegate = null;
            _commandDelegate = null;
            _outputDelegate = null;
        }

        /// <summary>
        /// Start the p.i.d loop.
        /// </summary>
        public void Start()
        {
            _isStarted = true;
            // Starting always clears the errors, so a restart begins with no integral windup and
            // no derivative kick from the last run.
            ClearRunningErrors();
        }

        /// <summary>
        /// Start the p.i.d loop.
        /// </summary>
        /// <returns>True if the p.i.d. controller is now running, false if the loop was already started.</returns>
        public bool TryStart()
        {
            if (IsStarted)
            {
                return false;
            }

            Start();
            return true;
        }

        /// <summary>
        /// Clear previous p.i.d. loops error values.
        /// </summary>
        public void ClearRunningErrors()
        {
            _previousError = 0.0f;
            _integralError = 0.0f;
        }

        /// <summary>
        /// Computes a new estimation of the output command depending on the process value and the command value.
        /// </summary>
        /// <returns>True if the computation was done, false if the p.i.d. loop was stopped.</returns>
        public bool TryCompute(float deltaTime)
        {
            if (IsStopped)
            {
                return false;
            }

            Compute(deltaTime);
            return true;
        }

        /// <summary>
        /// Computes a new estimation of the output command depending on the process value and the command value.
        /// Called by TryCompute or Compute.
        /// </summary>
        public void Compute(float deltaTime)
        {
            // Leftover time carries over between calls. Each pass runs one fixed step and
            // subtracts _timeStep. At 100 Hz a deltaTime of 0.025 runs three steps and leaves
            // -0.005 for the next call. The loop runs while the balance is above zero, so a zero
            // or negative deltaTime may run no step at all.
            _elapsedTime += deltaTime;
            while (_elapsedTime > 0.0f)
            {
                Compute();
                _elapsedTime -= _timeStep;
            }
        }

        private void Compute()
        {
            // Clamp process and command values between -1.0f and 1.0f
            float processValue = _processDelegate();
            // The command is mapped with the process range, not the output range, so both sit on
            // the same [-1, 1] scale before they are subtracted.
            float clampedProcessValue = Utils.ClampedIntervalLerp(processValue, _processMinValue, _processMaxValue, -1.0f, 1.0f);
            float commandValue = _commandDelegate();
            float clampedCommandValue = Utils.ClampedIntervalLerp(commandValue, _processMinValue, _processMaxValue, -1.0f, 1.0f);

            // Compute the error
            float processError = clampedCommandValue - clampedProcessValue;

            // Compute the proportional component value
            float proportionalValue = processError * _proportionalGain;

            // Compute the integral component value
            _integralError += processError * _timeStep;
            // The integral is accumulated with the fixed _timeStep, not the frame delta, so the
            // result does not depend on frame rate. Nothing here limits its size.
            float integralValue = _integralGain * _integralError;

            // Compute the derivative component value
            float derivativeValue = (_derivativeGain) * (processError - _previousError) * _frequency;
            // The derivative multiplies by _frequency, which means it divides by the fixed step.
            // An error change of 0.1 at 100 Hz with gain 0.02 gives 0.2.
            _previousError = processError;

            // Sum the p.i.d. components
            float clampedOutputValue = proportionalValue + integralValue + derivativeValue;

            // Output value
            float outputValue = Utils.ClampedIntervalLerp(clampedOutputValue, -1.0f, 1.0f, _outputMinValue, _outputMaxValue);
            // The delegate is called on every fixed step, so one Compute(deltaTime) call can write
            // the output several times. Only the last value is cached.
            _outputDelegate(outputValue);
            _outputValue = outputValue; // Cache output value
        }

        public void Stop()
        {
            _isStarted = false;
        }

        /// <summary>
        /// Stop the p.i.d loop.
        /// </summary>
        /// <returns>True if the p.i.d. controller was running, false if the loop was already stopped.</returns>
        public bool TryStop()
        {
            if (IsStopped)
            {
                return false;
            }

            Stop();
            return true;
        }

        #endregion
    }
}
