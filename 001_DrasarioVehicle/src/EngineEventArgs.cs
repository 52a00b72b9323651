/*
 * Carries a snapshot of engine data for an engine event: rpm and torque, the transmission side,
 * turbo figures and three enum states. State, StarterState and TurboDumpValveState each save the
 * value they replace before storing the new one. A matching Has...Changed property compares the
 * two, so a reader can tell whether the latest assignment moved that state. Apart from Clear, only
 * these setters write the previous values. PreviousState and PreviousStarterState expose those
 * values read-only. The constructor and setters are internal, so the assembly fills the object and
 * outside handlers only read it.
 */
namespace Drasario.Vehicle
{
    using UnityEngine;

    public class EngineEventArgs : BaseEventArgs
    {
        private float _rpmLevel;

        private float _lowRpmTorqueCurveScaleLevel;

        private float _highRpmTorqueCurveScaleLevel;

        /// <summary>
        /// Count is the value before any state is set and after Clear; because current and previous
        /// both start at Count, HasStateChanged reads false until the first assignment.
        /// </summary>
        private EngineState _previousState = EngineState.Count;

        private EngineState _state = EngineState.Count;

        private EngineStarterState _previousStarterState = EngineStarterState.Count;

        private EngineStarterState _starterState = EngineStarterState.Count;

        private float _loadCoefficient;

        private float _rpm;

        private float _absVelocityInKmph;

        private float _torque;

        private float _transmissionRpm;

        private float _transmissionTorque;

        private float _turboVelocityCoefficient;

        private float _turboPressureCoefficient;

        private float _turboTorque;

        private DumpValveState _previousTurboDumpValveState = DumpValveState.Count;

        private DumpValveState _turboDumpValveState = DumpValveState.Count;

        internal EngineEventArgs() : base(EventType.Engine)
        {

        }

        public float RpmLevel
        {
            get
            {
                return this._rpmLevel;
            }

            internal set
            {
                this._rpmLevel = value;
            }
        }

        public float LowRpmTorqueCurveScaleLevel
        {
            get
            {
                return this._lowRpmTorqueCurveScaleLevel;
            }

            internal set
            {
                this._lowRpmTorqueCurveScaleLevel = value;
            }
        }

        public float HighRpmTorqueCurveScaleLevel
        {
            get
            {
                return this._highRpmTorqueCurveScaleLevel;
            }

            internal set
            {
                this._highRpmTorqueCurveScaleLevel = value;
            }
        }

        public EngineState PreviousState
        {
            get
            {
                return this._previousState;
            }
        }

        public EngineState State
        {
            get
            {
                return this._state;
            }

            // Every assignment shifts the current value into previous, even when the new value is
            // the same: setting A then B leaves previous A and HasStateChanged true, but setting B
            // again makes previous B and the flag false. So the flag reflects only the most recent
            // assignment, not any earlier change.
            internal set
            {
                this._previousState = this._state;
                this._state = value;
            }
        }

        /// <summary>
        /// Example: after Clear, assigning A gives previous Count and current A, so this reads true
        /// unless A is itself Count.
        /// </summary>
        public bool HasStateChanged
        {
            get
            {
                return (this._state != this._previousState);
            }
        }

        public EngineStarterState PreviousStarterState
        {
            get
            {
                return this._previousStarterState;
            }
        }

        public EngineStarterState StarterState
        {
            get
            {
                return this._starterState;
            }

            // Same previous-value bookkeeping as State, feeding HasStarterStateChanged; a repeated
            // assignment of the same value turns that flag false.
            internal set
            {
                this._previousStarterState = this._starterState;
                this._starterState = value;
            }
        }

        public bool HasStarterStateChanged
        {
            get
            {
                return (this._starterState != this._previousStarterState);
            }
        }

        public float LoadCoefficient
        {
            get
            {
                return this._loadCoefficient;
            }

            internal set
            {
                this._loadCoefficient = value;
            }
        }

        public float Rpm
        {
            get
            {
                return this._rpm;
            }

            internal set
            {
                this._rpm = value;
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
                // Clamped to 0..399 on write, so a speed of 450 is stored as 399 and any negative
                // speed as 0; the other numeric fields here are stored exactly as given.
                this._absVelocityInKmph = Mathf.Clamp(value, 0, 399);
            }
        }

        public float Torque
        {
            get
            {
                return this._torque;
            }

            internal set
            {
                this._torque = value;
            }
        }

        public float TransmissionRpm
        {
            get
            {
                return this._transmissionRpm;
            }

            internal set
            {
                this._transmissionRpm = value;
            }
        }

        public float TransmissionTorque
        {
            get
            {
                return this._transmissionTorque;
            }

            internal set
            {
                this._transmissionTorque = value;
            }
        }

        public float TurboVelocityCoefficient
        {
            get
            {
                return this._turboVelocityCoefficient;
            }

            internal set
            {
                this._turboVelocityCoefficient = value;
            }
        }

        public float TurboPressureCoefficient
        {
            get
            {
                return this._turboPressureCoefficient;
            }

            internal set
            {
                this._turboPressureCoefficient = value;
            }
        }

        public float TurboTorque
        {
            get
            {
                return this._turboTorque;
            }

            internal set
            {
                this._turboTorque = value;
            }
        }

        public DumpValveState TurboDumpValveState
        {
            get
            {
                return this._turboDumpValveState;
            }
            // Same previous-value bookkeeping as State, feeding HasTurboDumpValveStateChanged.
            internal set
            {
                this._previousTurboDumpValveState = this._turboDumpValveState;
                this._turboDumpValveState = value;
            }
        }

        public bool HasTurboDumpValveStateChanged
        {
            get
            {
                return (this._turboDumpValveState != this._previousTurboDumpValveState);
            }
        }

        public override void Clear()
        {
            // Resets current and previous states alike to Count so all three Has...Changed
            // properties read false, and zeroes every number, including AbsVelocityInKmph without
            // going through its clamp.
            base.Clear();

            this._rpmLevel = 0;
            this._lowRpmTorqueCurveScaleLevel = 0;
            this._highRpmTorqueCurveScaleLevel = 0;
            this._previousState = EngineState.Count;
            this._state = EngineState.Count;
            this._previousStarterState = EngineStarterState.Count;
            this._starterState = EngineStarterState.Count;

            this._loadCoefficient = 0;
            this._rpm = 0;
            this._absVelocityInKmph = 0;
            this._torque = 0;
            this._transmissionRpm = 0;
            this._transmissionTorque = 0;

            this._turboVelocityCoefficient = 0;
            this._turboPressureCoefficient = 0;
            this._turboTorque = 0;
            this._previousTurboDumpValveState = DumpValveState.Count;
            this._turboDumpValveState = DumpValveState.Count;
        }
    }
}
