using UnityEngine;

namespace Drasario.Common
{
	/// <summary>
	/// Recorder storing past positions for a given time interval.
	/// </summary>
	public class Vector3Recorder
	{
		private float 						_timeInterval;
		private float 						_timeStep;
		private int 						_valueCount;
		private Vector3[] 					_values;
		private int 						_valueIndex;
		private int 						_pastValueIndex;
		
		/// <summary>
		/// The interval is set first because the TimeStep setter sizes the buffer from it.
		/// </summary>
		public Vector3Recorder( float timeInterval, float timeStep )
		{
			_timeInterval = Mathf.Max( 0.0f, timeInterval );
			TimeStep = timeStep;
		}
		
		public bool IsValid
		{
			// Only x is tested against the empty marker.
			get { return PastValue.x != float.MaxValue; }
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
		/// Number of values stored (i.e. number of previous iterations)
		/// </summary>
		public int ValueCount
		{
			get { return _valueCount; }
		}
	
		/// <summary>
		/// Gets the value of this recorder.
		/// </summary>
		public Vector3 Value
		{ 
			get { return _values[ _valueIndex ]; }
		}
	
		/// <summary>
		/// Gets the value stored in the oldest record.
		/// </summary>
		public Vector3 PastValue
		{
			get { return _values[ _pastValueIndex ]; }
		}

		public void Destroy()
		{
			_values = null;
		}
		
		private void InitializeValues()
		{
			// Slot count is interval/step floored, with at least one slot so AddValue never divides by zero.
			int valueCount = Mathf.Max( 1, Mathf.FloorToInt( _timeInterval / _timeStep ) );
			
			_valueCount = valueCount;
			_values = new Vector3[ valueCount ];
			
			Clear();
		}
		
		public void Clear()
		{
			for ( int i = 0; i < _valueCount; ++i )
			{
				_values[ i ] = new Vector3( float.MaxValue, float.MaxValue, float.MaxValue );
			}
			
			_valueIndex = 0;
			_pastValueIndex = 0;
		}
		
		public void AddValue( Vector3 value )
		{
			_valueIndex = ( _valueIndex + 1 ) % _valueCount;
            _pastValueIndex = ( _valueIndex + 1 ) % _valueCount;
            _values[ _valueIndex ] = value;
		}
		
		/// <summary>
		/// Gets the value at the index-th step in the past.
		/// </summary>
		/// <returns>The previous value.</returns>
		public Vector3 GetPreviousValue( int index )
		{
			// Index 0 is the newest value; valid steps are 0 to ValueCount-1, as larger ones wrap
			// once at most and then go out of range.
			index = _valueIndex - index;
			if( index < 0 )
			{
				index += _valueCount; 
			}
			
			return _values[ index ];
		}
	}
}
