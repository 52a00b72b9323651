// The graphics part as the game runs it (G1-G8): the start-up scene holds the GraphicsQualityManager, which picks
// the tier of the device given on the command line (Android with an unknown GPU runs the bench); the level then
// loads with a GraphicsQualityLevel (profile and resolution), a LocalLightManager with two LocalLights, an
// FPSCounter, a billboard and a car whose shadow map is computed onto the ground.
//   example graphics [--platform Android|IPhonePlayer|tvOS|OSXEditor|LinuxPlayer|WindowsEditor] [--device MODEL]
//                    [--gpu "NAME VERSION"] [--memory MB] [--cores N] [--mhz MHZ] [--screen WxH] [--dpi DPI]
//                    [--cached MODE] [--debug]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Drasario.Common;
using Drasario.Graphics;
using Drasario.Graphics.Billboard;
using UnityEngine;

namespace Drasario.Example
{
	/// <summary>
	/// Run parses the options into device values, builds the start-up scene and steps the engine
	/// loop until the quality manager reports a tier. It then loads the level objects, steps 60
	/// more frames and prints what the tier applied. The shadow map is computed last, after the FPS
	/// counter and billboard have run. Run returns 1 on a bad option or when no tier comes within
	/// 3600 frames, else 0.
	/// </summary>
	public static class GraphicsDemo
	{
		const string Usage = "usage: example graphics [--platform P] [--device MODEL] [--gpu \"NAME VERSION\"] [--memory MB] [--cores N] [--mhz MHZ] [--screen WxH] [--dpi DPI] [--cached MODE] [--debug]";

		public static int Run(string[] args)
		{
			Dictionary<string, string> options = new Dictionary<string, string>();
			// "--debug" is the only flag without a value; any other "--name" takes the next
			// argument, so a GPU name with spaces must be quoted as one argument. A bare word, or
			// a last "--name" with nothing after it, prints the usage and returns 1. A repeated
			// option keeps its last value.
			for (int i = 0; i < args.Length; i++)
			{
				if (args[i] == "--debug")
				{
					options["debug"] = "true";
				}
				else if (args[i].StartsWith("--") && i + 1 < args.Length)
				{
					// Substring(2) strips the dashes, so the keys are "platform", "gpu", "memory"
					// and so on, and ++i steps past the value consumed.
					options[args[i].Substring(2)] = args[++i];
				}
				else
				{
					Console.WriteLine(Usage);
					return 1;
				}
			}
			// This is set before any parsing or printing, so "--dpi 326.5" parses as 326.5 and
			// floats print with a point whatever the machine's locale.
			CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

			// The device, as the engine would report it.
			string value;
			// Enum.Parse is case-sensitive and throws on a name RuntimePlatform lacks; with no
			// "--platform" the device is LinuxPlayer.
			Application.platform = options.TryGetValue("platform", out value) ? (RuntimePlatform)Enum.Parse(typeof(RuntimePlatform), value) : RuntimePlatform.LinuxPlayer;
			if (options.TryGetValue("device", out value)) SystemInfo.deviceModel = value;
			if (options.TryGetValue("gpu", out value))
			{
				// The GPU string splits at the first " OpenGL": "Adreno (TM) 540 OpenGL ES 3.2"
				// gives the name "Adreno (TM) 540" and the version "OpenGL ES 3.2". A string
				// without it, or one that starts with it (cut 0), becomes the whole name with an
				// empty version.
				int cut = value.IndexOf(" OpenGL", StringComparison.Ordinal);
				SystemInfo.graphicsDeviceName = cut > 0 ? value.Substring(0, cut) : value;
				SystemInfo.graphicsDeviceVersion = cut > 0 ? value.Substring(cut + 1) : "";
			}
			// int.Parse throws FormatException on a non-number, ending the run before any scene is
			// built.
			if (options.TryGetValue("memory", out value)) SystemInfo.systemMemorySize = int.Parse(value);
			if (options.TryGetValue("cores", out value)) SystemInfo.processorCount = int.Parse(value);
			if (options.TryGetValue("mhz", out value)) SystemInfo.processorFrequency = int.Parse(value);
			if (options.TryGetValue("screen", out value))
			{
				// "1920x1080" gives 1920 and 1080; a value without an 'x' leaves one part and
				// size[1] throws.
				string[] size = value.Split('x');
				Screen.SetResolution(int.Parse(size[0]), int.Parse(size[1]), true);
			}
			if (options.TryGetValue("dpi", out value)) Screen.dpi = float.Parse(value);
			bool debug = options.ContainsKey("debug");
			Console.WriteLine("device: " + Application.platform + ", model " + SystemInfo.deviceModel + ", GPU \"" + SystemInfo.graphicsDeviceName + " " + SystemInfo.graphicsDeviceVersion +
				"\", " + SystemInfo.processorCount + " cores at " + SystemInfo.processorFrequency + " MHz, " + SystemInfo.systemMemorySize + " MB, screen " + Screen.width + "x" + Screen.height + " at " + Screen.dpi + " dpi");

			// A result cached by an earlier launch (PlayerPrefs), for the bench scene's version 1.
			if (options.TryGetValue("cached", out value))
			{
				// The mode is stored as typed, with nothing checking that it names a tier.
				PlayerPrefsHelper.SetInt(GraphicsQualityManager.GraphicsBenchSceneVersionKey, 1);
				PlayerPrefsHelper.SetString(GraphicsQualityManager.GraphicsModeKey, value);
			}

			// The start-up scene: the camera, the graphics manager and the quality manager with its assets, its
			// fields set before it wakes as the scene's would be.
			GameObject cameraObject = new GameObject("Main Camera", typeof(Camera));
			cameraObject.tag = "MainCamera";
			cameraObject.transform.position = new Vector3(0f, 1.5f, -8f);
			// The graphics manager lists the shaders that scripts look up by name (the shadow maps' depth shader).
			new GameObject("Graphics", typeof(SceneGraphicsManager)).GetComponent<SceneGraphicsManager>().Shaders.Add(new Shader(ShadowMap.RenderZShaderName));

			// The object is inactive before AddComponent so that SetUpManager's assets and
			// DebugMode are in place when SetActive(true) wakes the manager. Activating it first
			// would wake it without its profiles and mappings.
			GameObject managerObject = new GameObject("GraphicsQualityManager");
			managerObject.SetActive(false);
			GraphicsQualityManager manager = managerObject.AddComponent<GraphicsQualityManager>();
			SetUpManager(manager);
			manager.DebugMode = debug;
			managerObject.SetActive(true);

			int frames = 0;
			// frames counts the single-frame steps, so the printed count is how many frames the
			// tier took. 3600 only caps the wait.
			while (!GraphicsQualityManager.IsReady && frames < 3600)
			{
				EngineLoop.Step();
				frames++;
			}
			if (!GraphicsQualityManager.IsReady)
			{
				Console.WriteLine("no tier after " + frames + " frames");
				return 1;
			}
			Console.WriteLine("tier: " + manager.CurrentGraphicsQualityMode + " (after " + frames + " frames), saved as " +
				PlayerPrefs.GetString(GraphicsQualityManager.GraphicsModeKey) + (GraphicsQualityManager.IsObsolete ? ", device too weak" : ""));

			// The level loads: its quality level applies the profile and the resolution of the tier.
			Resolution native = GraphicsQualityManager.GetNativeResolution();
			// This stays "none" unless the handler, subscribed before the level wakes, sees a
			// resolution change during the later steps.
			string resolutionEvent = "none";
			GraphicsQualityManager.ResolutionChangeHandle += resolution => resolutionEvent = resolution.width + "x" + resolution.height + " at frame " + Time.frameCount;
			GameObject level = new GameObject("Level");
			// The inactive-then-activate order lets LevelType be Track before the component wakes.
			level.SetActive(false);
			GraphicsQualityLevel qualityLevel = level.AddComponent<GraphicsQualityLevel>();
			qualityLevel.LevelType = GraphicsLevelType.Track;
			level.SetActive(true);

			GameObject lightsObject = new GameObject("LocalLights", typeof(LocalLightManager));
			AddLight(lightsObject, "Street lamp", LightType.Point, new Vector3(6f, 4f, 10f), new Color(1f, 0.8f, 0.5f));
			// AddLight gives both lights a 12 m range. The spot at (1, 2, -5) is about 3.20 m from
			// the camera at (0, 1.5, -8), and the lamp at (6, 4, 10) about 19.14 m (the root of 36
			// + 6.25 + 324).
			LocalLight garageSpot = AddLight(lightsObject, "Garage spot", LightType.Spot, new Vector3(1f, 2f, -5f), new Color(0.6f, 0.7f, 1f));
			// (0, -1, 1) aims the spot 45 degrees below the horizontal, toward +z.
			garageSpot.transform.rotation = Quaternion.LookRotation(new Vector3(0f, -1f, 1f));
			new GameObject("FPS", typeof(FPSCounter));
			GameObject sign = new GameObject("Sign", typeof(BillboardRotation));
			sign.transform.position = new Vector3(5f, 2f, 5f);
			sign.GetComponent<BillboardRotation>().Target = cameraObject.transform;

			// Sixty frames let the level, the lights, the counter and the billboard update before
			// their results are read.
			EngineLoop.Step(60);

			Console.WriteLine("QualitySettings: antiAliasing " + QualitySettings.antiAliasing + ", anisotropicFiltering " + QualitySettings.anisotropicFiltering +
				", blendWeights " + QualitySettings.blendWeights + ", lodBias " + QualitySettings.lodBias + ", masterTextureLimit " + QualitySettings.masterTextureLimit +
				", pixelLightCount " + QualitySettings.pixelLightCount + ", shadowDistance " + QualitySettings.shadowDistance + ", vSyncCount " + QualitySettings.vSyncCount +
				", targetFrameRate " + Application.targetFrameRate);
			Console.WriteLine("keywords: " + string.Join(" ", Shader.EnabledGlobalKeywords));
			Console.WriteLine("resolution: native " + native.width + "x" + native.height + " at " + Screen.dpi + " dpi, now " + Screen.width + "x" + Screen.height +
				" (" + GraphicsQualityManager.GetCurrentDpi().ToString("0") + " dpi), change event: " + resolutionEvent + ", post effects allowed: " + qualityLevel.ArePostEffectsAllowed());

			LocalLight active = lightsObject.GetComponent<LocalLightManager>().ActiveLocalLight;
			// Channel 0 of the globals is read back to compare with the light reported as active.
			Console.WriteLine("active light: " + (active == null ? "none" : active.name + " (" + active.LightType + ", " + Mathf.Sqrt(active.SqrDistanceToMainCamera).ToString("0.00") + " m from the camera)") +
				"; sent: colour " + Shader.GetGlobalColor("_LocalLightColor0") + ", position " + Shader.GetGlobalVector("_LocalLightPosition0") + ", fall-off " + Shader.GetGlobalVector("_LocalLightFallOff0"));
			// The expected direction is camera minus sign: (-5, -0.5, -13) normalized, about
			// (-0.36, -0.04, -0.93).
			Console.WriteLine("billboard: faces " + sign.transform.forward + " (towards the camera " + (cameraObject.transform.position - sign.transform.position).normalized + ")");

			ComputeShadow();

			// This reads a non-public instance field named "text" by reflection. GetField returns
			// null if FPSCounter has no such field, and GetValue would then throw.
			FieldInfo text = typeof(FPSCounter).GetField("text", BindingFlags.Instance | BindingFlags.NonPublic);
			Console.WriteLine("FPS: " + text.GetValue(UnityEngine.Object.FindObjectOfType<FPSCounter>()) + " after " + Time.frameCount + " frames");
			return 0;
		}

		// The assets of the game's quality manager: four profiles, the device tables, the resolution caps by tier
		// (dpi per level type, -1 for native) and the bench scene.
		static void SetUpManager(GraphicsQualityManager manager)
		{
			// High and VeryHigh share High shaders and differ in antialiasing, from which Profile
			// also derives filtering and blend weights.
			manager.LowGraphicsSettings = Profile(IGraphicsQualityProfile.ShaderQualityMode.Low, IGraphicsQualityProfile.AntialisingMode.Disable, IGraphicsQualityProfile.TextureResolution.HalfResolution, IGraphicsQualityProfile.VSyncMode.EverySecondVBlank, false);
			manager.MediumGraphicsSettings = Profile(IGraphicsQualityProfile.ShaderQualityMode.Medium, IGraphicsQualityProfile.AntialisingMode.Disable, IGraphicsQualityProfile.TextureResolution.FullResolution, IGraphicsQualityProfile.VSyncMode.EveryVBlank, false);
			manager.HighGraphicsSettings = Profile(IGraphicsQualityProfile.ShaderQualityMode.High, IGraphicsQualityProfile.AntialisingMode.TwoSamples, IGraphicsQualityProfile.TextureResolution.FullResolution, IGraphicsQualityProfile.VSyncMode.EveryVBlank, true);
			manager.VeryHighGraphicsSettings = Profile(IGraphicsQualityProfile.ShaderQualityMode.High, IGraphicsQualityProfile.AntialisingMode.FourSamples, IGraphicsQualityProfile.TextureResolution.FullResolution, IGraphicsQualityProfile.VSyncMode.EveryVBlank, true);

			manager.IOSQualityMapping = ScriptableObject.CreateInstance<IOSGraphicsQualityMapping>();
			manager.AndroidQualityMapping = ScriptableObject.CreateInstance<AndroidGraphicsQualityMapping>();
			// These keys hold name and version joined, the form "--gpu" takes before it is split
			// above.
			manager.AndroidQualityMapping.GPUDeviceModelToMode.Add("Adreno (TM) 540 OpenGL ES 3.2", GraphicsQualityMode.VeryHigh);
			manager.AndroidQualityMapping.GPUDeviceModelToMode.Add("Adreno (TM) 306 OpenGL ES 3.0", GraphicsQualityMode.Low);

			manager.QualityMapping = ScriptableObject.CreateInstance<GraphicsQualityMapping>();
			// By tier: Low 200, Normal 260, High 320 and VeryHigh -1 on tracks; maps get 40 more
			// (240, 300, 360), while -1 stays -1 rather than becoming 39.
			int[] trackDpi = { 200, 260, 320, -1 };
			GraphicsQualityMode[] modes = { GraphicsQualityMode.Low, GraphicsQualityMode.Normal, GraphicsQualityMode.High, GraphicsQualityMode.VeryHigh };
			for (int i = 0; i < modes.Length; i++)
			{
				// The indexer needs an entry for each of the four modes in the fresh mapping.
				GraphicsSettings settings = manager.QualityMapping.QualitySettings[modes[i]];
				settings.ResolutionMaxHeight[GraphicsLevelType.Track] = trackDpi[i];
				settings.ResolutionMaxHeight[GraphicsLevelType.Map] = trackDpi[i] > 0 ? trackDpi[i] + 40 : -1;
			}

			GraphicsQualityBenchScene benchScene = ScriptableObject.CreateInstance<GraphicsQualityBenchScene>();
			// Reset comes first so that it cannot overwrite the Low target's threshold set next.
			benchScene.Reset();
			benchScene.Targets[GraphicsQualityMode.Low].MemoryThreshold = 512f;
			benchScene.Material = new Material(new Shader("Drasario/Bench/Unlit"));
			manager.GraphicsBenchScene = benchScene;
		}

		static IGraphicsQualityProfile Profile(IGraphicsQualityProfile.ShaderQualityMode shaders, IGraphicsQualityProfile.AntialisingMode antialiasing,
			IGraphicsQualityProfile.TextureResolution textures, IGraphicsQualityProfile.VSyncMode vSync, bool postEffectsOnTrack)
		{
			IGraphicsQualityProfile profile = ScriptableObject.CreateInstance<IGraphicsQualityProfile>();
			profile.ShaderQuality = shaders;
			profile.Antialiasing = antialiasing;
			profile.TextureQuality = textures;
			profile.VSyncCount = vSync;
			// Only Disable turns anisotropic filtering off; two or four samples turn it on.
			profile.AnisotropicFiltering = antialiasing == IGraphicsQualityProfile.AntialisingMode.Disable ? AnisotropicFiltering.Disable : AnisotropicFiltering.Enable;
			// Only FourSamples, which is VeryHigh's profile, gets FourBones; every other profile
			// gets TwoBones.
			profile.BlendWeights = antialiasing == IGraphicsQualityProfile.AntialisingMode.FourSamples ? BlendWeights.FourBones : BlendWeights.TwoBones;
			profile.AndroidPostProcessEffects = ScriptableObject.CreateInstance<PostEffectsGraphicsProfile>();
			profile.IphonePostProcessEffects = ScriptableObject.CreateInstance<PostEffectsGraphicsProfile>();
			// Only the Track level type's post effects are set; other level types keep the
			// defaults of the new profiles.
			profile.AndroidPostProcessEffects.GetSettings(GraphicsLevelType.Track).EnablePostEffects = postEffectsOnTrack;
			profile.IphonePostProcessEffects.GetSettings(GraphicsLevelType.Track).EnablePostEffects = postEffectsOnTrack;
			return profile;
		}

		static LocalLight AddLight(GameObject parent, string name, LightType type, Vector3 position, Color color)
		{
			GameObject lightObject = new GameObject(name);
			lightObject.transform.parent = parent.transform;
			lightObject.transform.position = position;
			LocalLight light = lightObject.AddComponent<LocalLight>();
			light.LightType = type;
			light.Color = color;
			light.Intensity = 2f;
			light.Range = 12f;
			light.QuadraticFallOff = 4f;
			light.Angle = 60f;
			return light;
		}

		// The car's shadow: its depth seen from the sun, bound to the ground's material.
		static void ComputeShadow()
		{
			GameObject car = new GameObject("Car", typeof(MeshFilter), typeof(MeshRenderer));
			car.GetComponent<MeshFilter>().sharedMesh = GraphicsHelper.BuildQuadMesh(4, true, true);
			car.GetComponent<MeshRenderer>().sharedMaterial = new Material(new Shader("Drasario/Vehicle/Body"));
			car.transform.position = new Vector3(0f, 0.7f, 0f);
			car.transform.localScale = new Vector3(2f, 1.4f, 1f);
			GameObject ground = new GameObject("Ground", typeof(MeshFilter), typeof(MeshRenderer));
			ground.GetComponent<MeshFilter>().sharedMesh = GraphicsHelper.BuildQuadMesh(1, true, true);
			Material groundMaterial = new Material(new Shader("Drasario/Lightmap/Ground"));
			ground.GetComponent<MeshRenderer>().sharedMaterial = groundMaterial;
			// LookRotation(-up) points the ground's local z axis straight down.
			ground.transform.rotation = Quaternion.LookRotation(-Vector3.up);
			ground.transform.localScale = new Vector3(20f, 20f, 1f);
			Light sun = new GameObject("Sun", typeof(Light)).GetComponent<Light>();
			sun.type = LightType.Directional;
			// (0.3, -1, 0.5) is mostly downward, leaning toward +x and +z.
			sun.transform.rotation = Quaternion.LookRotation(new Vector3(0.3f, -1f, 0.5f));

			// Compute and PostCompute run in this order before the ground material's matrix and
			// scale are read. NameToLayer returns -1 if no "ShadowCaster" layer exists.
			ShadowMap shadowMap = new ShadowMap(car, ground, ShadowMapMode.PCSS, 512);
			shadowMap.Compute(LayerMask.NameToLayer("ShadowCaster"));
			shadowMap.PostCompute();
			Matrix4x4 matrix = groundMaterial.GetMatrix(shadowMap.ShadowMatrixPropertyID);
			Vector3 carPosition = car.transform.position;
			float[] carInShadowMap = new float[3];
			for (int row = 0; row < 3; row++)
			{
				// Rows 0 to 2 apply the matrix to the car's centre as a point with w = 1, with no
				// perspective divide. An identity matrix would give (0, 0.7, 0).
				carInShadowMap[row] = matrix[row, 0] * carPosition.x + matrix[row, 1] * carPosition.y + matrix[row, 2] * carPosition.z + matrix[row, 3];
			}
			Console.WriteLine("shadow map: " + shadowMap.TextureSize + "x" + shadowMap.TextureSize + ", texel " + groundMaterial.GetFloat(shadowMap.ShadowMapScalePropertyID) +
				", car centre in light space (" + string.Join(", ", Array.ConvertAll(carInShadowMap, v => v.ToString("0.00"))) + ")" + ", ground keyword PCSS " + groundMaterial.IsKeywordEnabled(ShadowMap.SoftShadowsPCSS) +
				", light direction sent " + Shader.GetGlobalVector(ShadowMap.LmlightDirectionProperty) + ", car layer back to " + car.layer);
		}
	}
}
