/*
 * A point or spot light, running in edit mode too, that is drawn through LocalLightManager rather
 * than Unity lights. It finds the manager singleton and registers with it on Start and OnEnable,
 * and unregisters on OnDisable. Each Update stores its squared distance to the main camera, and
 * _SendToGPU writes its falloff, color, direction and position into global shader properties whose
 * IDs come from the manager. Color is stored in linear space and converted on access.
 */
namespace Drasario.Graphics
{
	using UnityEngine;
	using Drasario.Common;

	[ExecuteInEditMode]
	public class LocalLight : MonoBehaviour
	{
		#region Members

		[HideInInspector]
		[SerializeField]
		private LightType _type = LightType.Point;

		[HideInInspector]
		[SerializeField]
		private Color _linearColor = Color.white;

		[SerializeField]
		[HideInInspector]
		private float _intensity = 1;

		[SerializeField]
		[HideInInspector]
		private float _range = 10;

		[HideInInspector]
		[SerializeField]
		private float _quadraticFallOff = 2;

		[HideInInspector]
		[SerializeField]
		private float _angle = 90;

		[HideInInspector]
		[SerializeField]
		private float _angleFallOff = 5;

		/// <summary>
		/// Stays null if no manager instance exists yet; RetrieveManager retries on Awake, Start
		/// and OnEnable.
		/// </summary>
		[HideInInspector]
		private LocalLightManager _manager;

		[HideInInspector]
		private Transform _transform;

		[HideInInspector]
		private float _sqrDistanceToMainCamera = float.MaxValue;

		/// <summary>
		/// Start and OnEnable both call RegisterToManager, so this flag keeps the light from being
		/// registered twice.
		/// </summary>
		[HideInInspector]
		private bool _registeredToManager;

		#endregion

		#region Accessors

		public LightType LightType
		{
			get
			{
				return _type;
			}
			// Any other light type is rejected with a logged error and the previous type kept.
			set
			{
				if (value == LightType.Spot || value == LightType.Point)
				{
					_type = value;
				}
				else
				{
					Logger.LogError(this.GetType().Name, "Only Point or Spot are available.");
				}
			}
		}

		public Color Color
		{
			get
			{
				return _linearColor.LinearToGamma ();
			}
			// Stored linear because _SendToGPU sends _linearColor; the getter converts back to
			// gamma.
			set
			{
				_linearColor = value.GammaToLinear ();
			}
		}

		[FieldRange(0.0f, 20.0f)]
		public float Intensity
		{
			get
			{
				return _intensity;
			}
			set
			{
				_intensity = value;
			}
		}
		
		public float Range
		{
			get
			{
				return _range;
			}
			set
			{
				_range = value;
				// Shrinking the range pulls the falloff down with it: range 10, falloff 8, set
				// range 5 gives falloff 5.
				_quadraticFallOff = Mathf.Clamp (_quadraticFallOff, 0, _range);
			}
		}

		public float QuadraticFallOff
		{
			get
			{
				return _quadraticFallOff;
			}
			set
			{
				_quadraticFallOff = Mathf.Clamp (value, 0, _range);
			}
		}
		
		[FieldRange(0.0f, 179.0f)]
		public float Angle
		{
			get
			{
				return _angle;
			}
			set
			{
				_angle = value;
				// The angle falloff is kept within 0.001 and the angle; angle 90, falloff 5, set
				// angle 3 gives falloff 3.
				_angleFallOff = Mathf.Clamp (_angleFallOff, 0.001f, _angle);
			}
		}

		public float AngleFallOff
		{
			get
			{
				return _angleFallOff;
			}
			set
			{
				_angleFallOff = Mathf.Clamp (value, 0.001f, _angle);
			}
		}

		[HideInInspector]
		public float SqrDistanceToMainCamera
		{
			get
			{
				return _sqrDistanceToMainCamera;
			}
			set
			{
				_sqrDistanceToMainCamera = value;
			}
		}

		#endregion

		#region Methods

		private void Awake()
		{
			RetrieveManager ();
			_transform = transform;
		}

		private void Start()
		{
			RetrieveManager ();
			RegisterToManager ();
		}

		private void RetrieveManager()
		{
			if (LocalLightManager.HasInstance && _manager == null)
			{
				_manager = LocalLightManager.Instance;
			}
		}

		private void OnEnable()
		{
			RetrieveManager ();
			RegisterToManager ();
		}

		private void RegisterToManager()
		{
			if (! _registeredToManager && _manager != null)
			{
				_manager.Register (this);
				_registeredToManager = true;
			}
		}

		/// <summary>
		/// Without a main camera the distance is float.MaxValue, so the light reads as farthest
		/// away.
		/// </summary>
		private void Update()
		{
			Camera mainCamera = GraphicsManager.Instance.GetMainCamera ();
			if (mainCamera != null)
			{
                _sqrDistanceToMainCamera = (mainCamera.transform.position - _transform.position).ComputeSqrMagnitude();
			}
			else
			{
				_sqrDistanceToMainCamera = float.MaxValue;
			}
		}

		public void _SendToGPU()
		{
			if (_manager != null)
			{
				// x and y are cosines of the half outer angle and half inner angle, z is range
				// squared and w is the squared start of the quadratic falloff; angle 90, angle
				// falloff 5, range 10, falloff 2 gives about (0.707, 0.737, 100, 64).
				Vector4 fallOff = new Vector4 (Mathf.Cos (_angle * Mathf.Deg2Rad * 0.5f), 
					                Mathf.Cos ((_angle - _angleFallOff) * Mathf.Deg2Rad * 0.5f),
					                      _range * _range,
					                      Mathf.Pow (_range - _quadraticFallOff, 2.0f));
				Shader.SetGlobalVector (_manager.LocalLightFallOff0PropertyID, fallOff);
				// Intensity scales the linear color before it reaches the shader.
				Shader.SetGlobalColor (_manager.LocalLightColorPropertyID, _linearColor * _intensity);
				// The direction is the negated forward vector.
				Shader.SetGlobalVector (_manager.LocalLightDirectionPropertyID, -_transform.forward);
				Shader.SetGlobalVector (_manager.LocalLightPositionPropertyID, _transform.position);
			}
			else
			{
				Logger.LogError(this.GetType().Name, "Cannot send light to GPU as there is no local light manager.");
			}
		}

		public void OnDrawGizmosSelected()
		{
			if (_type == LightType.Point)
			{
				Gizmos.DrawWireSphere(this.transform.position, _range);
			}
			else if (_type == LightType.Spot)
			{
				// The cone is drawn range times the square root of two over two long, about 7.07
				// for a range of 10.
				DebugExtension.DebugCone(this.transform.position, this.transform.forward * _range * (Mathf.Sqrt (2) * 0.5f), this.Color, _angle * 0.5f);
			}
		}

		/// <summary>
		/// Clearing the flag lets the next OnEnable register the light again.
		/// </summary>
		private void OnDisable()
		{
			if (_manager != null && _registeredToManager)
			{
				_manager.Unregister (this);
				_registeredToManager = false;
			}
		}

		private void OnDestroy()
		{
			_transform = null;
			_manager = null;
		}

		#endregion
	}
}
