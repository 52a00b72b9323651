/*
 * Maps each graphics quality mode to a GraphicsSettings entry kept in a serialized dictionary on a
 * ScriptableObject asset, and turns a mode plus the device's native resolution into the resolution
 * to render at. The constructor seeds the dictionary, QualitySettings exposes it as a plain
 * IDictionary, and GetResolutionFromMode looks the mode up and passes the level type and native
 * resolution to that entry's ComputeResolutionFromLevel.
 */
namespace Drasario.Graphics
{
	using System;
	using UnityEngine;
	using Drasario.Common;

	[Serializable]
	public class GraphicsQualityMapping : ScriptableObject
	{
		#region Members

		/// <summary>
		/// Replaced in full by the constructor; GetResolutionFromMode only reads it.
		/// </summary>
		[HideInInspector]
		[SerializeField]
		private QualitySettingsCollection _qualitySettings;

		#endregion

		#region Structures

		[Serializable]
		public class QualitySettingsCollection : SerializableDictionary<GraphicsQualityMode, GraphicsSettings>
		{
		}

		#endregion

		#region Accessors

		public System.Collections.Generic.IDictionary<GraphicsQualityMode, GraphicsSettings> QualitySettings
		{
			get
			{
				return _qualitySettings;
			}
		}

		#endregion

		#region Methods

		public GraphicsQualityMapping()
		{
			// Seeds four modes (VeryHigh, Low, Normal, High) with default settings; any other mode
			// takes the fallback branch of GetResolutionFromMode unless an entry is added later.
			QualitySettingsCollection qualitySettings = new QualitySettingsCollection();
			qualitySettings.Add(GraphicsQualityMode.VeryHigh, new GraphicsSettings());
			qualitySettings.Add(GraphicsQualityMode.Low, new GraphicsSettings());
			qualitySettings.Add(GraphicsQualityMode.Normal, new GraphicsSettings());
			qualitySettings.Add(GraphicsQualityMode.High, new GraphicsSettings());
			_qualitySettings = qualitySettings;
		}

		public Resolution GetResolutionFromMode(GraphicsQualityMode qualityMode, Resolution nativeResolution, GraphicsLevelType levelType = GraphicsLevelType.Track)
		{
			if (_qualitySettings.ContainsKey(qualityMode))
			{
				// In debug mode the resolution is computed once for the log line and again for the
				// return value.
				if (GraphicsQualityManager.Instance.DebugMode)
				{
					Resolution resolution = _qualitySettings[qualityMode].ComputeResolutionFromLevel(levelType, nativeResolution);
					Logger.Log(this.GetType().Name, qualityMode + " in " + levelType + " : Resolution is : (" + resolution.width + " x " + resolution.height + ") from (" + nativeResolution.width + " x " + nativeResolution.height + ")");
				}
				return _qualitySettings[qualityMode].ComputeResolutionFromLevel(levelType, nativeResolution);
			}
			else
			{
				Logger.LogError(this.GetType().Name, "Cannot find this quality mode : " + qualityMode + ". Keep native : " + nativeResolution.height + "x" + nativeResolution.width);
				// Fallback keeps the native width and height and sets a refresh rate of 30.
				return new Resolution()
				{
					height = nativeResolution.height,
					width = nativeResolution.width,
					refreshRate = 30,
				};
			}
		}

		#endregion
	}
}
