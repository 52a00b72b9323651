/*
 * Carries a gear box event: efficiency and shifting levels, the output shaft rpm with a minimum
 * and maximum, and the gear box state. Assigning State first moves the current state into
 * PreviousState, and HasStateChanged compares the two, so it reports whether the latest assignment
 * altered the state. The constructor and setters are internal, so only the assembly creates and
 * fills the object.
 */
namespace Drasario.Vehicle
{
    public class GearBoxEventArgs : BaseEventArgs
    {
        private float _efficiencyLevel;

        private float _shiftingLevel;

        private GearBoxState _previousState = GearBoxState.Count;

        private GearBoxState _state = GearBoxState.Count;

        private float _minOutputShaftRpm;

        private float _maxOutputShaftRpm;

        private float _outputShaftRpm;

        internal GearBoxEventArgs() : base(EventType.GearBox)
        {

        }

        public float EfficiencyLevel
        {
            get
            {
                return this._efficiencyLevel;
            }

            internal set
            {
                this._efficiencyLevel = value;
            }
        }

        public float ShiftingLevel
        {
            get
            {
                return this._shiftingLevel;
            }

            internal set
            {
                this._shiftingLevel = value;
            }
        }

        public GearBoxState PreviousState
        {
            get
            {
                return this._previousState;
            }
        }

        public GearBoxState State
        {
            get
            {
                return this._state;
            }
            // Setting the same state twice in a row makes PreviousState equal State, so
            // HasStateChanged turns false on the second assignment.
            internal set
            {
                this._previousState = this._state;
                this._state = value;
            }
        }

        public bool HasStateChanged
        {
            get
            {
                return (this._state != this._previousState);
            }
        }

        /// <summary>
        /// The three rpm values are stored as given; nothing here keeps OutputShaftRpm between the
        /// minimum and the maximum.
        /// </summary>
        public float MinOutputShaftRpm
        {
            get
            {
                return this._minOutputShaftRpm;
            }

            internal set
            {
                this._minOutputShaftRpm = value;
            }
        }

        public float MaxOutputShaftRpm
        {
            get
            {
                return this._maxOutputShaftRpm;
            }

            internal set
            {
                this._maxOutputShaftRpm = value;
            }
        }

        public float OutputShaftRpm
        {
            get
            {
                return this._outputShaftRpm;
            }

            internal set
            {
                this._outputShaftRpm = value;
            }
        }

        public override void Clear()
        {
            // Both state fields return to Count so HasStateChanged reads false, and the levels and
            // rpm values go back to 0.
            base.Clear();

            this._efficiencyLevel = 0;
            this._shiftingLevel = 0;
            this._previousState = GearBoxState.Count;
            this._state = GearBoxState.Count;
            this._minOutputShaftRpm = 0;
            this._maxOutputShaftRpm = 0;
            this._outputShaftRpm = 0;
        }
    }
}
