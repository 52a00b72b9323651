/*
 * Models a clutch between an input shaft, held through an anchor, and a shaft it owns as output,
 * which Connect hands to the gear box as its input. A position from 0 (engaged) to 1 (disengaged)
 * drives the state. UpdateState moves the position linearly over the configured times, and
 * SetPosition turns each new position into a state and a data refresh. UpdateDataRec blends the
 * two sides' velocities and pushes position-scaled inertia and ratio to each anchor. Description
 * and variables are written and read in a fixed order, each followed by the owned shaft's own
 * data.
 */
using System;
using UnityEngine;

// Simple model of a clutch in a vehicle
// It's responsible of coupling/decoupling the power trains

namespace Drasario.Vehicle
{
    using Common;
    using Serialization;

    public sealed class Clutch : BaseMechanism
    {
        #region Serialized in description
        /// <summary>
        /// Count is a placeholder until DeserializeDescriptionRec reads the real type from its
        /// byte.
        /// </summary>
        private ClutchType _type = ClutchType.Count;
        /// <summary>
        /// Indexed by ClutchGear, one inertia for the input side and one for the output side; it
        /// must be filled by deserialization before any inertia is computed, since GetInertia reads
        /// it directly.
        /// </summary>
        private float[] _inertiaArray = null;

        /// <summary>
        /// Durations over which UpdateState moves the position across its whole range; zero makes
        /// the move immediate, and the setters clamp negatives to zero.
        /// </summary>
        private float _engagingTime = 0.0f;
        private float _disengagingTime = 0.0f;
        #endregion
        


        #region Serialized in variables
        /// <summary>
        /// Count until StartRec or DeserializeVariablesRec sets a real state.
        /// </summary>
        private ClutchState _state = ClutchState.Count;
        /// <summary>
        /// Accumulated only while Engaging or Disengaging; TrySetState resets it only when the
        /// state actually changes.
        /// </summary>
        private float _stateTimer = 0.0f; // Timer between states
        /// <summary>
        /// 0 means engaged and 1 disengaged, as StartRec and SetPosition use it.
        /// </summary>
        private float _position = 0.0f; // Current position of the clutch
        #endregion


        /// <summary>
        /// The input side is a shaft held through an anchor, while the output shaft is created here
        /// and torn down in DestroyRec; the gear box is fetched in Connect.
        /// </summary>
        private ShaftAnchor _inputShaftAnchor = null;
        private Shaft _outputShaft = null; // Own shaft
        private GearBox _gearBox = null;



        /// <summary>
        /// Both the anchor and the owned shaft are built with this clutch as owner, so they exist
        /// before any deserialization or Connect call.
        /// </summary>
        internal Clutch(Dynamics dynamics) : base(dynamics)
        {
            _inputShaftAnchor = new ShaftAnchor(this);
            _outputShaft = new Shaft(this);
        }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public ClutchType Type
        {
            get { return _type; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsAutomatic
        {
            get { return _type == ClutchType.Automatic; }
            // Setting false selects Manual, so the Count placeholder becomes one of the two types.
            internal set { _type = value ? ClutchType.Automatic : ClutchType.Manual; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsManual
        {
            get { return _type == ClutchType.Manual; }
        }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public ClutchState State
        {
            get { return _state; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsEngaging
        {
            get { return _state == ClutchState.Engaging; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsEngaged
        {
            get { return _state == ClutchState.Engaged; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsNotEngaged
        {
            get { return !IsEngaged; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsDisengaging
        {
            get { return _state == ClutchState.Disengaging; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsDisengaged
        {
            get { return _state == ClutchState.Disengaged; }
        }

        [ShowInDebug]
        [HideInInspector]
        public bool IsNotDisengaged
        {
            get { return !IsDisengaged; }
        }

        [ShowInDebug]
        [ShowSubObjects]
        public Shaft InputShaft
        {
            get { return _inputShaftAnchor.Shaft; }
            internal set { _inputShaftAnchor.Shaft = value; }
        }

        [ShowInDebug]
        [ShowSubObjects]
        public Shaft OutputShaft
        {
            get { return _outputShaft; }
        }

        [HideInInspector]
        public ShaftAnchor InputShaftAnchor
        {
            get { return _inputShaftAnchor; }
        }

        /// <summary>
        /// The owned shaft's input anchor; UpdateOutputRec pushes the output-side inertia and ratio
        /// here.
        /// </summary>
        [HideInInspector]
        public ShaftAnchor OutputShaftAnchor
        {
            get { return _outputShaft.InputShaftAnchor; }
        }

        /// <summary>
        /// The input shaft's input anchor; its inertia joins InputInertia, its ratio feeds
        /// UpdateOutputRec, and UpdateDataRec watches its HasSettingsUpdated flag.
        /// </summary>
        [HideInInspector]
        public ShaftAnchor OtherInputShaftAnchor
        {
            get { return InputShaft.InputShaftAnchor; }
        }

        /// <summary>
        /// The owned shaft's output anchor; its inertia joins OutputInertia and its ratio feeds
        /// UpdateInputRec.
        /// </summary>
        [HideInInspector]
        public ShaftAnchor OtherOutputShaftAnchor
        {
            get { return _outputShaft.OutputShaftAnchor; }
        }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float InputInertia
        {
            // Total input-side inertia: the clutch's own input gear plus what the neighbouring
            // anchor reports.
            get { return GetInertia(ClutchGear.Input) + OtherInputShaftAnchor.Inertia; }
        }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float OutputInertia
        {
            get { return GetInertia(ClutchGear.Output) + OtherOutputShaftAnchor.Inertia; }
        }

        [ShowInDebug]
        [FieldColor(0.4f, 0.6f, 0.8f)]
        public bool IsOutputVelocityControlled
        {
            get { return _outputShaft.IsOutputVelocityControlled; }
        }

        [HideInInspector]
        public float Velocity
        {
            get { return _outputShaft.Velocity; }
        }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float Rpm
        {
            get { return Velocity * Constants.RpsToRpm; }
        }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float EngagingTime
        {
            get { return _engagingTime; }
            internal set { _engagingTime = Mathf.Max(0.0f, value); }
        }

        [FieldColor(0.8f, 0.5f, 0.5f)]
        public float DisengagingTime
        {
            get { return _disengagingTime; }
            internal set { _disengagingTime = Mathf.Max(0.0f, value); }
        }

        [FieldColor(0.4f, 0.6f, 0.8f)]
        public float Position
        {
            get { return _position; }
            // Goes through SetPosition, so assigning a value may also change State and trigger
            // UpdateDataRec.
            internal set { SetPosition(value); }
        }

        /// <summary>
        /// The write order must match both description readers exactly, with the owned shaft's
        /// description after the clutch fields.
        /// </summary>
        internal override void SerializeDescriptionRec(SerializationWriter writer)
        {
            writer.Write((byte)_type);
            writer.Write(_inertiaArray);
            writer.Write(_engagingTime);
            writer.Write(_disengagingTime);

            _outputShaft.SerializeDescriptionRec(writer);
        }

        internal override void DeserializeDescriptionRec(SerializationReader reader)
        {
            _type = (ClutchType)reader.ReadByte();
            _inertiaArray = reader.ReadSingleArray();
            _engagingTime = reader.ReadSingle();
            _disengagingTime = reader.ReadSingle();

            // Marks the clutch valid once its own fields are read; IsValidRec also requires the
            // owned shaft to be valid.
            IsValid = true;

            _outputShaft.DeserializeDescriptionRec(reader);
        }

        /// <summary>
        /// Reads the same clutch fields as DeserializeDescriptionRec; only the owned shaft's part
        /// goes through its outdated reader.
        /// </summary>
        internal override void DeserializeOutdatedDescriptionRec(SerializationReader reader)
        {
            _type = (ClutchType)reader.ReadByte();
            _inertiaArray = reader.ReadSingleArray();
            _engagingTime = reader.ReadSingle();
            _disengagingTime = reader.ReadSingle();

            IsValid = true;

            _outputShaft.DeserializeOutdatedDescriptionRec(reader);
        }

        internal override void PostDeserializeDescriptionRec()
        {
            _outputShaft.PostDeserializeDescriptionRec();
        }

        internal override void DestroyRec()
        {
            // Base clears dynamics and flags first; the owned shaft is then torn down with the
            // clutch.
            base.DestroyRec();

            _outputShaft.DestroyRec();
            _outputShaft = null;

            _inertiaArray = null;
        }

        /// <summary>
        /// Requires the dynamics to already hold a gear box; the clutch's own shaft becomes the
        /// gear box input, linking the two in the drive train.
        /// </summary>
        internal override void Connect()
        {
            _gearBox = _dynamics.GearBox;
            _gearBox.InputShaft = _outputShaft;
        }

        internal override bool IsValidRec()
        {
            return IsValid && _outputShaft.IsValidRec();
        }

        internal override void StartRec()
        {
            // A clutch starts fully disengaged with position 1 and a zero timer.
            _state = ClutchState.Disengaged;

            _outputShaft.StartRec();

            _stateTimer = 0.0f;
            _position = 1.0f;
        }

        /// <summary>
        /// Acts only when a flag is set: its own HasSettingsOutdated refreshes both sides,
        /// otherwise an updated neighbour on one side refreshes the opposite side; each branch
        /// clears the flags it handles so the same change is not applied twice.
        /// </summary>
        internal override void UpdateDataRec()
        {
            var otherInputShaftAnchor = OtherInputShaftAnchor;
            var otherOutputShaftAnchor = OtherOutputShaftAnchor;
            
            if (HasSettingsOutdated)
            {
                HasSettingsOutdated = false;
                otherInputShaftAnchor.HasSettingsUpdated = false;
                otherOutputShaftAnchor.HasSettingsUpdated = false;

                // We are moving slowly
                // Set both inputs and ouputs with the same velocity
                if (_dynamics.IsMovingSlowly)
                {
                    var inputInertia = InputInertia;
                    var outputInertia = OutputInertia;
                    var outputShaftAnchor = OutputShaftAnchor;
                    // Inertia-weighted mean velocity, e.g. input inertia 1 at 10 and output
                    // inertia 3 at 2 give (10 + 6) / 4 = 4; the Lerp below uses it fully at
                    // position 0 and keeps each side's own velocity at position 1.
                    var velocity = (inputInertia * _inputShaftAnchor.Velocity + outputInertia *
                        outputShaftAnchor.Velocity) / (inputInertia + outputInertia);

                    // Adjust with current position: fully engaged, no velocity change
                    _inputShaftAnchor.SetVelocity(Mathf.Lerp(velocity, _inputShaftAnchor.Velocity, _position));
                    // After the anchor velocity changes, the input shaft carries it on toward its
                    // input, and the owned shaft likewise toward its output below.
                    InputShaft.UpdateInputVelocity();

                    // Adjust with current position: fully engaged, no velocity change
                    outputShaftAnchor.SetVelocity(Mathf.Lerp(velocity, outputShaftAnchor.Velocity, _position));
                    _outputShaft.UpdateOutputVelocity();                    
                }

                // Inertias and ratios are recomputed for both anchors only after velocities are
                // settled.
                UpdateInputRec();
                UpdateOutputRec();
            }
            else if (otherInputShaftAnchor.HasSettingsUpdated)
            {
                // Only the input side changed, so the output anchor velocity is pulled toward the
                // input velocity by how engaged the clutch is, and only the output side is
                // recomputed.
                otherInputShaftAnchor.HasSettingsUpdated = false;
                
                // Adjust with current position: fully engaged, no velocity change
                var outputShaftAnchor = OutputShaftAnchor;
                outputShaftAnchor.SetVelocity(Mathf.Lerp(_inputShaftAnchor.Velocity, outputShaftAnchor.Velocity, _position));
                _outputShaft.UpdateOutputVelocity();

                UpdateOutputRec();
            }
            else if (otherOutputShaftAnchor.HasSettingsUpdated)
            {
                // Mirror of the branch above: an updated output neighbour pulls the input anchor
                // toward the output velocity and recomputes only the input side.
                otherOutputShaftAnchor.HasSettingsUpdated = false;

                // Adjust with current position: fully engaged, no velocity change
                _inputShaftAnchor.SetVelocity(Mathf.Lerp(OutputShaftAnchor.Velocity, _inputShaftAnchor.Velocity, _position));
                InputShaft.UpdateInputVelocity();

                UpdateInputRec();
            }
        }

        internal override void UpdateRec(float deltaTime)
        {
            // Only the owned shaft has per-frame work here; state and position advance in
            // UpdateState instead.
            _outputShaft.UpdateRec(deltaTime);
        }

        internal override void PreSimulate(float deltaTime)
        {
        }

        internal override void Simulate(float deltaTime)
        {
        }

        internal override void PostSimulate(float deltaTime)
        {
        }

        internal override void SerializeVariablesRec(SerializationWriter writer)
        {
            base.SerializeVariablesRec(writer);

            // Same order as DeserializeVariablesRec reads: base flags, state byte, timer,
            // position, then the owned shaft.
            writer.Write((byte)_state);
            writer.Write(_stateTimer);
            writer.Write(_position);

            _outputShaft.SerializeVariablesRec(writer);
        }

        internal override void DeserializeVariablesRec(SerializationReader reader)
        {
            base.DeserializeVariablesRec(reader);

            _state = (ClutchState)reader.ReadByte();
            _stateTimer = reader.ReadSingle();
            _position = reader.ReadSingle();

            _outputShaft.DeserializeVariablesRec(reader);
        }

        internal override void PostDeserializeVariablesRec()
        {
            _outputShaft.PostDeserializeVariablesRec();
        }

        internal override void SerializeDebugRec(SerializationWriter writer)
        {
            base.SerializeDebugRec(writer);

            writer.Write((byte)_state);
            writer.Write(_stateTimer);
            writer.Write(_position);

            _outputShaft.SerializeDebugRec(writer);
        }

        internal override void DeserializeDebugRec(SerializationReader reader)
        {
            base.DeserializeDebugRec(reader);

            // Read into locals only to move the reader past them in the order SerializeDebugRec
            // wrote them, so the owned shaft's debug data starts at the right place.
            var state = reader.ReadByte();
            var stateTimer = reader.ReadSingle();
            var position = reader.ReadSingle();

            _outputShaft.DeserializeDebugRec(reader);
        }

        private void UpdateInputRec()
        {
            var inputInertia = InputInertia;
            var outputInertia = OutputInertia;
            
            // Own input gear inertia plus the far side scaled by engagement: with own input 0.1,
            // InputInertia 0.5 and OutputInertia 1.5, position 0 gives 0.1 + 0.75 / 0.5 = 1.6,
            // position 0.5 gives 0.1 + 0.375 / 1.25 = 0.4, and position 1 gives 0.1.
            var inertia = GetInertia(ClutchGear.Input) + (1.0f - _position) * inputInertia * outputInertia /
                (_position * outputInertia + inputInertia);
            // The downstream ratio passes through in full when engaged and drops to zero when
            // disengaged.
            var ratio = (1.0f - _position) * OtherOutputShaftAnchor.Ratio;
            _inputShaftAnchor.UpdateRec(inertia, ratio);
        }

        private void UpdateOutputRec()
        {
            var inputInertia = InputInertia;
            var outputInertia = OutputInertia;

            // Mirror of UpdateInputRec with the sides swapped, so at position 0 the output anchor
            // sees its own gear plus InputInertia.
            var inertia = GetInertia(ClutchGear.Output) + (1.0f - _position) * inputInertia * outputInertia /
                (_position * inputInertia + outputInertia);
            var ratio = (1.0f - _position) * OtherInputShaftAnchor.Ratio;
            OutputShaftAnchor.UpdateRec(inertia, ratio);
        }

        /// <summary>
        /// Moves the position only while Engaging or Disengaging; the settled states leave it
        /// untouched.
        /// </summary>
        internal void UpdateState(float deltaTime)
        {
            switch (_state)
            {
            case ClutchState.Engaging:
                // Engaging is a linear motion
                // It's possible the system will finish being engaged
                // at a later frame
                if (_engagingTime != 0.0f)
                {
                    // e.g. Time.deltaTime
                    _stateTimer += deltaTime;

                    // Where timer reaches _engagingTime,
                    // position is zero
                    var position = Mathf.Max(0.0f, 1.0f - _stateTimer / _engagingTime);
                    SetPosition(position);
                }
                else
                {
                    SetPosition(0.0f);
                }

                break;

            case ClutchState.Disengaging:
                // Disengaging is a linear motion
                // It's possible the system will finish being disengaged
                // at a later frame
                if (_disengagingTime != 0.0f)
                {
                    // e.g. Time.deltaTime
                    _stateTimer += deltaTime;

                    // Where timer reaches _disengagingTime,
                    // position is one
                    var position = Mathf.Min(1.0f, _stateTimer / _disengagingTime);
                    SetPosition(position);
                }
                else
                {
                    SetPosition(1.0f);
                }

                break;
            }
        }

        // Update states and times for ecah state transition
        // Return whether the transition from previous state is successfully
        internal bool TrySetState(ClutchState state)
        {
            // Returning early on the same state keeps the timer running while SetPosition keeps
            // requesting Engaging or Disengaging each step; a real change resets the timer and
            // flags the settings so the next UpdateDataRec refreshes both sides.
            if (_state == state)
                return false;

            _state = state;
            _stateTimer = 0.0f;
            HasSettingsOutdated = true;
            return true;
        }

        internal override void SetInputShaft(Shaft shaft)
        {
            _inputShaftAnchor.Shaft = shaft;
        }

        internal override float GetHubRadiusRec()
        {
            return _outputShaft.GetHubRadiusRec();
        }

        // Must setup physical parameters
        // before calling this method
        private float GetInertia(ClutchGear gear)
        {
            return _inertiaArray[(int)gear];
        }

        // This leads to updating data when it's necessary
        // because the update is done before the whole data is ready to compute
        private void SetInertia(ClutchGear gear, float inertia)
        {
            // Clamping to Epsilon keeps the inertia sums positive so the divisions in
            // UpdateInputRec and UpdateOutputRec never divide by zero; the refresh runs now only
            // if the drive train is valid, otherwise the flag waits for a later UpdateDataRec.
            _inertiaArray[(int)gear] = Mathf.Max(Mathf.Epsilon, inertia);
            HasSettingsOutdated = true;

            if (IsDriveTrainValidRec())
                UpdateDataRec();
        }

        internal override void ClearVelocityRec()
        {
            _outputShaft.ClearVelocityRec();
        }

        // Set input velocity of the target component
        // Return whether the update is succeeded
        private bool TryUpdateInputVelocity()
        {
            // Only an engaged clutch ties the two sides together; otherwise the input anchor keeps
            // its own velocity.
            if (!IsEngaged)
                return false;

            _inputShaftAnchor.SetVelocity(OutputShaftAnchor.Velocity, IsOutputVelocityControlled);
            return true;
        }

        internal override void UpdateInputVelocityRec()
        {
            // The owned shaft is updated first so its input anchor velocity is current before
            // being copied back to the clutch input.
            _outputShaft.UpdateInputVelocityRec();
            TryUpdateInputVelocity();
        }

        // Set output velocity of the target component
        // Return whether the update is succeeded
        private bool TryUpdateOutputVelocity()
        {
            if (!IsEngaged)
                return false;

            OutputShaftAnchor.SetVelocity(_inputShaftAnchor.Velocity);
            return true;
        }

        internal override void UpdateOutputVelocityRec()
        {
            // Here the copy runs first, so the owned shaft then carries the new input velocity
            // downstream.
            TryUpdateOutputVelocity();
            _outputShaft.UpdateOutputVelocityRec();
        }

        internal override void PostSetMotionRec()
        {
            // Same order as UpdateInputVelocityRec: the downstream part settles first, then an
            // engaged clutch copies it to the input.
            _outputShaft.PostSetMotionRec();
            TryUpdateInputVelocity();
        }

        private void SetPosition(float position)
        {
            // An unchanged position is ignored, so repeating a value causes no state change or
            // update.
            if (_position != position)
            {
                var previousPosition = _position;
                _position = position;

                // The endpoints map to the settled states; in between, direction picks the moving
                // state, so 0.3 after 0.5 means Engaging and 0.7 after 0.5 means Disengaging.
                // UpdateDataRec runs each time but acts only if TrySetState or a neighbour has set
                // a flag.
                if (position == 0.0f)
                {
                    TrySetState(ClutchState.Engaged);
                    UpdateDataRec();
                }
                else if (position == 1.0f)
                {
                    TrySetState(ClutchState.Disengaged);
                    UpdateDataRec();
                }
                else
                {
                    if (previousPosition < position)
                    {
                        TrySetState(ClutchState.Disengaging);
                        UpdateDataRec();
                    }
                    else
                    {
                        TrySetState(ClutchState.Engaging);
                        UpdateDataRec();
                    }
                }
            }
        }
    }
}
