using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Common
{
	/// <summary>
	/// Low pass filter which is used to compute the average between the past values of a vector 3.
	/// </summary>
	public class Vector3LowPassFilter
	{
		/// <summary>
		/// Current filtered value.
		/// </summary>
		private Vector3 _filteredValue = Vector3.zero;
		
		/// <summary>
		/// The weight of each info.
		/// </summary>
		private float _weight;

		/// <summary>
		/// The interval, in seconds, between each update.
		/// </summary>
		private float _timeStep;

		/// <summary>
		/// The elapsed time in the current time step.
		/// </summary>
		private float _elapsedTime;
		
		/// <summary>
		/// Get all values information.
		/// </summary>
		private Vector3[] _values;
		
		/// <summary>
		/// The index of the value to be overwritten in <see cref="_values"/>.
		/// </summary>
		private int _currentValueIndex;
		

		/// <summary>
		/// Initializes a new instance of the <see cref="Drasario.Common.Vector3LowPassFilter"/> class.
		/// </summary>
		public Vector3LowPassFilter( int order )
		{
			// Order must be positive: zero makes the weight infinite and the modulo in AddValue
			// divide by zero.
			Order = order;
		}

		/// <summary>
		/// Weight of each information.
		/// </summary>
		public float Weight 
		{
			get { return _weight; }
		}
		
		/// <summary>
		/// The interval, in seconds, between each update.
		/// </summary>
		public float TimeStep
		{
			get { return _timeStep; }
			set { _timeStep = value; }
		}
		
		/// <summary>
		/// The number of values to be used in the filter.
		/// Modifying it will clear all values of <see cref="_values"/>.
		/// </summary>
		public int Order 
		{
			get { return _values.Length; }
			private set
			{	
				// Replacing the array resets all samples to zero, so the filter reads low until it
				// refills or Clear is called.
				_values = new Vector3[ value ];
				
				// Recompute weight:
				_weight = 1.0f / value;
			}
		}
		
		/// <summary>
		/// Current filtered value.
		/// </summary>
		public Vector3 FilteredValue
		{
			get { return _filteredValue; }
		}
		
		/// <summary>
		/// Serializes the estimator description.
		/// </summary>
		public void SerializeDescription( SerializationWriter writer )
		{
			writer.Write( _timeStep );
			writer.Write( Order );
		}
		
		/// <summary>
		/// Deserializes the estimator description.
		/// </summary>
		public void DeserializeDescription( SerializationReader reader )
		{
			_timeStep = reader.ReadSingle();
			Order = reader.ReadInt32();
		}
		
		/// <summary>
		/// Deserializes an outdated description.
		/// </summary>
		public void DeserializeOutdatedDescription( SerializationReader reader )
		{
			_timeStep = reader.ReadSingle();
			Order = reader.ReadInt32();
		}
		
		/// <summary>
		/// Destroy this instance.
		/// </summary>
		public void Destroy()
		{
			_values = null;
		}
		
		/// <summary>
		/// Clears <see cref="_values"/> and assigns each value to the given initial value.
		/// </summary>
		public void Clear( Vector3 initialValue )
		{
			// Filling every slot makes the first averages equal the initial value instead of being
			// pulled towards zero.
			for ( int i = 0; i < Order; ++i )
			{
				_values[ i ] = initialValue;
			}
			
			_currentValueIndex = 0;
			_filteredValue = initialValue;
		}
		
		/// <summary>
		/// Computes the filtered value using the current values in <see cref="_values"/>.
		/// </summary>
		public void FilterValue()
		{
			Vector3 value = Vector3.zero;
			for ( int i = 0; i < Order; ++i )
			{
				value += _weight * _values[ i ];
			}
			
			_filteredValue = value;
		}
		
		/// <summary>
		/// Adds a value. The filtered value is recomputed only if the interval of
		/// time elapsed since last addition exceeds <see cref="_timeStep" />.
		/// </summary>
		/// <param name="value">Value.</param>
		/// <param name="elapsedTime">Elapsed time in seconds.</param>
		public void AddValue( Vector3 value, float elapsedTime )
		{
			// Time accumulates across calls; a value arriving before the step elapses is dropped,
			// not merged.
			_elapsedTime += elapsedTime;
			if ( _elapsedTime >= _timeStep )
			{
				// Reset the elapsed time:
				_elapsedTime = 0.0f;
				
				// Overwrite the last value:
				_currentValueIndex = ( _currentValueIndex + 1 ) % Order;
				_values[ _currentValueIndex ] = value;
				
				// Recompute the filtered value:
				FilterValue();
			}
		}
	}
}
