using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Drasario.Common;
using Drasario.Graphics;
using Drasario.Graphics.Billboard;
using UnityEngine;
using Xunit;

namespace Drasario.Tests.Graphics
{
	public class GraphicsTests
	{
		/// <summary>
		/// Short aliases keep the InlineData rows readable.
		/// </summary>
		const GraphicsQualityMode Auto = GraphicsQualityMode.AutomaticOrDefault, Obsolete = GraphicsQualityMode.Obsolete, Low = GraphicsQualityMode.Low,
			Medium = GraphicsQualityMode.Medium, High = GraphicsQualityMode.High, VeryHigh = GraphicsQualityMode.VeryHigh;

		/// <summary>
		/// xUnit creates a new instance for every test, so this reset runs before each one. The
		/// invariant culture fixes the decimal point in texts such as "60.00", and 3000 MB is the
		/// default memory that the theory rows override.
		/// </summary>
		public GraphicsTests()
		{
			EngineLoop.Reset();
			StaticConstructorAttribute.initialized = false;
			StaticConstructorAttribute.Initialize();
			CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
			SystemInfo.systemMemorySize = 3000;
		}

		static T Field<T>(object target, string name)
		{
			// GetField with Instance | NonPublic only finds fields declared on the runtime type
			// itself, not private fields of its base classes. A wrong name gives null, and
			// GetValue then throws.
			return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
		}

		static GraphicsQualityBenchScene Scene()
		{
			// Reset fills in the bench defaults that the memory and bench-time tests rely on. The
			// material gives the bench something to render with.
			GraphicsQualityBenchScene scene = ScriptableObject.CreateInstance<GraphicsQualityBenchScene>();
			scene.Reset();
			scene.Material = new Material(new Shader("Bench"));
			return scene;
		}

		// The start-up scene: the quality manager with its assets (profiles told apart by their antialiasing), woken
		// once they are set, then frames until it has a tier.
		static int StartManager(RuntimePlatform platform, Action<GraphicsQualityManager> setup = null)
		{
			Application.platform = platform;
			GameObject managerObject = new GameObject("Quality");
			// The object stays inactive so the manager does not wake before its profiles and
			// tables are assigned; SetActive(true) below wakes it.
			managerObject.SetActive(false);
			GraphicsQualityManager manager = managerObject.AddComponent<GraphicsQualityManager>();
			IGraphicsQualityProfile[] profiles = new IGraphicsQualityProfile[4];
			// Antialiasing sample counts 1, 2, 4 and 8 tell the four profiles apart, which G1
			// checks through QualitySettings.antiAliasing.
			int[] samples = { 1, 2, 4, 8 };
			for (int i = 0; i < 4; i++)
			{
				profiles[i] = ScriptableObject.CreateInstance<IGraphicsQualityProfile>();
				profiles[i].Antialiasing = (IGraphicsQualityProfile.AntialisingMode)samples[i];
			}
			manager.LowGraphicsSettings = profiles[0];
			manager.MediumGraphicsSettings = profiles[1];
			manager.HighGraphicsSettings = profiles[2];
			manager.VeryHighGraphicsSettings = profiles[3];
			manager.IOSQualityMapping = ScriptableObject.CreateInstance<IOSGraphicsQualityMapping>();
			manager.AndroidQualityMapping = ScriptableObject.CreateInstance<AndroidGraphicsQualityMapping>();
			// This key matches the Adreno theory row, whose device name and version together read
			// "Adreno (TM) 306" and "OpenGL ES 3.0".
			manager.AndroidQualityMapping.GPUDeviceModelToMode.Add("Adreno (TM) 306 OpenGL ES 3.0", Low);
			manager.QualityMapping = ScriptableObject.CreateInstance<GraphicsQualityMapping>();
			manager.GraphicsBenchScene = Scene();
			if (setup != null) setup(manager);
			managerObject.SetActive(true);
			int frames = 0;
			// Steps frames until a tier is ready, up to 600. The count is 0 when the tier is
			// decided during activation, without the bench.
			for (; frames < 600 && !GraphicsQualityManager.IsReady; frames++) EngineLoop.Step();
			return frames;
		}

		static GraphicsQualityLevel LoadLevel(GraphicsLevelType type)
		{
			GameObject level = new GameObject("Level");
			// The same inactive-then-activate order as the manager, so the level wakes with its
			// type already set.
			level.SetActive(false);
			GraphicsQualityLevel qualityLevel = level.AddComponent<GraphicsQualityLevel>();
			qualityLevel.LevelType = type;
			level.SetActive(true);
			return qualityLevel;
		}

		[Fact]
		public void G1_AndroidWithUnknownGpuRunsTheBenchAndTheLevelAppliesTheTier()
		{
			SystemInfo.graphicsDeviceName = "Mali-T880";
			// Mali-T880 is not in the GPU table, so the tier comes from the bench, which takes
			// more than one frame.
			Assert.True(StartManager(RuntimePlatform.Android) > 1);
			GraphicsQualityManager manager = GraphicsQualityManager.Instance;
			Assert.True(GraphicsQualityManager.IsReady);
			Assert.Equal(manager.CurrentGraphicsQualityMode.ToString(), PlayerPrefs.GetString(GraphicsQualityManager.GraphicsModeKey));

			// Loading a Track level is what applies the chosen profile to QualitySettings, the
			// frame rate and the global shader keywords.
			LoadLevel(GraphicsLevelType.Track);
			Assert.Same(manager.GetGraphicsQualityProfile(manager.CurrentGraphicsQualityMode), GraphicsQualityManager.QualityProfile);
			Assert.Equal((int)GraphicsQualityManager.QualityProfile.Antialiasing, QualitySettings.antiAliasing);
			Assert.Equal(0, QualitySettings.pixelLightCount);
			Assert.Equal(60, Application.targetFrameRate);
			Assert.True(Shader.IsKeywordEnabled("ALPHA_TEXTURE_ON") && Shader.IsKeywordEnabled("LENSFLARE_SMOOTH_FADE_OFF"));
			Assert.False(Shader.IsKeywordEnabled("ALPHA_TEXTURE_OFF"));
		}

		/// <summary>
		/// Each row decides its tier with no frames. iOS models go through the iOS table, tvOS and
		/// Linux give VeryHigh, Adreno is found in the GPU table, a cached mode is reused, and low
		/// memory gives Obsolete.
		/// </summary>
		[Theory]
		[InlineData(RuntimePlatform.IPhonePlayer, "iPhone7,2", "", 3000, null, High)]
		[InlineData(RuntimePlatform.IPhonePlayer, "iPhone99,1", "", 3000, null, VeryHigh)]
		[InlineData(RuntimePlatform.tvOS, "", "", 3000, null, VeryHigh)]
		[InlineData(RuntimePlatform.LinuxPlayer, "", "", 3000, null, VeryHigh)]
		[InlineData(RuntimePlatform.Android, "", "Adreno (TM) 306", 3000, null, Low)]
		[InlineData(RuntimePlatform.Android, "", "Mali-T880", 3000, "Medium", Medium)]
		[InlineData(RuntimePlatform.Android, "", "Mali-T880", 900, null, Obsolete)]
		public void G1_TierFollowsThePlatformPath(RuntimePlatform platform, string device, string gpu, int memory, string cached, GraphicsQualityMode expected)
		{
			SystemInfo.deviceModel = device;
			SystemInfo.graphicsDeviceName = gpu;
			SystemInfo.graphicsDeviceVersion = "OpenGL ES 3.0";
			SystemInfo.systemMemorySize = memory;
			if (cached != null)
			{
				// A cached mode counts only together with the stored bench version, so both keys
				// are set for that row.
				PlayerPrefsHelper.SetInt(GraphicsQualityManager.GraphicsBenchSceneVersionKey, 1);
				PlayerPrefsHelper.SetString(GraphicsQualityManager.GraphicsModeKey, cached);
			}
			Assert.Equal(0, StartManager(platform));
			Assert.Equal(expected, GraphicsQualityManager.Instance.CurrentGraphicsQualityMode);
		}

		[Fact]
		public void G1_IosWithoutItsTableFallsBackToLow()
		{
			// With no iOS table, the tier falls back to Low.
			StartManager(RuntimePlatform.IPhonePlayer, manager => manager.IOSQualityMapping = null);
			Assert.Equal(Low, GraphicsQualityManager.Instance.CurrentGraphicsQualityMode);
		}

		[Fact]
		public void G2_BenchRendersTheSceneAndReportsTheTierOnce()
		{
			GraphicsQualityBenchScene scene = Scene();
			scene.DrawCalls = 4;
			scene.Vertices = 400;
			scene.Retry = 2;
			scene.CpuIteration = 10;
			// The targets for VeryHigh are so loose that any run meets them. Even with Retry set
			// to 2, the callback must report that tier exactly once.
			scene.Targets[VeryHigh] = new BenchTarget(1e6f, 1e6f, 1000f);
			GraphicsQualityBench bench = new GraphicsQualityBench(scene);
			List<GraphicsQualityMode> results = new List<GraphicsQualityMode>();
			bench.StartBenchMark(results.Add);
			Assert.True(bench.BenchRunning);
			for (int i = 0; i < 100 && bench.BenchRunning; i++) EngineLoop.Step();
			Assert.Equal(new[] { VeryHigh }, results);
			Assert.Equal(VeryHigh, bench.LastMode);
			// The total time includes the CPU part, so it can never be smaller.
			Assert.True(bench.TotalTimeInMs >= bench.CpuTimeInMs);
			bench.Clean();
			Assert.Null(scene.Texture);
		}

		[Fact]
		public void G2_CameraProfilerSkipsTheWarmUpRender()
		{
			GameObject cameraObject = new GameObject("Bench camera", typeof(CameraProfiler));
			CameraProfiler profiler = cameraObject.GetComponent<CameraProfiler>();
			// The object is inactive so only the explicit Render calls count. IgnoreNext skips the
			// first render and clears itself, and the second render completes the profile.
			cameraObject.SetActive(false);
			profiler.IgnoreNext = true;
			cameraObject.GetComponent<Camera>().Render();
			Assert.False(profiler.IsDone || profiler.IgnoreNext);
			cameraObject.GetComponent<Camera>().Render();
			Assert.True(profiler.IsDone);
		}

		[Theory]
		[InlineData(1001f, Auto)]
		[InlineData(1000f, Low)]
		[InlineData(512f, Obsolete)]
		public void G2_MemoryDecidesLowAndObsolete(float memory, GraphicsQualityMode expected)
		{
			GraphicsQualityBenchScene scene = Scene();
			// Only Low's threshold is set here: 512 gives Obsolete, 1000 gives Low, and 1001 gives
			// AutomaticOrDefault, leaving the tier to the bench. The 1000 limit comes from the
			// defaults set by Reset.
			scene.Targets[Low].MemoryThreshold = 512f;
			Assert.Equal(expected, new GraphicsQualityBench(scene).GetModeFromMemory(memory));
		}

		[Theory]
		[InlineData(2.9f, 199f, VeryHigh)]
		[InlineData(3f, 100f, High)]
		[InlineData(9f, 11999f, Medium)]
		[InlineData(44f, 12000f, Low)]
		[InlineData(45f, 1f, Obsolete)]
		public void G2_BenchTimesGiveTheBestTierMet(float gpu, float cpu, GraphicsQualityMode expected)
		{
			// The method is private, so it is reached by reflection, with the GPU time passed
			// before the CPU time.
			MethodInfo fromTimes = typeof(GraphicsQualityBench).GetMethod("GetModeFromBenchTime", BindingFlags.Instance | BindingFlags.NonPublic);
			Assert.Equal(expected, fromTimes.Invoke(new GraphicsQualityBench(Scene()), new object[] { gpu, cpu }));
		}

		[Fact]
		public void G3_LevelResolutionCapsTheDpiAndTellsListenersLater()
		{
			Screen.SetResolution(1920, 1080, true);
			// The 200 set as Track's limit for VeryHigh caps the 400 dpi screen at 200. That
			// factor of 0.5 turns 1920×1080 into 960×540.
			Screen.dpi = 400f;
			StartManager(RuntimePlatform.LinuxPlayer, manager => manager.QualityMapping.QualitySettings[VeryHigh].ResolutionMaxHeight[GraphicsLevelType.Track] = 200);
			List<Resolution> changes = new List<Resolution>();
			Action<Resolution> listener = changes.Add;
			GraphicsQualityManager.ResolutionChangeHandle += listener;
			LoadLevel(GraphicsLevelType.Track);
			Assert.Equal(960, Screen.width);
			Assert.Equal(540, Screen.height);
			Assert.Equal(200f, GraphicsQualityManager.GetCurrentDpi(), 2);
			// Listeners are not called while the level loads. Within three steps they are called
			// once, with the new width.
			Assert.Empty(changes);
			EngineLoop.Step(3);
			GraphicsQualityManager.ResolutionChangeHandle -= listener;
			Assert.Equal(960, Assert.Single(changes).width);
		}

		[Fact]
		public void G3_ResolutionIsClampedKeepingItsAspect()
		{
			Resolution wide = new Resolution { width = 2400, height = 1080 };
			// Width 2400 over the 1920 limit gives a factor of 0.8, and 1080·0.8 = 864 keeps the
			// aspect. A resolution that already fits comes back unchanged.
			Resolution clamped = GraphicsQualityManager.ClampResolution(wide, 1920, 1080);
			Assert.Equal(new[] { 1920, 864 }, new[] { clamped.width, clamped.height });
			Assert.Equal(1280, GraphicsQualityManager.ClampResolution(new Resolution { width = 1280, height = 720 }, 1920, 1080).width);
		}

		[Fact]
		public void G4_NearestLocalLightIsSentToTheShadersAndNoneTurnsThemOff()
		{
			new GameObject("Camera", typeof(Camera)).tag = "MainCamera";
			new GameObject("Graphics", typeof(SceneGraphicsManager));
			LocalLightManager lights = new GameObject("Lights", typeof(LocalLightManager)).GetComponent<LocalLightManager>();
			LocalLight[] local = new LocalLight[2];
			for (int i = 0; i < 2; i++)
			{
				local[i] = new GameObject("Light " + i, typeof(LocalLight)).GetComponent<LocalLight>();
				// The camera sits at the origin and the lights at z = 2 and z = 1, so light 1 is
				// the nearer one.
				local[i].transform.position = new Vector3(0f, 0f, 2f - i);
			}
			EngineLoop.Step(2);
			Assert.Same(local[1], lights.ActiveLocalLight);
			Assert.True(Shader.IsKeywordEnabled("LOCALLIGHT_POINT"));
			Vector4 fallOff = Shader.GetGlobalVector("_LocalLightFallOff0");
			Assert.Equal("0.7071 0.7373 100 64", string.Format("{0:F4} {1:F4} {2} {3}", fallOff.x, fallOff.y, fallOff.z, fallOff.w));
			Assert.True(new Vector3(0f, 0f, 1f) == (Vector3)Shader.GetGlobalVector("_LocalLightPosition0"));

			// Once both lights are disabled, no light is active and the shaders switch to
			// LOCALLIGHT_OFF.
			local[0].enabled = local[1].enabled = false;
			EngineLoop.Step();
			Assert.Null(lights.ActiveLocalLight);
			Assert.True(Shader.IsKeywordEnabled("LOCALLIGHT_OFF"));
			Assert.False(Shader.IsKeywordEnabled("LOCALLIGHT_POINT"));
		}

		[Fact]
		public void G5_ShadowMapBindsTheLightViewBeforeTheDepthPassAndOnTheReceiver()
		{
			GameObject[] objects = new GameObject[2];
			for (int i = 0; i < 2; i++)
			{
				objects[i] = new GameObject(i == 0 ? "Car" : "Ground", typeof(MeshFilter), typeof(MeshRenderer));
				objects[i].GetComponent<MeshFilter>().sharedMesh = GraphicsHelper.BuildQuadMesh(2, false, false);
				objects[i].GetComponent<MeshRenderer>().sharedMaterial = new Material(new Shader("Surface"));
			}
			// The ground quad is the shadow receiver, scaled up around the car. The sun looks down
			// along (0, −1, 1).
			objects[1].transform.localScale = new Vector3(10f, 10f, 1f);
			Light sun = new GameObject("Sun", typeof(Light)).GetComponent<Light>();
			sun.type = LightType.Directional;
			sun.transform.rotation = Quaternion.LookRotation(new Vector3(0f, -1f, 1f));

			// The car casts and the ground receives, in Blur mode with a 512 map. Compute must run
			// before PostCompute, which binds the results on the receiver.
			ShadowMap shadowMap = new ShadowMap(objects[0], objects[1], ShadowMapMode.Blur, 512);
			shadowMap.Compute(9);
			shadowMap.PostCompute();
			Material ground = objects[1].GetComponent<MeshRenderer>().sharedMaterial;
			Matrix4x4 matrix = ground.GetMatrix(shadowMap.ShadowMatrixPropertyID);
			Assert.NotEqual(new Matrix4x4(), matrix);
			Assert.Equal(matrix, Shader.GetGlobalMatrix(shadowMap.ShadowMatrixPropertyID));
			// The global light direction points toward the sun, opposite to its forward.
			Assert.True(-sun.transform.forward == (Vector3)Shader.GetGlobalVector(ShadowMap.LmlightDirectionProperty));
			// 1/512 is the size of one texel of the 512 map.
			Assert.Equal(1f / 512f, ground.GetFloat(shadowMap.ShadowMapScalePropertyID));
			Assert.True(ground.IsKeywordEnabled(ShadowMap.SoftShadowsBlur));
			Assert.False(ground.IsKeywordEnabled(ShadowMap.HardShadows));
			Assert.Equal(0, objects[0].layer);
		}

		[Theory]
		[InlineData(60, 31, "60.00", 0f, 1f)]
		[InlineData(22, 12, "22.00", 1f, 0.921568632f)]
		[InlineData(15, 8, "15.00", 1f, 0f)]
		public void G6_FpsCounterShowsTheRateOverTheInterval(int rate, int frames, string fps, float red, float green)
		{
			// Each step advances 1/rate seconds. At 60 the color is pure green, at 15 pure red,
			// and at 22 in between; text and color are read from the counter's private fields.
			EngineLoop.FrameDeltaTime = 1f / rate;
			FPSCounter counter = new GameObject("FPS", typeof(FPSCounter)).GetComponent<FPSCounter>();
			EngineLoop.Step(frames);
			Assert.Equal("<size=50>" + fps + " FPS</size>", Field<string>(counter, "text"));
			Color color = Field<Color>(counter, "color");
			Assert.Equal(new[] { red, green }, new[] { color.r, color.g });
		}

		[Fact]
		public void G7_BillboardFacesItsTarget()
		{
			Transform target = new GameObject("Target").transform;
			target.position = new Vector3(10f, 0f, 0f);
			// The board sits at the origin. One step turns it to face the target on +x while
			// keeping up vertical.
			BillboardRotation board = new GameObject("Board", typeof(BillboardRotation)).GetComponent<BillboardRotation>();
			board.Target = target;
			EngineLoop.Step();
			Assert.True(new Vector3(1f, 0f, 0f) == board.transform.forward);
			Assert.True(Vector3.up == board.transform.up);
		}

		[Fact]
		public void G8_GraphicsManagerFindsItsListedShadersFirst()
		{
			Shader loaded = new Shader("Drasario/A");
			// A loaded shader is found by name. Once a SceneGraphicsManager lists a shader with
			// the same name, the listed one is preferred, a null entry in the list is passed over,
			// and an unknown name gives null.
			Assert.Same(loaded, GraphicsManager.Find("Drasario/A"));
			SceneGraphicsManager graphics = new GameObject("Graphics", typeof(SceneGraphicsManager)).GetComponent<SceneGraphicsManager>();
			Shader listed = new Shader("Drasario/A");
			graphics.Shaders = new List<Shader> { null, listed };
			Assert.Same(listed, GraphicsManager.Find("Drasario/A"));
			Assert.Null(GraphicsManager.Find("Drasario/B"));
		}
	}
}
