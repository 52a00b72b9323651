/*
 * Holds one calibration sample of vehicle motion: elapsed time, local linear and angular
 * acceleration, initial and current longitudinal and yaw speeds, and the absolute curvature
 * radius. Serialize and Deserialize handle the fields in the same fixed order. A change to one
 * must be mirrored in the other, or stored data will be read into the wrong fields.
 */
using UnityEngine;
using Drasario.Common;
using Drasario.Serialization;

namespace Drasario.Vehicle
{
	#region MotionMeasure

	public class MotionMeasure
	{
		#region CalibrationMeasure

		private float _elapsedTime;
		private Vector3 _localAcceleration = Vector3.zero;
		private Vector3 _localAngularAcceleration = Vector3.zero;

		private float _initialLongitudinalVelocity;
		private float _longitudinalVelocity;
		private float _initialYawVelocity;
		private float _yawVelocity;
		/// <summary>
		/// float.MaxValue is the same value the motion extractor commands for a straight line.
		/// </summary>
		private float _absCurvatureRadius = float.MaxValue;

		#endregion

		#region Constructor

		/// <summary>
		/// All fields keep their initializers: zero vectors and speeds, and a radius of
		/// float.MaxValue.
		/// </summary>
		public MotionMeasure()
		{
		}

		/// <summary>
		/// Only time and radius are set here; accelerations and speeds are filled through the
		/// setters.
		/// </summary>
		public MotionMeasure(
					 float elapsedTime,
					 float absCurvatureRadius = float.MaxValue)
		{
			this._elapsedTime = elapsedTime;
			this._absCurvatureRadius = absCurvatureRadius;
		}

		#endregion

		#region Public properties

		[ShowInDebug]
		[FieldColor(0.4f, 0.6f, 0.8f)]
		public float ElapsedTime
		{
			get { return this._elapsedTime; }
			set { this._elapsedTime = value; }
		}

		[ShowInDebug]
		[FieldColor(0.4f, 0.6f, 0.8f)]
		public Vector3 LocalAcceleration
		{
			get { return this._localAcceleration; }
			set { this._localAcceleration = value; }
		}

		[ShowInDebug]
		[FieldColor(0.4f, 0.6f, 0.8f)]
		public float LateralAcceleration { get { return this._localAcceleration.x; } }

		[ShowInDebug]
		[FieldColor(0.4f, 0.6f, 0.8f)]
		public float LongitudinalAcceleration { get { return this._localAcceleration.z; } }

		[ShowInDebug]
		[FieldColor(0.4f, 0.6f, 0.8f)]
		public Vector3 LocalAngularAcceleration
		{
			get { return this._localAngularAcceleration; }
			set { this._localAngularAcceleration = value; }
		}

		[ShowInDebug]
		[FieldColor(0.4f, 0.6f, 0.8f)]
		public float YawAcceleration { get { return this._localAngularAcceleration.y; } }

		[ShowInDebug]
		[FieldColor(0.4f, 0.6f, 0.8f)]
		public float InitialLongitudinalVelocity
		{
			get { return this._initialLongitudinalVelocity; }
			set { this._initialLongitudinalVelocity = value; }
		}

		[ShowInDebug]
		[FieldColor(0.4f, 0.6f, 0.8f)]
		public float LongitudinalVelocity
		{
			get { return this._longitudinalVelocity; }
			set { this._longitudinalVelocity = value; }
		}

		[ShowInDebug]
		[FieldColor(0.4f, 0.6f, 0.8f)]
		public float InitialYawVelocity
		{
			get { return this._initialYawVelocity; }
			set { this._initialYawVelocity = value; }
		}

		[ShowInDebug]
		[FieldColor(0.4f, 0.6f, 0.8f)]
		public float YawVelocity
		{
			get { return this._yawVelocity; }
			set { this._yawVelocity = value; }
		}

		[ShowInDebug]
		[FieldColor(0.4f, 0.6f, 0.8f)]
		public float AbsCurvatureRadius
		{
			get { return this._absCurvatureRadius; }
			set { this._absCurvatureRadius = value; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// Write order is time, acceleration vector, angular acceleration vector, then the two
		/// longitudinal speeds, the two yaw speeds and the radius.
		/// </summary>
		public void Serialize(SerializationWriter writer)
		{
			writer.Write(this._elapsedTime);
			this._localAcceleration.Serialize(writer);
			this._localAngularAcceleration.Serialize(writer);

			writer.Write(this._initialLongitudinalVelocity);
			writer.Write(this._longitudinalVelocity);
			writer.Write(this._initialYawVelocity);
			writer.Write(this._yawVelocity);
			writer.Write(this._absCurvatureRadius);
		}

		public void Deserialize(SerializationReader reader)
		{
			this._elapsedTime = reader.ReadSingle();
			this._localAcceleration.Deserialize(reader);
			this._localAngularAcceleration.Deserialize(reader);

			this._initialLongitudinalVelocity = reader.ReadSingle();
			this._longitudinalVelocity = reader.ReadSingle();
			this._initialYawVelocity = reader.ReadSingle();
			this._yawVelocity = reader.ReadSingle();
			this._absCurvatureRadius = reader.ReadSingle();
		}

		#endregion
	}

	#endregion
}
