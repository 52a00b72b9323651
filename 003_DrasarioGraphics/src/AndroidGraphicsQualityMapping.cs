namespace Drasario.Graphics
{
	using Drasario.Common;
	using System;
	using UnityEngine;

	/// <summary>
	/// Maps Android GPU strings (graphics device name and version) to a quality mode.
	/// </summary>
	[Serializable]
	public class AndroidGraphicsQualityMapping : ScriptableObject
	{
		#region Structures

		/// <summary>
		/// Keys are the GPU name and version as SystemInfo reports them, joined by a space; they must
		/// match the device string exactly.
		/// </summary>
		[Serializable]
		public class GPUModeCollection : SerializableDictionary<string, GraphicsQualityMode>
		{

		}

		#endregion

		#region Members

		[SerializeField]
		[HideInInspector]
		private GPUModeCollection _gpuDeviceModelToMode;

		#endregion

		#region Accessors

		public SerializableDictionary<String, GraphicsQualityMode> GPUDeviceModelToMode
		{
			get
			{
				return _gpuDeviceModelToMode;
			}
		}

		#endregion

		#region Methods

		private AndroidGraphicsQualityMapping()
		{
			Reset();
		}

		/// <summary>
		/// Starts from an empty table: the GPUs are filled in the asset.
		/// </summary>
		public void Reset()
		{
			_gpuDeviceModelToMode = new GPUModeCollection();
		}

		/// <summary>
		/// A GPU missing from the table gives AutomaticOrDefault, so the caller goes on to its other
		/// means (cached result, then bench).
		/// </summary>
		public GraphicsQualityMode GetModeFromGPUDeviceModel(String gpuNameAndVersion, int cores, int mhz)
		{
			if (_gpuDeviceModelToMode.ContainsKey(gpuNameAndVersion))
			{
				return _gpuDeviceModelToMode[gpuNameAndVersion];
			}
			else
			{
				Logger.Log(this.GetType().Name, "Unknown GPU : " + gpuNameAndVersion + " (" + cores + " cores at " + mhz + " MHz)");
				return GraphicsQualityMode.AutomaticOrDefault;
			}
		}

		#endregion
	}
}
