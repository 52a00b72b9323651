/*
 * Turns a steering command in [-1, 1] into a wheel angle, using a ValueDamper for the position and
 * speed-dependent curves for its rate limit and for the maximum angle. Each Update converts the
 * vehicle's longitudinal speed to km/h, evaluates both curves, moves the damped position toward
 * the command, and sets Angle = Position × MaxAngle. A damped mode snaps the position to centre
 * when the command crosses sides. Description, variable and debug data each have paired write and
 * read methods whose field order must match.
 */
using UnityEngine;
using Drasario.Serialization;
using Drasario.Common;

namespace Drasario.Vehicle {
	public class SteeringControl {
		private Dynamics _dynamics;
		/// <summary>
		/// Holds on/off options indexed by SteeringControlFlag; only Damped is read here.
		/// </summary>
		private BitArray _flags = new BitArray();
		private ValueDamper _positionDamper = new ValueDamper(1.0f, 0.0f);
		private AnimationCurve _maxVelocityCurve = new AnimationCurve();
		private AnimationCurve _convergenceTimeCurve = new AnimationCurve();
		private AnimationCurve _maxAngleInDegCurve = new AnimationCurve();
		/// <summary>
		/// Only written and read in the description stream, and not otherwise used here.
		/// </summary>
		private float _minDeadPosition;
		private float _maxDeadPosition;
		private float _maxAngle;
		private float _angle;

		public SteeringControl(Dynamics dynamics) {
			_dynamics = dynamics;
		}
		[FieldColor(0.8f, 0.5f, 0.5f)]
		public bool IsDamped {
			get { return _flags.GetBit((int)SteeringControlFlag.Damped); }
			set { _flags.SetBit((int)SteeringControlFlag.Damped, value); }
		}
		[FieldColor(0.8f, 0.5f, 0.5f)]
		public AnimationCurve MaxVelocityCurve {
			get { return this._maxVelocityCurve; }
		}
		[FieldColor(0.8f, 0.5f, 0.5f)]
		public float MaxVelocity {
			get { return _positionDamper.MaxVelocity; }
			set { _positionDamper.MaxVelocity = Mathf.Max(0.0f, value); }
		}
		[FieldColor(0.4f, 0.6f, 0.8f)]
		public float Velocity {
			get { return _positionDamper.Velocity; }
		}
		[FieldColor(0.4f, 0.6f, 0.8f)]
		public float Position {
			get { return _positionDamper.Value; }
		}
		[FieldColor(0.4f, 0.6f, 0.8f)]
		public float PositionCommand {
			get { return _positionDamper.ValueCommand; }
			// Commands outside the range are clamped, so 1.7 becomes 1 and -2 becomes -1.
			set { _positionDamper.ValueCommand = Mathf.Clamp(value, -1.0f, 1.0f); }
		}
		[FieldColor(0.4f, 0.6f, 0.8f)]
		public bool IsActive {
			get { return this.Position != 0.0f; }
		}
		[HideInInspector]
		public bool IsDeactive {
			get { return !this.IsActive; }
		}
		[FieldColor(0.4f, 0.6f, 0.8f)]
		public bool IsCounterSteering {
			get { 
				// Mathf.Sign returns 1 for zero, so zero yaw velocity counts as positive; with
				// Position -0.3 and no yaw, moving forward reports counter-steering.
				return this.IsActive && 
					this._dynamics.IsMovingForward(0f) &&
					Mathf.Sign(this._dynamics.YawVelocity) != Mathf.Sign(this.Position);
			}
		}
		[FieldColor(0.8f, 0.5f, 0.5f)]
		public AnimationCurve MaxAngleInDegCurve {
			get { return this._maxAngleInDegCurve; }
		}
		[ShowInDebug]
		[FieldColor(0.4f, 0.6f, 0.8f)]
		public float MaxAngle {
			get { return _maxAngle; }
			// Limited to a quarter turn (π/2 rad); curve values above 90° are cut to that.
			set { _maxAngle = Mathf.Clamp(value, 0.0f, Constants.Pi_2); }
		}
		[FieldColor(0.4f, 0.6f, 0.8f)]
		public float MaxAngleInDeg {
			get { return this.MaxAngle * Constants.RadToDeg; }
			set { this.MaxAngle = value * Constants.DegToRad; }
		}	
		[ShowInDebug]
		[FieldColor(0.4f, 0.6f, 0.8f)]
		public float Angle {
			get { return _angle; }
			// The clamp to ±π/2 also bounds Angle when it is set directly or through AngleInDeg.
			set { _angle = Mathf.Clamp(value, -Constants.Pi_2, Constants.Pi_2) ; }
		}
		[FieldColor(0.4f, 0.6f, 0.8f)]
		public float AngleInDeg {
			get { return this.Angle * Constants.RadToDeg; }
			set { this.Angle = value * Constants.DegToRad; }
		}
		public void SerializeDescription(SerializationWriter writer) {
			this._positionDamper.SerializeDescription(writer);
			writer.Write(this._minDeadPosition);
			writer.Write(this._maxDeadPosition);
			writer.WriteObject(this._maxVelocityCurve);
			writer.WriteObject(this._convergenceTimeCurve);
			writer.WriteObject(this._maxAngleInDegCurve);
		}
		public void DeserializeDescription(SerializationReader reader) {
			this._positionDamper.DeserializeDescription(reader);
			this._minDeadPosition = reader.ReadSingle();
			this._maxDeadPosition = reader.ReadSingle();
			this._maxVelocityCurve = (AnimationCurve) reader.ReadObject();
			this._convergenceTimeCurve = (AnimationCurve) reader.ReadObject();
			this._maxAngleInDegCurve = (AnimationCurve) reader.ReadObject();
		}
		/// <summary>
		/// Same layout as DeserializeDescription; only the damper uses its older reader.
		/// </summary>
		public void DeserializeOutdatedDescription(SerializationReader reader) {
			this._positionDamper.DeserializeOutdatedDescription(reader);
			this._minDeadPosition = reader.ReadSingle();
			this._maxDeadPosition = reader.ReadSingle();
			this._maxVelocityCurve = (AnimationCurve) reader.ReadObject();
			this._convergenceTimeCurve = (AnimationCurve) reader.ReadObject();
			this._maxAngleInDegCurve = (AnimationCurve) reader.ReadObject();
		}
		/// <summary>
		/// Discards part of what was just read: the damper's convergence time becomes zero and the
		/// max velocity curve is replaced with a flat 5 between 0 and 300 km/h.
		/// </summary>
		public void PostDeserializeDescription() {
			this._positionDamper.ConvergenceTime = 0f;

			_maxVelocityCurve = new AnimationCurve();
			_maxVelocityCurve.AddKey(0f, 5f);
			_maxVelocityCurve.AddKey(300f, 5f);
		}
		public void Destroy() {
			_dynamics = null;
			_flags = null;
			_positionDamper = null;
			_maxVelocityCurve = null;
			_convergenceTimeCurve = null;
			_maxAngleInDegCurve = null;
		}
		/// <summary>
		/// Max angle is zero until the next Update evaluates the curve, so the wheel angle stays at
		/// zero on that step.
		/// </summary>
		public void Start() {
			this._positionDamper.Start();
			this._maxAngle = 0.0f;
			this._angle = 0.0f;
		}
		/// <summary>
		/// Evaluates both curves at standstill; the steering position itself is left as it is.
		/// </summary>
		public void ClearVelocity() {
			this.SetMaxVelocityFromCurve(0f);
			this.SetMaxAngleInDegFromCurve(0f);
		}
		public void Update(float deltaTime) {
			float velocityInKmph = this._dynamics.LongitudinalVelocity * Constants.MpsToKmph;
			this.SetMaxVelocityFromCurve(velocityInKmph);
			this.SetMaxAngleInDegFromCurve(velocityInKmph);
			
			if (this.IsDamped) {
				float position = this._positionDamper.Value;
				float command = this._positionDamper.ValueCommand;
				// The command has crossed to the other side, so the wheel snaps to centre first.
				// For example, with position -0.5 and command 0, Mathf.Sign(0) is 1, which differs
				// from -1, so the position is forced to 0.
				if(position != 0.0f && Mathf.Sign(command) != Mathf.Sign(position)) {
					this._positionDamper.ForceValue(0.0f);
				} else {
					// A command no further out than the current position, e.g. 0.2 against 0.5,
					// goes through ApplyValueCommand; a larger one goes through UpdateValue.
					if (Mathf.Abs(command) <= Mathf.Abs(position)) {
						this._positionDamper.ApplyValueCommand(deltaTime);
					} else {
						this._positionDamper.UpdateValue(deltaTime);
					}
				}
			} else {
				this._positionDamper.ApplyValueCommand(deltaTime);
			}
			this.Angle = this.Position * this._maxAngle;
		}
		public void SerializeVariables(SerializationWriter writer) {
			this._flags.Serialize(writer);
			this._positionDamper.SerializeVariables(writer);
			writer.Write(this._maxAngle);
			writer.Write(this._angle);
		}
		/// <summary>
		/// Reads in the order SerializeVariables writes: flags, damper, max angle, angle.
		/// </summary>
		public void DeserializeVariables(SerializationReader reader) {
			this._flags.Deserialize(reader);
			this._positionDamper.DeserializeVariables(reader);
			this._maxAngle = reader.ReadSingle();
			this._angle = reader.ReadSingle();
		}
		public void SerializeDebug(SerializationWriter writer) {
			writer.WriteObject(this._flags);
			this._positionDamper.SerializeDebug(writer);
			writer.Write(this._maxAngle);
			writer.Write(this._angle);
		}
		/// <summary>
		/// Consumes the debug stream in SerializeDebug's order but keeps nothing; the flags and the
		/// two floats are read only to stay aligned.
		/// </summary>
		public void DeserializeDebug(SerializationReader reader) {
			BitArray flags = (BitArray) reader.ReadObject();
			this._positionDamper.DeserializeDebug(reader);
			reader.ReadSingle();
			reader.ReadSingle();
		}
		public float GetMaxVelocityFromCurve(float velocityInKmph) {
			return this._maxVelocityCurve.Evaluate(velocityInKmph);
		}
		public void SetMaxVelocityFromCurve(float velocityInKmph) {
			this.MaxVelocity = this.GetMaxVelocityFromCurve(velocityInKmph);
		}
		public void ForcePosition(float position) {
			this._positionDamper.ForceValue(position);
		}
		/// <summary>
		/// A max angle at or below epsilon yields 0 instead of dividing by zero. For example, with
		/// a max angle of 0.5 rad, an angle of 0.25 gives 0.5 and an angle of 1 clamps to 1.
		/// </summary>
		public float GetPositionFromAngle(float angle) {
			float result = 0f;
			if(this._maxAngle > Mathf.Epsilon) {
				result = Mathf.Clamp(angle / _maxAngle, -1f, 1f);
			}
			return result;
		}
		/// <summary>
		/// Goes through PositionCommand, so the damper moves toward the result on later Updates
		/// rather than jumping to it.
		/// </summary>
		public void UpdatePositionFromAngle(float angle) {
			this.PositionCommand = this.GetPositionFromAngle(angle);
		}
		public float GetMaxAngleInDegFromCurve(float velocityInKmph) {
			return this._maxAngleInDegCurve.Evaluate(velocityInKmph);
		}
		public void SetMaxAngleInDegFromCurve(float velocityInKmph) {
			this.MaxAngleInDeg = this.GetMaxAngleInDegFromCurve(velocityInKmph);
		}
	}
}
