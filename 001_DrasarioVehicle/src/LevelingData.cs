/*
 * Holds a vehicle's measured performance figures alongside its DynamicSettings in a serializable
 * form. All the figures start at -1, and their property setters clamp any value to zero or above.
 * Default is a single shared instance built with these initial values.
 */
using System;
using UnityEngine;

namespace Drasario.Vehicle {
	[Serializable]
	public class LevelingData {
		/// <summary>
		/// Public fields let Unity serialize them; the properties below only add clamping on write.
		/// </summary>
		public DynamicSettings _dynamicSettings = new DynamicSettings(0f);
		/// <summary>
		/// The -1 starting value cannot be written back through the setters: for example,
		/// TimeTo100Kmph = -3 stores 0.
		/// </summary>
		public float _timeTo100Kmph = -1f;
		public float _timeTo60Mph = -1f;
		public float _maxVelocityInKmph = -1f;
		public float _brakingDistanceFrom100Kmph = -1f;
		public float _brakingDistanceFrom60Mph = -1f;
		public float _agility = -1f;
		public float _oversteering = -1f;
		public static LevelingData Default = new LevelingData();
		
		public DynamicSettings DynamicSettings {
			get {
				return this._dynamicSettings;
			}
			set {
				this._dynamicSettings = value;
			}
		}
		public float TimeTo100Kmph {
			get {
				return this._timeTo100Kmph;
			}
			set {
				this._timeTo100Kmph = Mathf.Max(0f, value);
			}
		}
		public float TimeTo60Mph {
			get {
				return this._timeTo60Mph;
			}
			set {
				this._timeTo60Mph = Mathf.Max(0f, value);
			}
		}
		public float MaxVelocityInKmph {
			get {
				return this._maxVelocityInKmph;
			}
			set {
				this._maxVelocityInKmph = Mathf.Max(0f, value);
			}
		}
		public float BrakingDistanceFrom100Kmph {
			get {
				return this._brakingDistanceFrom100Kmph;
			}
			set {
				this._brakingDistanceFrom100Kmph = Mathf.Max(0f, value);
			}
		}
		public float BrakingDistanceFrom60Mph {
			get {
				return this._brakingDistanceFrom60Mph;
			}
			set {
				this._brakingDistanceFrom60Mph = Mathf.Max(0f, value);
			}
		}
		public float Agility {
			get {
				return this._agility;
			}
			set {
				this._agility = Mathf.Max(0f, value);
			}
		}
		public float Oversteering {
			get {
				return this._oversteering;
			}
			set {
				this._oversteering = Mathf.Max(0f, value);
			}
		}
		/// <summary>
		/// Destroys and drops the settings object; a second call does nothing because the field is
		/// then null.
		/// </summary>
		public void Destroy() {
			if(this._dynamicSettings != null) {
				this._dynamicSettings.Destroy();
				this._dynamicSettings = null;
			}
		}
	}
}
