namespace Drasario.Graphics
{
	using Drasario.Common;
	using System;
	using UnityEngine;

	/// <summary>
	/// Maps iOS hardware model strings to a quality mode.
	/// </summary>
	[Serializable]
	public class IOSGraphicsQualityMapping : ScriptableObject
	{
		#region Structures

		/// <summary>
		/// Keys are hardware model identifiers such as iPhone7,2; they must match the device string
		/// exactly.
		/// </summary>
		[Serializable]
		public class PlatformModeCollection : SerializableDictionary<string, GraphicsQualityMode>
		{

		}

		#endregion

		#region Members

		[SerializeField]
		[HideInInspector]
		private PlatformModeCollection _deviceModelToMode;

		#endregion

		#region Accessors

		public SerializableDictionary<String, GraphicsQualityMode> DeviceModelToMode
		{
			get
			{
				return _deviceModelToMode;
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// Construction refills the table through Reset, so the built-in table is rebuilt on each
		/// construction.
		/// </summary>
		private IOSGraphicsQualityMapping()
		{
			Reset();
		}

		/// <summary>
		/// Rebuilds the whole table; Add throws on a duplicate key, so each model string may appear
		/// once.
		/// </summary>
		public void Reset()
		{
			_deviceModelToMode = new PlatformModeCollection();

			// ===========
			// == iPhone ==
			// ===========
			_deviceModelToMode.Add("iPhone1,1", GraphicsQualityMode.VeryLow); // iPhone 1G
			_deviceModelToMode.Add("iPhone1,2", GraphicsQualityMode.VeryLow); // iPhone 3G
			_deviceModelToMode.Add("iPhone2,1", GraphicsQualityMode.VeryLow); // iPhone 3GS
			_deviceModelToMode.Add("iPhone3,1", GraphicsQualityMode.VeryLow); // iPhone 4
			_deviceModelToMode.Add("iPhone3,2", GraphicsQualityMode.VeryLow); // iPhone 4
			_deviceModelToMode.Add("iPhone3,3", GraphicsQualityMode.VeryLow); // iPhone 4
			_deviceModelToMode.Add("iPhone4,1", GraphicsQualityMode.VeryLow); // iPhone 4S

			// Grouped by performance tier; the mode grows with model generation.
			_deviceModelToMode.Add("iPhone5,1", GraphicsQualityMode.Low); 	// iPhone 5 (GSM)
			_deviceModelToMode.Add("iPhone5,2", GraphicsQualityMode.Low); 	// iPhone 5 (GSM+CDMA)
			_deviceModelToMode.Add("iPhone5,3", GraphicsQualityMode.Low); 	// iPhone 5C (GSM)
			_deviceModelToMode.Add("iPhone5,4", GraphicsQualityMode.Low); 	// iPhone 5C (GSM+CDMA)

			_deviceModelToMode.Add("iPhone6,1", GraphicsQualityMode.Normal); 	// iPhone 5S (GSM)
			_deviceModelToMode.Add("iPhone6,2", GraphicsQualityMode.Normal); 	// iPhone 5S (GSM+CDMA)

			_deviceModelToMode.Add("iPhone8,4", GraphicsQualityMode.High);	// iPhone SE
			_deviceModelToMode.Add("iPhone7,2", GraphicsQualityMode.High);	// iPhone 6
			_deviceModelToMode.Add("iPhone7,1", GraphicsQualityMode.High);	// iPhone 6 Plus
			_deviceModelToMode.Add("iPhone8,1", GraphicsQualityMode.High);	// iPhone 6S
			_deviceModelToMode.Add("iPhone8,2", GraphicsQualityMode.High);	// iPhone 6S Plus
			
			// =========
			// == iPad ==
			// =========
			_deviceModelToMode.Add("iPad1,1", GraphicsQualityMode.VeryLow); // iPad
			_deviceModelToMode.Add("iPad2,1", GraphicsQualityMode.VeryLow); // iPad 2 (Wifi)
			_deviceModelToMode.Add("iPad2,2", GraphicsQualityMode.VeryLow); // iPad 2 (GSM)
			_deviceModelToMode.Add("iPad2,3", GraphicsQualityMode.VeryLow); // iPad 2 (CDMA)
			_deviceModelToMode.Add("iPad2,4", GraphicsQualityMode.VeryLow); // iPad 2 (32nm)
			_deviceModelToMode.Add("iPad3,1", GraphicsQualityMode.VeryLow); // iPad 3(Wifi)
			_deviceModelToMode.Add("iPad3,2", GraphicsQualityMode.VeryLow); // iPad 3(GSM+CDMA)
			_deviceModelToMode.Add("iPad3,3", GraphicsQualityMode.VeryLow); // iPad 3(GSM)

			_deviceModelToMode.Add("iPad3,4", GraphicsQualityMode.Low); // iPad 4 (Wifi)
			_deviceModelToMode.Add("iPad3,5", GraphicsQualityMode.Low); // iPad 4 (GSM)
			_deviceModelToMode.Add("iPad3,6", GraphicsQualityMode.Low); // iPad 4 (GSM+CDMA)
            
			_deviceModelToMode.Add("iPad4,1", GraphicsQualityMode.Normal); 	// iPad Air (Wifi)
			_deviceModelToMode.Add("iPad4,2", GraphicsQualityMode.Normal); 	// iPad Air (Cellular)
			_deviceModelToMode.Add("iPad4,3", GraphicsQualityMode.Normal); 	// iPad Air (China)

			_deviceModelToMode.Add("iPad5,3", GraphicsQualityMode.High);  // iPad Air 2 (Wifi)
			_deviceModelToMode.Add("iPad5,4", GraphicsQualityMode.High);	// iPad Air 2 (Cellular)

			// Mini models share the iPad prefix but sit in their own tiers.
			_deviceModelToMode.Add("iPad2,5", GraphicsQualityMode.VeryLow);	// iPad Mini (Wifi)
			_deviceModelToMode.Add("iPad2,6", GraphicsQualityMode.VeryLow);	// iPad Mini (GSM)
			_deviceModelToMode.Add("iPad2,7", GraphicsQualityMode.VeryLow);	// iPad Mini (CDMA)

			_deviceModelToMode.Add("iPad4,4", GraphicsQualityMode.Normal);	// iPad Mini 2 (Wifi)
			_deviceModelToMode.Add("iPad4,5", GraphicsQualityMode.Normal);	// iPad Mini 2 (Cellular)
			_deviceModelToMode.Add("iPad4,6", GraphicsQualityMode.Normal);	// iPad Mini 2 (China)
			_deviceModelToMode.Add("iPad4,7", GraphicsQualityMode.Normal);	// iPad Mini 3 (Wifi)
			_deviceModelToMode.Add("iPad4,8", GraphicsQualityMode.Normal);	// iPad Mini 3 (Cellular)
			_deviceModelToMode.Add("iPad4,9", GraphicsQualityMode.Normal);	// iPad Mini 3 (China)

			_deviceModelToMode.Add("iPad5,1", GraphicsQualityMode.High);	// iPad Mini 4 (Wifi)
			_deviceModelToMode.Add("iPad5,2", GraphicsQualityMode.High);	// iPad Mini 4 (Cellular)
			_deviceModelToMode.Add("iPad6,7", GraphicsQualityMode.High);	// iPad Pro
			_deviceModelToMode.Add("iPad6,8", GraphicsQualityMode.High);	// iPad Pro
			_deviceModelToMode.Add("iPad6,3", GraphicsQualityMode.High);	// iPad Pro
			_deviceModelToMode.Add("iPad6,4", GraphicsQualityMode.High);	// iPad Pro

			// ==========
			// == iPod ==
			// ==========
			_deviceModelToMode.Add("iPod1,1", GraphicsQualityMode.VeryLow); 	// 1st Gen
			_deviceModelToMode.Add("iPod2,1", GraphicsQualityMode.VeryLow); 	// 2nd Gen
			_deviceModelToMode.Add("iPod3,1", GraphicsQualityMode.VeryLow); 	// 3rd Gen
			_deviceModelToMode.Add("iPod4,1", GraphicsQualityMode.VeryLow); 	// 4th Gen
			_deviceModelToMode.Add("iPod5,1", GraphicsQualityMode.VeryLow); 	// 5th Gen
			// The sixth generation iPod is keyed iPod7,1; there is no iPod6 entry.
			_deviceModelToMode.Add("iPod7,1", GraphicsQualityMode.Normal); 	// 6th Gen
		}

		/// <summary>
		/// Models missing from the table, including newer ones, fall back to VeryHigh and log an
		/// error.
		/// </summary>
		public GraphicsQualityMode GetModeFromDeviceModel(String deviceModel)
		{
			if (_deviceModelToMode.ContainsKey(deviceModel))
			{
				return _deviceModelToMode[deviceModel];
			}
			else
			{
				Logger.LogError(this.GetType().Name, "Unknown Platform : " + deviceModel);
				return GraphicsQualityMode.VeryHigh;
			}
		}

		#endregion
	}
}
