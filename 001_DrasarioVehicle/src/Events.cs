/*
 * Event payloads for the vehicle: aerodynamic state, per-axle contact, slip and landing data, and
 * crossings between indexed blocks. Each class derives from BaseEventArgs, whose EventType is
 * fixed by the constructor and cannot change afterwards. Their data setters are internal, so code
 * outside the assembly can only read them. Clear returns an instance to the values a
 * parameterless-constructed one holds, and Destroy releases held references, so one instance can
 * be filled, read and reset repeatedly.
 */
using System;
using UnityEngine;

namespace Drasario.Vehicle
{
    public class AeroEventArgs : BaseEventArgs
    {
        Vector3 _position = Vector3.zero;
        float _dampingLevel;
        float _lateralDampingLevel;
        float _loadLevel;
        float _groundLoadLevel;
        float _absVelocityInKmph;

        /// <summary>
        /// The constructor is internal, so these payloads are created only inside the assembly, and
        /// each is tagged EventType.Aero.
        /// </summary>
        internal AeroEventArgs() : base(EventType.Aero) { }

        public Vector3 Position
        {
            get { return _position; }
            internal set { _position = value; }
        }

        public float DampingLevel
        {
            get { return _dampingLevel; }
            internal set { _dampingLevel = value; }
        }

        public float LateralDampingLevel
        {
            get { return _lateralDampingLevel; }
            internal set { _lateralDampingLevel = value; }
        }

        public float LoadLevel
        {
            get { return _loadLevel; }
            internal set { _loadLevel = value; }
        }

        public float GroundLoadLevel
        {
            get { return _groundLoadLevel; }
            internal set { _groundLoadLevel = value; }
        }

        public float AbsVelocityInKmph
        {
            get { return _absVelocityInKmph; }
            // Stored clamped to 0..399, so 450 km/h reads back as 399 and a negative input as 0;
            // callers are expected to pass a magnitude.
            internal set { _absVelocityInKmph = Mathf.Clamp(value, 0f, 399f); }
        }

        public override void Clear()
        {
            // Resets the base part first, then every field back to the zero value a new instance
            // starts with.
            base.Clear();

            _position = Vector3.zero;
            _dampingLevel = 0f;
            _lateralDampingLevel = 0f;
            _loadLevel = 0f;
            _groundLoadLevel = 0f;
            _absVelocityInKmph = 0f;
        }
    }

    public class AxleEventArgs : BaseEventArgs
    {
        bool _isFrontAxle;
        MaterialData _groundMaterialData;
        MaterialData _roadSideMaterialData;
        Vector3 _position = Vector3.zero;
        float _rpm;
        float _lateralFrictionLevel;
        float _lateralVelocityInKmph;
        float _slipAngleInDeg;
        float _lateralSlippingCoefficient;
        float _longitudinalFrictionLevel;
        float _longitudinalVelocityInKmph;
        float _slipRatio;
        float _longitudinalSlippingCoefficient;
        float _brakingLevel;
        float _brakingAcceleration;
        bool _previousLandingState;
        bool _landingState;
        float _landingVelocityInKmph;

        /// <summary>
        /// The axle payload carries EventType.Skid, so handlers switching on Type receive it under
        /// that case.
        /// </summary>
        internal AxleEventArgs() : base(EventType.Skid) { }

        public bool IsFrontAxle
        {
            get { return _isFrontAxle; }
            internal set { _isFrontAxle = value; }
        }

        public MaterialData GroundMaterialData
        {
            get { return _groundMaterialData; }
            internal set { _groundMaterialData = value; }
        }

        public MaterialData RoadSideMaterialData
        {
            get { return _roadSideMaterialData; }
            internal set { _roadSideMaterialData = value; }
        }

        /// <summary>
        /// Prefers the ground material and falls back to the road-side one only when the ground one
        /// is null; the result is null when both are.
        /// </summary>
        public MaterialData MaterialData
        {
            get { return _groundMaterialData == null ? _roadSideMaterialData : _groundMaterialData; }
        }

        public string MaterialName
        {
            get
            {
                var materialData = MaterialData;
                // Gives an empty string rather than null when no material is set, so names can be
                // compared without a null check.
                return materialData == null ? string.Empty : materialData.MaterialName;
            }
        }

        public Vector3 Position
        {
            get { return _position; }
            internal set { _position = value; }
        }

        public float Rpm
        {
            get { return _rpm; }
            internal set { _rpm = value; }
        }

        public float LateralFrictionLevel
        {
            get { return _lateralFrictionLevel; }
            internal set { _lateralFrictionLevel = value; }
        }

        public float LateralVelocityInKmph
        {
            get { return _lateralVelocityInKmph; }
            internal set { _lateralVelocityInKmph = value; }
        }

        public float SlipAngleInDeg
        {
            get { return _slipAngleInDeg; }
            internal set { _slipAngleInDeg = value; }
        }

        /// <summary>
        /// Slip angle scaled so that 90 degrees reads 1, e.g. 45 degrees gives 0.5; nothing clamps
        /// it, so angles beyond 90 degrees exceed 1 and negative angles give negative values.
        /// </summary>
        public float DriftCoefficient
        {
            get { return _slipAngleInDeg / 90f; }
        }

        public float LateralSlippingCoefficient
        {
            get { return _lateralSlippingCoefficient; }
            internal set { _lateralSlippingCoefficient = value; }
        }

        public float LongitudinalFrictionLevel
        {
            get { return _longitudinalFrictionLevel; }
            internal set { _longitudinalFrictionLevel = value; }
        }

        public float LongitudinalVelocityInKmph
        {
            get { return _longitudinalVelocityInKmph; }
            internal set { _longitudinalVelocityInKmph = value; }
        }

        public float SlipRatio
        {
            get { return _slipRatio; }
            internal set { _slipRatio = value; }
        }

        public float LongitudinalSlippingCoefficient
        {
            get { return _longitudinalSlippingCoefficient; }
            internal set { _longitudinalSlippingCoefficient = value; }
        }

        public float BrakingLevel
        {
            get { return _brakingLevel; }
            internal set { _brakingLevel = value; }
        }

        public float BrakingAcceleration
        {
            get { return _brakingAcceleration; }
            internal set { _brakingAcceleration = value; }
        }

        public bool PreviousLandingState
        {
            get { return _previousLandingState; }
        }

        public bool LandingState
        {
            get { return _landingState; }
            // Each assignment shifts the current state into the previous one, so
            // HasLandingStateChanged compares the last two assignments: false then true reports a
            // change, and true again reports none. Assigning twice within one update loses the
            // earlier state.
            internal set
            {
                _previousLandingState = _landingState;
                _landingState = value;
            }
        }

        public bool HasLandingStateChanged
        {
            get { return _landingState != _previousLandingState; }
        }

        public float LandingVelocityInKmph
        {
            get { return _landingVelocityInKmph; }
            internal set { _landingVelocityInKmph = value; }
        }

        public override void Destroy()
        {
            // Releases only the two material references; Clear resets them too, along with every
            // other field.
            base.Destroy();

            _groundMaterialData = null;
            _roadSideMaterialData = null;
        }

        public override void Clear()
        {
            base.Clear();

            // Both landing states go back to false, so the next LandingState assignment is
            // compared against false.
            _isFrontAxle = false;
            _groundMaterialData = null;
            _roadSideMaterialData = null;
            _position = Vector3.zero;
            _rpm = 0f;
            _lateralFrictionLevel = 0f;
            _lateralVelocityInKmph = 0f;
            _slipAngleInDeg = 0f;
            _lateralSlippingCoefficient = 0f;
            _longitudinalFrictionLevel = 0f;
            _longitudinalVelocityInKmph = 0f;
            _slipRatio = 0f;
            _longitudinalSlippingCoefficient = 0f;
            _brakingLevel = 0f;
            _brakingAcceleration = 0f;
            _previousLandingState = false;
            _landingState = false;
            _landingVelocityInKmph = 0f;
        }
    }

    public class BaseEventArgs : EventArgs
    {
        /// <summary>
        /// Set once by the constructor; each derived class passes its own fixed type.
        /// </summary>
        EventType _type;
     
        public BaseEventArgs(EventType type)
        {
            _type = type;
        }

        public EventType Type
        {
            get { return _type; }
        }

        /// <summary>
        /// Empty here; overrides call the base first and then release their own references.
        /// </summary>
        public virtual void Destroy() { }

        /// <summary>
        /// Empty here; overrides call the base first and then reset their own fields.
        /// </summary>
        public virtual void Clear() { }
    }

    public class BlockCrossedEventArgs : BaseEventArgs
    {
        /// <summary>
        /// Both indices start at -1, the same value Clear restores, unless the two-index
        /// constructor supplies them.
        /// </summary>
        int _previousBlockIndex = -1;
        int _blockIndex = -1;
        
        internal BlockCrossedEventArgs() : base(EventType.BlockCrossed) { }

        internal BlockCrossedEventArgs(int previousBlockIndex, int blockIndex) : base(EventType.BlockCrossed)
        { 
            _previousBlockIndex = previousBlockIndex;
            _blockIndex = blockIndex;
        }

        public int PreviousBlockIndex
        {
            get { return _previousBlockIndex; }
            internal set { _previousBlockIndex = value; }
        }

        public int BlockIndex
        {
            get { return _blockIndex; }
            internal set { _blockIndex = value; }
        }

        public override void Clear()
        {
            base.Clear();

            _previousBlockIndex = -1;
            _blockIndex = -1;
        }
    }
}
