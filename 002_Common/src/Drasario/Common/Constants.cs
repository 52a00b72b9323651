/*
 * Holds shared float constants for angles, unit conversions, physics and lengths as static
 * readonly fields.
 */
using UnityEngine;

namespace Drasario.Common
{
	public static class Constants
	{
		/// <summary>
		/// Static initializers run from top to bottom. Fields built from others (_2Pi, RpsToRpm,
		/// RpmToRps, Mile_4, Us60MphInKmph) must therefore stay below the fields they use, or they
		/// would read 0.
		/// </summary>
		public static readonly float Pi =3.1415927f;
		public static readonly float _2Pi = Pi*2;
		public static readonly float Pi_2 = Pi*0.5f;
		public static readonly float Pi_4 = Pi*0.25f;
		public static readonly float RadToDeg = 57.295779513082323f;
		public static readonly float DegToRad = 0.01745329251994329576923690768489f;
		/// <summary>
		/// Multiplying 2π by this factor gives exactly 60.
		/// </summary>
		public static readonly float RpsToRpm = 60/_2Pi;	//tr/s	-> tr/min							*60/2Pi	or	RpmToRps	* Constants.RadToDeg
		public static readonly float RpmToRps = _2Pi/60;	// tr/min	-> tr/s		/60 * 2Pi	or	RpsToRpm	* Constants.DegToRad
		public static readonly float MpsToKmph = 3.6f;	// m/s -> km/h
		public static readonly float MpsToMph = 2.23694f;
		public static readonly float KmphToMps = 1/3.6f;
		public static readonly float MphToKmph = 1.609344f; 
		public static readonly float KmphToMph = 0.6213712f; // km/h -> mile/h
		public static readonly float WattToHp = 1/745.699872f; 
		public static readonly float HpTowatt = 745.699872f;
		public static readonly float GoldenRatio = 1.61803398874989484820458683436563f;
		public static readonly float _1_GoldenRatio = 1.0f/1.61803398874989484820458683436563f;
		// physic
		public static readonly float AirDensity = 1.184f;
		public static readonly float G = 9.80665f;
		/// <summary>
		/// This is a literal close to 1/G rather than a value computed from G, so editing G does
		/// not update it.
		/// </summary>
		public static readonly float InvG = 0.10197f;
		// Length
		public static readonly float InchToCm = 2.54f;
		public static readonly float CmToInch = 0.3937007874015748031496062992126f;
		public static readonly float MileToMeter = 1609.344f;
		public static readonly float MileToKm = 1.60934f; // mile -> km
		public static readonly float KmToMile = 0.621371f; // km -> mile
		public static readonly float Mile_4 = MileToMeter * 0.25f;
		// Contests
		public static readonly float Us60MphInKmph = 60*MphToKmph;
		public static readonly float SoundVelocity = 340.29f;
	}
}
