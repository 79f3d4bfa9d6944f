/*
 * Serves as the renderer API entry point, handing out renderers, transactions, render targets and
 * buffers that are each bound to an RprVizContext chosen by id. Contexts live in a dictionary
 * keyed by id, and a null id means "main". The main context needs both the visualize configuration
 * from Configure and the JSON config loaded by Initialize, so it is created by whichever of the
 * two calls comes last. Device queries go to RprDevices or to the main context's renderer. The
 * most recently created renderer is kept so that toon and stereo changes can be forwarded to its
 * render target.
 */
using System;
using System.Collections.Generic;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework;
using LANLETRA.ProRender.Framework.Config;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Logging;
using LANLETRA.ProRender.Visualize.Extensions;
using Bunkspeed.Common.Base.Diagnostics;
using Bunkspeed.Common.Base.Types;
using Bunkspeed.Common.Interfaces.Framework;
using Bunkspeed.Common.Interfaces.Iray;
using Bunkspeed.Common.Interfaces.Raytrace;
using Bunkspeed.Common.Interfaces.Raytrace.Data;

namespace LANLETRA.ProRender.Visualize.Api
{
	public class RprVizApi : IRprVizApi, IRendererApi
	{
		public RendererApiDetails Details { get; }= new RendererApiDetails
		{
			CameraAddMotionTransforms             = true,
			CameraFovForPerspectiveFocalLength    = CameraFov.Horizontal,
			DecalsSupportEmissive                 = false,
			EnvironmentAssignEnvOptions           = true,
			EnvironmentUpdateMaterialWithBackplateTexture = true,
			MaterialsAssignOpacity                = true,
			MaterialsDeclareModify                = true,
			MaterialsRequireUpdateWhenShaderRebuilds = false, 
			MaterialsSupportMDL                   = false,
			MaterialsUpdateDistTextures           = true,
			MeshSupportsProceduralMapping         = false,
			PartsAssignMaterialToInstance         = false,
			SupportsClusterRendering              = false,
			SupportsCPUToonShading                = false
		};

		/// <summary>
		/// Holds only the renderer from the latest CreateRenderer call, so UpdateToon and
		/// UpdateStereo reach that renderer alone.
		/// </summary>
		private IRenderer _renderer;
		private readonly RendererLogger logger = new RendererLogger();
		private string MainContextId = "main";
		/// <summary>
		/// GetContext adds an entry the first time an unknown id is looked up, and Dispose disposes
		/// every entry.
		/// </summary>
		private Dictionary<string, RprVizContext> _contexts = new Dictionary<string, RprVizContext>();

		public RprVizApi()
		{
			Images    = new RprVizImages();
			MdlImporter = new RprVizMdlImporter();
		}

		~RprVizApi()
		{
		}

		/// <summary>
		/// Each context is disposed, but the dictionary keeps its entries afterwards.
		/// </summary>
		public void Dispose()
		{
			foreach (var ctx in _contexts.Values)
			{
				ctx.Dispose();
			}
		}

		public void Dispose(bool disposing)
		{
		}

		#region IRenderApi

		public ILog Logger()
		{
			return LogManager.GetLogger("ProRender");
		}

		public RendererLogger RendererLogger
		{
			get { return logger; }
		}

		public string Name
		{
			get { return "radeon_pro_render"; }
		}

		public bool IsInitialized { get; private set; }

		public Int2 RecommendedResolution
		{
			get
			{
				return new Int2(960, 540);
			}
		}

		public static bool HasAnyCompatibleRenderDevice { get { return RprDevices.HasAnyCompatibleRenderDevice; } }

		public static bool HasHybridSupportRenderDevice { get { return RprDevices.HasHybridSupportRenderDevice; } }

		public static bool HasWhiteListedRenderDevice { get { return RprDevices.HasWhiteListedRenderDevice; } }

		public static long MaxVideoMemory { get { return RprDevices.MaxVideoMemory; } }

		public static IList<RprRenderDevice> RenderDevices { get { return RprDevices.RenderDevices; } }

		public IMdlImporter MdlImporter { get; }

		public IClusterManager ClusterManager
		{
			get { throw new NotImplementedException(); }
		}

		#region properties

		private Configuration VisualizeConfig { get; set; }
		private IConfig       Config          { get; set; }
		private RprVizImages  Images          { get; set; }

		#endregion


		/// <summary>
		/// CreateMainContext only succeeds here if Initialize has already loaded Config; otherwise
		/// Initialize creates the context later.
		/// </summary>
		public void Configure(Configuration configuration)
		{
			VisualizeConfig = configuration;
			CreateMainContext();
		}

		public string AddShaderPath(string shaderSearchPath)
		{
			return "";
		}

		public void AddResourcePath(string resourceSearchPath)
		{
		}

		public void LoadShaders()
		{
		}

		/// <summary>
		/// The config is read from a ProRender subfolder of the executing directory, so for a
		/// directory D the path is D/ProRender/config.json. Logging starts with that config before
		/// the main context is attempted.
		/// </summary>
		public void Initialize()
		{
			var moduleDir = Framework.Utilities.IoUtilities.GetExecutingDirectory();
			var configPath = System.IO.Path.Combine(moduleDir, "ProRender", "config.json");

			Config = JsonConfig.CreateFromFile(configPath);
			Log.Start(Config, 2097680);


			CreateMainContext();
			IsInitialized = true;
		}


		public void Start(bool blocking)
		{
		}

		#endregion

		#region IRendererApi

		/// <summary>
		/// Each call replaces the stored renderer, and the new renderer is bound to the context for
		/// contextId, or to the main context when contextId is null.
		/// </summary>
		public IRenderer CreateRenderer(string scene, string rendererType, bool batchedScheduling, string contextId = null)
		{
			_renderer = new RprVizRenderer(GetContext(contextId), rendererType);
			return _renderer;
		}

		public ITransactionApi CreateTransaction(string contextId = null)
		{
			return new RprVizTransactionApi(GetContext(contextId), this);
		}

		public IRenderTarget CreateRenderTarget(RenderTargetOptions options, string contextId = null)
		{
			return new RprVizRenderTarget(options.Type, GetContext(contextId));
		}

		public IRenderTargetBuffer CreateRenderTargetBuffer(string contextId = null)
		{
			return new RprVizRenderTargetBuffer(GetContext(contextId));
		}

		public ITileSplitter CreateTileSplitter()
		{
			return new RprTileSplitter();
		}

		public void CancelAllRenders(bool quickStop)
		{
			
		}

		public bool CanChangeRenderDevice()
		{
			return false;
		}

		public void ChangeRenderDevice(bool enableGpu, bool enableCpu)
		{
			throw new NotImplementedException();
		}

		public int GetPhysicalMemory()
		{
			return 0;
		}

		public int GetCpuProcessourCount()
		{
			return 0;
		}

		public int GetNumberOfGpus()
		{
			return RprDevices.GetRenderDevices(true).Count;
		}

		public void SetCpuLoad(float limit)
		{
		}

		public float GetCpuLoad()
		{
			return 0;
		}

		public void EnableCpu(string renderer, bool enable)
		{
		}

		public bool IsCpuEnabled(string renderer)
		{
			// Asks the main context's renderer whether the CPU device flag is enabled.
			return GetContext().Renderer.Context.IsDeviceEnabled((uint) RenderDevice.CPU);
		}

		public uint GetHighestGpuId()
		{
			return (uint) GetNumberOfGpus();
		}

		public void EnableGpu(uint index, string renderer, bool enable)
		{
		}

		public bool IsGpuEnabled(uint index, string renderer)
		{
			// The index is cast to int for the device lookup, and the device's Flag is then tested
			// on the main context's renderer.
			var device = RprDevices.GetRenderDevice((int) index);
			return GetContext().Renderer.Context.IsDeviceEnabled(device.Flag);
		}

		public void GetGpuName(uint index, out string name)
		{
			var device = RprDevices.GetRenderDevice((int) index);
			name = device.PublicName;
		}

		public int GetGpuProcessourCount(uint index)
		{
			return 0;
		}

		public long GetGpuMemorySize(uint index)
		{
			// VideoMemory is scaled by 1024 twice, and the 1024L literals keep the arithmetic in
			// long, so a value of 8192 gives 8589934592 without int overflow.
			return RprDevices.GetRenderDevice((int) index).VideoMemory * 1024L * 1024L;
		}

		public int GetGpuCudaDeviceId(uint index)
		{
			return (int) RprDevices.GetRenderDevice((int) index).Flag;
		}

		public int GetGpuCudaComputeCapabilityMajor(uint index)
		{
			return 0;
		}

		public int GetGpuCudaComputeCapabilityMinor(uint index)
		{
			return 0;
		}

		public bool HardwareSupportsDenoiser(long minimumGraphicsMemory)
		{
			// Returns false when the largest device memory is below the requested minimum, before
			// anything else is touched.
			if (MaxVideoMemory < minimumGraphicsMemory)
			{
				return false;
			}

			// On success with less than 4096, RIF_AI_FP16_ENABLED is set for the whole process.
			// For example, a minimum of 2048 and a maximum of 3072 returns true and sets the
			// variable, while a maximum of 8192 returns true without setting it.
			if (MaxVideoMemory < 4096)
			{
				Environment.SetEnvironmentVariable("RIF_AI_FP16_ENABLED", "1");
			}

			return true;
		}
		#endregion

		#region contexts
		void CreateMainContext()
		{
			// Both configurations must be present and the main entry must not exist yet, which
			// makes repeated calls harmless and lets Configure and Initialize run in either order.
			if (VisualizeConfig == null || Config == null || _contexts.ContainsKey(MainContextId))
			{
				return;
			}

			_contexts.Add(MainContextId, new RprVizContext(MainContextId, Config, VisualizeConfig, Images));
		}

		private RprVizContext GetContext(string id = null)
		{
			if (id == null)
				id = MainContextId;

			RprVizContext context;
			// A missing id is created on demand with whatever Config and VisualizeConfig hold at
			// that moment, and it is stored so that later lookups return the same instance.
			if (!_contexts.TryGetValue(id, out context))
			{
				context = new RprVizContext(id, Config, VisualizeConfig, Images);
				_contexts.Add(id, context);
			}

			return context;
		}
		#endregion

		public void UpdateToon(bool enabled, RenderLayers baseCanvas, Color3F edgeColor, float detailLevel)
		{
			// The null-conditional chain makes this a no-op when no renderer exists or the
			// renderer has no render target.
			_renderer?.GetRenderTarget?.UpdateToon(enabled, baseCanvas, edgeColor, detailLevel);
		}

		public void UpdateStereo(bool on)
		{
			if (_renderer?.GetRenderTarget != null)
				_renderer.GetRenderTarget.Stereo = on;
			
		}
	}
}
