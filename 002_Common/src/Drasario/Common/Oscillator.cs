/*
 * Produces a cosine oscillation whose amplitude and frequency are read from two curves at a
 * caller-chosen abscissa, with time accumulated internally. Start resets the clock and UpdateState
 * advances it. GetValue then returns amplitude * cos(Constants._2Pi * frequency * elapsed time).
 * Description serialization carries the curves; variable serialization carries only the elapsed
 * time.
 */
using UnityEngine;
using Drasario.Serialization;

namespace Drasario.Common
{
	public class Oscillator
	{
		public AnimationCurve AmplitudeCurve
		{
			get { return _amplitudeCurve; }
		}

		public AnimationCurve FrequencyCurve
		{
			get { return _frequencyCurve; }
		}

		public void SerializeDescription(SerializationWriter writer)
		{
			writer.WriteObject(_amplitudeCurve);
			writer.WriteObject(_frequencyCurve);
		}

		public void DeserializeDescription(SerializationReader reader)
		{
			_amplitudeCurve = (AnimationCurve)reader.ReadObject();
			_frequencyCurve = (AnimationCurve)reader.ReadObject();
		}

		public void DeserializeOutdatedDescription(SerializationReader reader)
		{
			_amplitudeCurve = (AnimationCurve)reader.ReadObject();
			_frequencyCurve = (AnimationCurve)reader.ReadObject();
		}

		/// <summary>
		/// After Destroy both curves are null, so GetValue must not be called until they are
		/// deserialized again.
		/// </summary>
		public void Destroy()
		{
			_amplitudeCurve = null;
			_frequencyCurve = null;
		}

		public void Start()
		{
			_elapsedTime = 0f;
		}

		public void UpdateState(float deltaTime)
		{
			_elapsedTime += deltaTime;
		}

		public void SerializeVariables(SerializationWriter writer)
		{
			writer.Write(_elapsedTime);
		}

		public void DeserializeVariables(SerializationReader reader)
		{
			_elapsedTime = reader.ReadSingle();
		}

		public void SerializeDebug(SerializationWriter writer)
		{
			writer.Write(_elapsedTime);
		}

		/// <summary>
		/// Consumes the value written by SerializeDebug without restoring it, which keeps the
		/// reader aligned for whatever follows.
		/// </summary>
		public void DeserializeDebug(SerializationReader reader)
		{
			reader.ReadSingle();
		}

		private float GetAmplitude(float abscissa)
		{
			return _amplitudeCurve.Evaluate(abscissa);
		}

		private float GetFrequency(float abscissa)
		{
			return _frequencyCurve.Evaluate(abscissa);
		}

		private float GetPulse(float abscissa)
		{
			return Constants._2Pi * GetFrequency(abscissa);
		}

		/// <summary>
		/// At elapsed time 0 the cosine is 1, so the result equals the amplitude curve's value at
		/// abscissa.
		/// </summary>
		public float GetValue(float abscissa)
		{
			return GetAmplitude(abscissa) * Mathf.Cos(GetPulse(abscissa) * _elapsedTime);
		}

		private AnimationCurve _amplitudeCurve = new AnimationCurve();
		private AnimationCurve _frequencyCurve = new AnimationCurve();
		private float _elapsedTime;
	}
}
