using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Common
{
	/// <summary>
	/// Low pass filter for values
	/// </summary>
	public class ValueLowPassFilter
	{
		private float _weight;
		private float _timeStep;
		private float _elapsedTime;
		private float[] _values;
		private float _filteredValue;
		private float _minValue = float.MaxValue;
		private float _maxValue = float.MinValue;
		private int _previousValueIndex;
		private int _currentValueIndex;
		
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="order">Filter order</param>
		/// <param name="defaultValue">Default value</param>
		public ValueLowPassFilter(int order, float defaultValue)
		{
			// Order must be set before Clear, because Clear fills the buffer that Order allocates.
			// Order must be at least 1, since 0 gives weight Infinity and a modulo by zero in
			// AddValue.
			Order = order;
			Clear(defaultValue);
		}
	
		/// <summary>
		/// Gets the weight.
		/// </summary>
		/// <value>The weight.</value>
		public float Weight
		{
			get { return _weight; }
		}

		/// <summary>
		/// Gets or sets the time step.
		/// </summary>
		/// <value>The time step.</value>
		public float TimeStep
		{
			get { return _timeStep; }
			set { _timeStep = value; }
		}

		/// <summary>
		/// Gets or sets the filter order.
		/// </summary>
		/// <value>The order.</value>
		public int Order
		{
			get { return _values.Length; }
			set
			{
				// Resizing throws away the stored samples. Call Clear afterwards to refill them.
				_values = new float[value];
				_weight = 1.0f/value;
			}
		}
		
		/// <summary>
		/// Gets the filtered value.
		/// </summary>
		/// <value>The filtered value.</value>
		public float FilteredValue
		{
			get { return _filteredValue; }
		}
		
		/// <summary>
		/// Gets the minimum value.
		/// </summary>
		/// <value>The minimum value.</value>
		public float MinValue
		{
			get { return _minValue; }
		}
		
		/// <summary>
		/// Gets the max value.
		/// </summary>
		/// <value>The max value.</value>
		public float MaxValue
		{
			get { return _maxValue; }
		}

		/// <summary>
		/// Serializes the description.
		/// </summary>
		/// <param name="writer">Serialization writer.</param>
		public void SerializeDescription(SerializationWriter writer)
		{
			writer.Write(_timeStep);
			writer.Write(Order);
		}

		/// <summary>
		/// Deserializes the description.
		/// </summary>
		/// <param name="reader">Serialization reader.</param>
		public void DeserializeDescription(SerializationReader reader)
		{
			_timeStep = reader.ReadSingle();
			Order = reader.ReadInt32();
		}
		
		/// <summary>
		/// Deserializes the outdated description.
		/// </summary>
		/// <param name="reader">Serialization reader.</param>
		public void DeserializeOutdatedDescription(SerializationReader reader)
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
		/// Clears the specified defaultValue.
		/// </summary>
		/// <param name="defaultValue">Default value.</param>
		public void Clear(float defaultValue)
		{
			_elapsedTime = 0;
			for(int i = 0 ; i < Order ; i++)
			{
				_values[i] = defaultValue;
			}
			_filteredValue = defaultValue;
			_minValue = defaultValue;
			_maxValue = defaultValue;
			_previousValueIndex = 0;
			_currentValueIndex = 0;
		}
		
		/// <summary>
		/// Filters the value.
		/// </summary>
		public void FilterValue()
		{
			float filteredValue = 0.0f;
			float minValue = float.MaxValue;
			float maxValue = float.MinValue;

			for(int i = 0 ; i < Order ; i++)
			{
				float value = _values[i];
				// Each sample weighs 1/Order, so this is the plain mean. For example, with order 4
				// and samples 1, 2, 3, 6 the result is 3.
				filteredValue += _weight*value;
				minValue = Mathf.Min(minValue, value);
				maxValue = Mathf.Max(maxValue, value);
			}
			
			_filteredValue = filteredValue;
			_minValue = minValue;
			_maxValue = maxValue;
		}
		
		/// <summary>
		/// Extrapolates the value.
		/// </summary>
		/// <returns>The value.</returns>
		/// <param name="extrapolateTime">Extrapolate time.</param>
		public float ExtrapolateValue(float extrapolateTime)
		{
			// Extends the line through the last two samples, treated as timeStep apart. TimeStep 0
			// gives NaN.
			return Utils.IntervalLerp(_timeStep + extrapolateTime, 0.0f, _timeStep, _values[_previousValueIndex], _values[_currentValueIndex]);
		}

		/// <summary>
		/// Adds the value.
		/// </summary>
		/// <param name="value">Value.</param>
		public void AddValue(float value)
		{
			_previousValueIndex = _currentValueIndex;
			_currentValueIndex = (_currentValueIndex+1)%Order;
			_values[_currentValueIndex] = value;
			FilterValue();
		}
		
		/// <summary>
		/// Adds the value.
		/// </summary>
		/// <param name="value">Value.</param>
		/// <param name="elapsedTime">Elapsed time.</param>
		public void AddValue(float value, float elapsedTime)
		{
			// Stores at most one sample per call. Extra time stays in the remainder, so long gaps
			// add just a single sample.
			_elapsedTime += elapsedTime;
			
			if(_elapsedTime >= _timeStep)
			{
				_elapsedTime -= _timeStep;
				AddValue(value);
			}
		}
	}
}
