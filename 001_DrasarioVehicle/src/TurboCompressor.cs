/*
 * Drives an engine's pressure coefficient through a timed state machine. When the engine stops
 * being active the coefficient rises toward HighPressureCoefficient, then falls toward
 * LowPressureCoefficient; when the engine is active again it climbs back to 1. Update advances
 * _stateTimer and maps it onto the current ramp. If engine activity flips mid-ramp, the timer is
 * recomputed from the current coefficient so the new ramp starts where the old one stopped. The
 * dump valve opens when the rise reaches the high coefficient and closes once the coefficient
 * falls to 1 or below. Before Start the state is Count, which Update's switch does not handle.
 */
namespace Drasario.Vehicle
{
    using Drasario.Common;
    using Drasario.Serialization;
    using UnityEngine;

    public class TurboCompressor
    {
        private Engine _engine;

        private TurboCompressorState _state = TurboCompressorState.Count;
        private DumpValveState _dumpValveState = DumpValveState.Count;
        /// <summary>
        /// Seconds spent on the current ramp; reset by TrySetState, or recomputed when a ramp is
        /// reversed mid-way.
        /// </summary>
        private float _stateTimer;
        private float _pressureCoefficient = 1.0f;
        private float _lowPressureCoefficient;
        private float _highPressureCoefficient = 1.2f;
        private float _normalToHighPressureTime = 0.05f;
        private float _highToLowPressureTime = 0.5f;
        private float _lowToNormalPressureTime = 0.5f;
        #region Passport

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public TurboCompressorState State { get { return _state; } }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public DumpValveState DumpValveState { get { return _dumpValveState; } }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float PressureCoefficient { get { return _pressureCoefficient; } }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float LowPressureCoefficient
        {
            get { return _lowPressureCoefficient; }
            // Kept within 0..1 so the falling ramp always reaches 1 or below, which the
            // OverpressureDecreasing check depends on.
            set { _lowPressureCoefficient = Mathf.Clamp01(value); }
        }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float HighPressureCoefficient
        {
            get { return _highPressureCoefficient; }
            // At least 1 so the overpressure ramp never lowers the coefficient.
            set { _highPressureCoefficient = Mathf.Max(1.0f, value); }
        }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float NormalToHighPressureTime
        {
            get { return _normalToHighPressureTime; }
            set { _normalToHighPressureTime = Mathf.Max(0.0f, value); }
        }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float HighToLowPressureTime
        {
            get { return _highToLowPressureTime; }
            set { _highToLowPressureTime = Mathf.Max(0.0f, value); }
        }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float LowToNormalPressureTime
        {
            get { return _lowToNormalPressureTime; }
            set { _lowToNormalPressureTime = Mathf.Max(0.0f, value); }
        }
        #endregion
        #region Constructors

        internal TurboCompressor(Engine engine)
        {
            _engine = engine;
        }
        #endregion
        #region Serialization

        internal void SerializeDescription(SerializationWriter writer)
        {
            // Layout: low, high, then the three ramp times. The readers assign the fields
            // directly, so the setters' limits are not applied.
            writer.Write(_lowPressureCoefficient);
            writer.Write(_highPressureCoefficient);
            writer.Write(_normalToHighPressureTime);
            writer.Write(_highToLowPressureTime);
            writer.Write(_lowToNormalPressureTime);
        }

        internal void DeserializeDescription(SerializationReader reader)
        {
            _lowPressureCoefficient = reader.ReadSingle();
            _highPressureCoefficient = reader.ReadSingle();
            _normalToHighPressureTime = reader.ReadSingle();
            _highToLowPressureTime = reader.ReadSingle();
            _lowToNormalPressureTime = reader.ReadSingle();
        }

        internal void DeserializeOutdatedDescription(SerializationReader reader)
        {
            _lowPressureCoefficient = reader.ReadSingle();
            _highPressureCoefficient = reader.ReadSingle();
            _normalToHighPressureTime = reader.ReadSingle();
            _highToLowPressureTime = reader.ReadSingle();
            _lowToNormalPressureTime = reader.ReadSingle();
        }
        #endregion

        internal void Start()
        {
            // Coming from Count, the state change succeeds and the timer is reset to 0.
            TrySetState(TurboCompressorState.LowPressure);

            _dumpValveState = DumpValveState.Closed;
        }

        internal void SerializeVariables(SerializationWriter writer)
        {
            // State and valve are stored as single bytes; DeserializeVariables reads the same four
            // values in this order.
            writer.Write((byte)_state);
            writer.Write(_stateTimer);
            writer.Write((byte)_dumpValveState);
            writer.Write(_pressureCoefficient);
        }

        internal void DeserializeVariables(SerializationReader reader)
        {
            _state = (TurboCompressorState)reader.ReadByte();
            _stateTimer = reader.ReadSingle();
            _dumpValveState = (DumpValveState)reader.ReadByte();
            _pressureCoefficient = reader.ReadSingle();
        }

        internal void PostDeserializeVariables()
        {
        }

        internal void SerializeDebug(SerializationWriter writer)
        {
            writer.Write((byte)_state);
            writer.Write(_stateTimer);
            writer.Write((byte)_dumpValveState);
            writer.Write(_pressureCoefficient);
        }

        internal void DeserializeDebug(SerializationReader reader)
        {
            // Values are read and discarded to keep the reader aligned.
            reader.ReadByte();
            reader.ReadSingle();
            reader.ReadByte();
            reader.ReadSingle();
        }

        private bool TrySetState(TurboCompressorState state)
        {
            // Asking for the current state returns false and leaves the timer running, so only a
            // real change restarts a ramp.
            if (_state == state)
            {
                return false;
            }
            else
            {
                _state = state;
                _stateTimer = 0.0f;

                return true;
            }
        }

        private void SetNormalPressureState()
        {
            TrySetState(TurboCompressorState.NormalPressure);

            // Snaps the coefficient to exactly 1, since the ramps leading here stop only once it
            // has crossed 1 from either side.
            _pressureCoefficient = 1.0f;
        }

        internal void Update(float deltaTime)
        {
            // Time is added before the switch, so a timer set by a transition starts counting on
            // the next call.
            _stateTimer += deltaTime;

            bool isEngineActive = _engine.IsActive;

            switch (_state)
            {
                case TurboCompressorState.NormalPressure:
                    if (!isEngineActive)
                    {
                        TrySetState(TurboCompressorState.OverpressureIncreasing);
                    }
                    break;
                case TurboCompressorState.OverpressureIncreasing:
                    if (isEngineActive)
                    {
                        // When the engine is active again mid-rise, the state switches to the
                        // falling ramp without TrySetState. The timer is set to the point where
                        // that ramp has the current coefficient: with the defaults, a coefficient
                        // already at 1.2 gives timer 0 and one at the low value gives the full 0.5
                        // s.
                        _state = TurboCompressorState.OverpressureDecreasing;
                        _stateTimer = Utils.ClampedIntervalLerp(_pressureCoefficient, _highPressureCoefficient, _lowPressureCoefficient, 0.0f, _highToLowPressureTime);
                    }
                    else
                    {
                        // Timer 0 gives 1 and NormalToHighPressureTime gives the high coefficient;
                        // the exact equality below relies on the mapping landing on that end
                        // value.
                        _pressureCoefficient = Utils.ClampedIntervalLerp(_stateTimer, 0.0f, _normalToHighPressureTime, 1.0f, _highPressureCoefficient);

                        if (_pressureCoefficient == _highPressureCoefficient)
                        {
                            // Reaching the peak opens the dump valve and restarts the timer for
                            // the fall.
                            _dumpValveState = DumpValveState.Opened;
                            TrySetState(TurboCompressorState.OverpressureDecreasing);
                        }
                    }
                    break;
                case TurboCompressorState.OverpressureDecreasing:
                    // One ramp from the high to the low coefficient over HighToLowPressureTime
                    // covers both the fall to 1 here and the fall below 1 in
                    // UnderPressureDecreasing.
                    _pressureCoefficient = Utils.ClampedIntervalLerp(_stateTimer, 0.0f, _highToLowPressureTime, _highPressureCoefficient, _lowPressureCoefficient);

                    if (_pressureCoefficient <= 1.0f)
                    {
                        _dumpValveState = DumpValveState.Closed;

                        if (isEngineActive)
                        {
                            SetNormalPressureState();
                        }
                        else
                        {
                            // The timer is not reset, so UnderPressureDecreasing continues the
                            // same curve below 1.
                            _state = TurboCompressorState.UnderPressureDecreasing;
                        }
                    }
                    break;
                case TurboCompressorState.UnderPressureDecreasing:
                    if (isEngineActive)
                    {
                        _state = TurboCompressorState.UnderPressureIncreasing;
                        // The timer is placed where the rising ramp from low to 1 has the current
                        // coefficient: 0 at the low value, the full LowToNormalPressureTime at 1.
                        _stateTimer = Utils.ClampedIntervalLerp(_pressureCoefficient, _lowPressureCoefficient, 1.0f, 0.0f, _lowToNormalPressureTime);
                    }
                    else
                    {
                        _pressureCoefficient = Utils.ClampedIntervalLerp(_stateTimer, 0.0f, _highToLowPressureTime, _highPressureCoefficient, _lowPressureCoefficient);

                        if (_pressureCoefficient == _lowPressureCoefficient)
                        {
                            // Reaching the low coefficient parks the compressor until the engine
                            // is active.
                            TrySetState(TurboCompressorState.LowPressure);
                        }
                    }
                    break;
                case TurboCompressorState.LowPressure:
                    if (isEngineActive)
                    {
                        // The rise starts at timer 0, that is, from the low coefficient.
                        TrySetState(TurboCompressorState.UnderPressureIncreasing);
                    }
                    break;
                case TurboCompressorState.UnderPressureIncreasing:
                    if (isEngineActive)
                    {
                        _pressureCoefficient = Utils.ClampedIntervalLerp(_stateTimer, 0.0f, _lowToNormalPressureTime, _lowPressureCoefficient, 1.0f);
                        
                        // Reaching 1 hands over to NormalPressure, which sets the coefficient to
                        // exactly 1.
                        if (_pressureCoefficient >= 1.0f)
                        {
                            SetNormalPressureState();
                        }
                    }
                    else
                    {
                        _state = TurboCompressorState.UnderPressureDecreasing;
                        // When the engine stops mid-rise, the timer is placed on the high-to-low
                        // ramp at the current coefficient, so the fall resumes from there without
                        // a jump.
                        _stateTimer = Utils.ClampedIntervalLerp(_pressureCoefficient, _highPressureCoefficient, _lowPressureCoefficient, 0.0f, _highToLowPressureTime);
                    }
                    break;
            }
        }
    }
}
