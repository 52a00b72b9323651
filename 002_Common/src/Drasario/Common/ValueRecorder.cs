using System;
using UnityEngine;

using Drasario.Serialization;

namespace Drasario.Common
{
	/// <summary>
	/// Recorder storing past values for a given time interval.
	/// </summary>
	public class ValueRecorder
	{
		private float 						_timeInterval;
		private float 						_timeStep;
		private int 						_valueCount;
		private float[] 					_values;
		private int 						_valueIndex; // Index of current value
		private int 						_pastValueIndex; 
		private float						_minValue = float.MaxValue;
		private float						_maxValue = float.MinValue;
		
		/// <summary>
		/// The interval is set first because the TimeStep setter sizes the buffer from it.
		/// </summary>
		public ValueRecorder( float timeInterval, float timeStep )
		{
			_timeInterval = Mathf.Max( 0.0f, timeInterval );
			TimeStep = timeStep;
		}
		
		public bool IsValid
		{
			// float.MaxValue marks an empty slot, so a real value of MaxValue reads as empty.
			get { return PastValue != float.MaxValue; }
		}
		
		/// <summary>
		/// Interval of time, in seconds, for which to store prev. location positions.
		/// </summary>
		/// <value>The interval of time.</value>
		public float TimeInterval 
		{
			get { return _timeInterval; }
			set
			{
				_timeInterval = Mathf.Max( 0.0f, value );
				InitializeValues();
			}
		}
		
		/// <summary>
		/// The interval, in seconds, at which to store each position.
		/// </summary>
		/// <value>The time step.</value>
		public float TimeStep 
		{
			get { return _timeStep; }
			set
			{
				// Enforce time step is never null:
				_timeStep = Mathf.Max( Mathf.Epsilon, value );
				InitializeValues();
			}
		}
	
		/// <summary>
		/// Gets the value of this recorder.
		/// </summary>
		public float Value
		{ 
			get { return _values[ _valueIndex ]; }
		}
	
		/// <summary>
		/// Gets the value stored in the oldest record.
		/// </summary>
		public float PastValue
		{
			get { return _values[ _pastValueIndex ]; }
		}

		/// <summary>
		/// Gets the min stored in value record.
		/// </summary>
		public float MinValue
		{
			get { return _minValue; }
		}

		/// <summary>
		/// Gets the max value stored in value record.
		/// </summary>
		public float MaxValue
		{
			get { return _maxValue; }
		}

		/// <summary>
		/// Gets the overall range covered by the values.
		/// </summary>
		public float ValueOffset
		{
			get { return _maxValue - _minValue; }
		}

		public void Destroy()
		{
			_values = null;
		}
		
		private void InitializeValues()
		{
			// Slot count is interval/step floored: 1 s at 0.1 s gives 10; an interval shorter than
			// the step still gets one slot, so AddValue never divides by zero.
			int valueCount = Mathf.Max( 1, Mathf.FloorToInt( _timeInterval / _timeStep ) );
			
			_valueCount = valueCount;
			_values = new float[ valueCount ];
			
			Clear();
		}
		
		private float ComputeMinValue()
		{
			float minValue = float.MaxValue;

			for ( int i = 0; i < _valueCount; ++i )
			{
				minValue = Mathf.Min( minValue, _values[ i ] );
			}

			return minValue;
		}
		
		private float ComputeMaxValue()
		{
			float maxValue = float.MinValue;

			for ( int i = 0; i < _valueCount; ++i )
			{
				maxValue = Mathf.Max( maxValue, _values[ i ] );
			}

			return maxValue;
		}

		public void Clear()
		{
			for ( int i = 0; i < _valueCount; ++i )
			{
				_values[ i ] = float.MaxValue;
			}
			
			_valueIndex = 0;
			_pastValueIndex = 0;
			_minValue = float.MaxValue;
			_maxValue = float.MinValue;
		}
		
		public void AddValue( float value )
		{
			_valueIndex = ( _valueIndex + 1 ) % _valueCount;
			// The slot after the newest holds the oldest sample, so the recorder is valid only
			// once the buffer has wrapped.
			_pastValueIndex = ( _valueIndex + 1 ) % _valueCount;
			
			// For the dyn. computations, get rid of old record:
			float oldValue = _values[ _valueIndex ];
			
			// New position:
			_values[ _valueIndex ] = value;
			_minValue = Mathf.Min( _minValue, value );
			_maxValue = Mathf.Max( _maxValue, value );
			
			// Dyn. variations when old position is not null
			if ( IsValid )
			{
				if ( oldValue == _minValue )
				{
					_minValue = ComputeMinValue();
				}

				if ( oldValue == _maxValue )
				{
					_maxValue = ComputeMaxValue();
				}
			}
		}
		
		/// <summary>
		/// Gets the variation as a percentage of the value.
		/// </summary>
		public float GetVariation()
		{
			if (!IsValid)
			{
				// An unfilled recorder reports full variation.
				return 1.0f;
			}
			
			// Range divided by the latest value; 2..6 with latest 4 gives 1. A latest value of 0
			// yields infinity or NaN.
			return ( _maxValue - _minValue ) / Value;
		}
	}
}
