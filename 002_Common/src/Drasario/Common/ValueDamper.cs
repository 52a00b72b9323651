using System.Collections;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Common
{
	/// <summary>
	/// Class that represents a value dumper from the input. The dumper can be customized in:
	///
	///	- Acceleration constraints
	/// - Velocity constraints
	/// - Position constraints
	/// </summary>
	public class ValueDamper
	{
		private float _acceleration;
		private float _maxAcceleration;
		private float _velocity;
		private float _maxVelocity;
		private float _value;
		private float _valueCommand;
		private float _maxValue;
		/// <summary>
		/// Bit 1 means acceleration clamped, bit 2 velocity controlled, and bit 4 velocity clamped.
		/// </summary>
		private BitArray _flags = new BitArray();
		private float _convergenceTime = 1.0f;
		
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="maxValue">Max value of value</param>
		/// <param name="convergenceTime">Recommended time to reach 99% of the expeced value</param>
		public ValueDamper(float maxValue, float convergenceTime)
		{
			_maxValue = maxValue;
			ConvergenceTime = convergenceTime;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="maxValue">Max value of value</param>
		/// <param name="maxVelocity">Limit velocity</param>
		/// <param name="convergenceTime">Recommended time to reach 99% of the expeced value</param>
		public ValueDamper(float maxValue, float maxVelocity, float convergenceTime)
		{
			_maxValue = maxValue;
			MaxVelocity = maxVelocity;
			ConvergenceTime = convergenceTime;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="maxValue">Max value of value</param>
		/// <param name="maxVelocity">Limit velocity</param>
		/// <param name="maxAcceleration">Limit accelration</param>
		/// <param name="convergenceTime">Recommended time to reach 99% of the expeced value</param>
		public ValueDamper(float maxValue, float maxVelocity, float maxAcceleration, float convergenceTime)
		{
			_maxValue = maxValue;
			MaxVelocity = maxVelocity;
			MaxAcceleration = maxAcceleration;
			ConvergenceTime = convergenceTime;
		}
		
		/// <summary>
		/// Determines is acceleration is clamped.
		/// </summary>
		/// <value><c>true</c> if acceleration is clamped; otherwise, <c>false</c>.</value>
		public bool IsAccelerationClamped
		{
			get
			{
				return _flags.GetBit((int)DamperFlag.AccelerationClamped);
			}
			set
			{
				_flags.SetBit((int)DamperFlag.AccelerationClamped, value);
			}
		}

		/// <summary>
		/// Gets the acceleration. Clamped by MaxAcceleration.
		/// </summary>
		/// <value>The acceleration.</value>
		public float Acceleration
		{
			get { return _acceleration; }
		}
		
		/// <summary>
		/// Gets or sets the max acceleration. Clamps acceleration.
		/// Sets IsVelocityControlled to false.
		/// </summary>
		/// <value>The max acceleration.</value>
		public float MaxAcceleration
		{
			get 
			{ 
				return _maxAcceleration; 
			}
			set 
			{ 
				_maxAcceleration = value;
				// Setting a max acceleration also switches on velocity clamping, so MaxVelocity
				// must be set too. With its default of 0 the velocity is clamped to 0.
				IsVelocityControlled = false;
				IsAccelerationClamped = true;
				IsVelocityClamped = true;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating if velocity is controlled.
		/// If set to true, acceleration value will be ignored.
		/// </summary>
		/// <value><c>true</c> if is velocity controlled; otherwise, <c>false</c>.</value>
		private bool IsVelocityControlled
		{
			get { return _flags.GetBit((int)DamperFlag.VelocityControlled); }
			set { _flags.SetBit((int)DamperFlag.VelocityControlled, value); }
		}
		
		/// <summary>
		/// Gets or sets the velocity. Clamped by MaxVelocity.
		/// If set, IsVelocityControlled will be true.
		/// </summary>
		/// <value>The velocity.</value>
		public float Velocity
		{
			get 
			{ 
				return _velocity; 
			}
			set 
			{ 
				_velocity = value;
				IsVelocityControlled = true;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating if velocity is clamped.
		/// </summary>
		/// <value><c>true</c> if velocity is clamped; otherwise, <c>false</c>.</value>
		private bool IsVelocityClamped
		{
			get
			{
				return _flags.GetBit((int)DamperFlag.VelocityClamped);
			}
			set
			{
				_flags.SetBit((int)DamperFlag.VelocityClamped, value);
			}
		}

		/// <summary>
		/// Gets or sets the max velocity.
		/// Clamps velocity.
		/// Sets IsVelocityControlled to false.
		/// </summary>
		/// <value>The max velocity.</value>
		public float MaxVelocity
		{
			get 
			{ 
				return _maxVelocity; 
			}
			set 
			{ 
				_maxVelocity = value;
				IsVelocityControlled = false;
				IsVelocityClamped = true;
			}
		}
	
		/// <summary>
		/// Gets or sets the value.
		/// </summary>
		/// <value>The value.</value>
		public float Value
		{
			get { return _value; }
			set { _value = value; }
		}

		/// <summary>
		/// Gets or sets the value command. Value to tend.
		/// </summary>
		/// <value>The value command.</value>
		public float ValueCommand
		{
			get { return _valueCommand; }
			set { _valueCommand = value; }
		}

		/// <summary>
		/// Gets the value offset.
		/// </summary>
		/// <value>The value offset.</value>
		public float ValueOffset
		{
			get { return _valueCommand - _value; }
		}

		/// <summary>
		/// Gets or sets the max value.
		/// Clamps value.
		/// </summary>
		/// <value>The max value.</value>
		public float MaxValue
		{
			get 
			{ 
				return _maxValue; 
			}
			set 
			{ 
				_maxValue = value;
			}
		}
	
		/// <summary>
		/// Gets or sets the convergence time.
		/// Changes the way velocity is calculated, taken into account the time to reach 99% of the expected value
		/// </summary>
		/// <value>The convergence time.</value>
		public float ConvergenceTime
		{
			get 
			{ 
				return _convergenceTime; 
			}
			set 
			{ 
				// Negative times become 0, and 0 makes UpdateValue jump straight to the command.
				_convergenceTime = Mathf.Max(0, value); 
			}
		}

		/// <summary>
		/// Serializes the description.
		/// </summary>
		/// <param name="writer">Serialization writer.</param>
		public void SerializeDescription(SerializationWriter writer)
		{
			// Field order must stay identical in DeserializeDescription and
			// DeserializeOutdatedDescription.
			writer.Write(IsVelocityControlled);
			writer.Write(IsAccelerationClamped);
			writer.Write(IsVelocityClamped);
			writer.Write(_maxAcceleration);
			writer.Write(_maxVelocity);
			writer.Write(_maxValue);
			writer.Write(_convergenceTime);
		}

		/// <summary>
		/// Deserializes the description.
		/// </summary>
		/// <param name="reader">Serialization reader.</param>
		public void DeserializeDescription(SerializationReader reader)
		{
			IsVelocityControlled = reader.ReadBoolean();
			IsAccelerationClamped = reader.ReadBoolean();
			IsVelocityClamped = reader.ReadBoolean();
			_maxAcceleration = reader.ReadSingle();
			_maxVelocity = reader.ReadSingle();
			_maxValue = reader.ReadSingle();
			_convergenceTime = reader.ReadSingle();
		}
		
		/// <summary>
		/// Deserializes the outdated description.
		/// </summary>
		/// <param name="reader">Serialization reader.</param>
		public void DeserializeOutdatedDescription(SerializationReader reader)
		{
			IsVelocityControlled = reader.ReadBoolean();
			IsAccelerationClamped = reader.ReadBoolean();
			IsVelocityClamped = reader.ReadBoolean();
			_maxAcceleration = reader.ReadSingle();
			_maxVelocity = reader.ReadSingle();
			_maxValue = reader.ReadSingle();
			_convergenceTime = reader.ReadSingle();
		}
		
		/// <summary>
		/// Called after the values are deserialized.
		/// </summary>
		public void PostDeserializeDescription()
		{
		}
		
		/// <summary>
		/// Destroy this instance.
		/// </summary>
		public void Destroy()
		{
			// Any use after this throws, because the flags are gone.
			_flags = null;
		}

		/// <summary>
		/// Start this instance.
		/// </summary>
		public void Start()
		{
			_acceleration = 0;
			_velocity = 0;
			_value = 0;
			_valueCommand = 0;
		}
		
		/// <summary>
		/// Serializes the variables.
		/// </summary>
		/// <param name="writer">Serialization writer.</param>
		public void SerializeVariables(SerializationWriter writer)
		{
			_flags.Serialize(writer);
			writer.Write(_acceleration);
			writer.Write(_velocity);
			writer.Write(_value);
			writer.Write(_valueCommand);
		}
		
		/// <summary>
		/// Deserializes the variables.
		/// </summary>
		/// <param name="reader">Serialization reader.</param>
		public void DeserializeVariables(SerializationReader reader)
		{
			_flags.Deserialize(reader);
			_acceleration = reader.ReadSingle();
			_velocity = reader.ReadSingle();
			_value = reader.ReadSingle();
			_valueCommand = reader.ReadSingle();
		}
		
		/// <summary>
		/// Serializes the debug.
		/// </summary>
		/// <param name="writer">Serialization writer.</param>
		public void SerializeDebug(SerializationWriter writer)
		{
			// Unlike SerializeVariables, flags are written through WriteObject here.
			// DeserializeDebug reads the same layout and discards it.
			writer.WriteObject(_flags);
			writer.Write(_acceleration);
			writer.Write(_velocity);
			writer.Write(_value);
			writer.Write(_valueCommand);
		}
		
		/// <summary>
		/// Reads and skips the debug data.
		/// </summary>
		/// <param name="reader">Serialization reader.</param>
		public void DeserializeDebug(SerializationReader reader)
		{
			reader.ReadObject();
			reader.ReadSingle();
			reader.ReadSingle();
			reader.ReadSingle();
			reader.ReadSingle();
		}
		
		/// <summary>
		/// Shortcut to force the value
		/// </summary>
		public void ForceValue(float value)
		{
			_acceleration = 0;
			_velocity = 0;
			_value = value;
			_valueCommand = value;
		}

		/// <summary>
		/// Updates the value.
		/// </summary>
		/// <param name="deltaTime">Delta time.</param>
		public void UpdateValue(float deltaTime)
		{
			float newValue = _value;
			// This step covers deltaTime/convergenceTime of the remaining gap. For example, a gap
			// of 10, convergence 1 s and dt 0.1 give 1.
			float dampedValueOffset = _convergenceTime != 0 ? (ValueOffset)*(deltaTime/_convergenceTime) : ValueOffset;
			
			if(IsVelocityControlled)
			{
				// In velocity mode the command is ignored and the value just integrates Velocity.
				newValue += _velocity*deltaTime;
			}
			else
			{
				bool isAccelerationClamped = IsAccelerationClamped;
				if(IsVelocityClamped || isAccelerationClamped)
				{
					// deltaTime must be above 0 here, or the velocity command becomes Infinity or
					// NaN.
					float velocityCommand = dampedValueOffset/deltaTime;
					
					if(IsAccelerationClamped)
					{
						float accelerationCommand = (velocityCommand - _velocity)/deltaTime;
						_acceleration = Mathf.Clamp(accelerationCommand, -_maxAcceleration, _maxAcceleration);
						// The velocity reachable under the acceleration limit replaces the
						// command.
						velocityCommand = _velocity + _acceleration*deltaTime;
					}

					_velocity = Mathf.Clamp(velocityCommand, -_maxVelocity, _maxVelocity);
					newValue += _velocity*deltaTime;
				}
				else
				{
					newValue += dampedValueOffset;
				}
			}
			
			_value = Mathf.Clamp(newValue, -_maxValue, _maxValue);
		}
	
		/// <summary>
		/// Applies value command.
		/// </summary>
		/// <param name="deltaTime">Delta time.</param>
		public void ApplyValueCommand(float deltaTime)
		{
			// Sets the velocity that would have covered the gap in deltaTime, then snaps to the
			// command. deltaTime must be nonzero.
			_velocity = ValueOffset/deltaTime;
			_value = _valueCommand;
		}
	}
}
