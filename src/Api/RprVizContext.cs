/*
 * Holds one render session: its engine config, a private event aggregator, the shared SceneData,
 * and a renderer and scene that are created on demand. The constructor first translates the host
 * configuration into renderer settings (rendering system, quality, thread limit and a device
 * bitmask). It then builds SceneData with defaults tuned for thumbnails or full renders, and then
 * creates the renderer and the scene. Config must be complete before the renderer is created,
 * because initialization reads it. Reset drops the renderer and scene, and the next property
 * access rebuilds them.
 */
using System;
using LANLETRA.ProRender.Engine.Cameras;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework.Config;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using Bunkspeed.Common.Interfaces.Raytrace.Data;
using IrtRenderingModeEnum = Bunkspeed.Common.Interfaces.Framework.IrtRenderingModeEnum;
using RenderingMethodEnum = Bunkspeed.Common.Interfaces.System.RenderingMethodEnum;

namespace LANLETRA.ProRender.Visualize.Api
{
   public class RprVizContext : IDisposable
   {
      /// <summary>
      /// Context ids starting with this prefix switch on the thumbnail defaults, both in the
      /// renderer configuration and in the scene data.
      /// </summary>
      private const string ThumbnailSceneIdPrefix = "thumbnail_scene";
      private const uint CpuDeviceFlag = (uint)RenderDevice.CPU;
      private RprRenderer _renderer;
      private RprVizScene _scene;
      private bool _disposed;

      public SceneData SceneData { get; set; }

      // Renderer is lazy-instantiated, because the renderer instantiation may later require information about
      // the system environment, such as the number of compute devices available on the system. This system
      // environment information might not be updated in RprVizApi's constructor.
      public RprRenderer Renderer
      {
         get
         {
            if (_renderer == null)
            {
               CreateRenderer();
            }
            return _renderer;
         }
      }

      public RprVizScene Scene
      {
         get
         {
            if (_scene == null)
            {
               CreateScene();
            }
            return _scene;
         }
      }

      public string Id { get; private set; }

      public IConfig Config { get; private set; }

      public IEventAggregator Events { get; private set; }

      public RprVizImages Images { get; private set; }

      public bool IsRenderingThumbnail => Id.StartsWith(ThumbnailSceneIdPrefix);

      public RprVizContext(string id, IConfig config, Configuration visualizeConfig, RprVizImages images)
      {
         Id = id;
         Config = config;
         UpdateConfig(visualizeConfig);
         Images = images;
         Events = new EventAggregator();
         // Thumbnails get no floor shadow, 4 ray bounces and a minimum roughness of 0.01; other
         // contexts get a full shadow, 15 bounces and no roughness floor.
         SceneData = new SceneData
         {
            Floor =
            {
               ShadowIntensity = IsRenderingThumbnail ? 0 : 1,
               ReflectionIntensity = 0.0
            },
            PostProcess =
            {
               GammaCorrection = {DisplayGamma = 2.2}
            },
            Filters =
            {
               Denoiser = { State = DenoiserType.Off }
            },
            Quality =
            {
               MaxRayBounces = (uint)(IsRenderingThumbnail ? 4 : 15)
            },
            Render =
            {
               MinMaterialRoughness = IsRenderingThumbnail ? 0.01f : 0.0f
            }
         };

         // The renderer is created after SceneData exists, because CreateRenderer initializes the
         // renderer with it and replaces its FrameBuffers.
         if (_renderer == null)
         {
            CreateRenderer();
         }

         if (_scene == null)
         {
            CreateScene();
         }
      }

      public void Dispose()
      {
         Dispose(disposing: true);
         GC.SuppressFinalize(this);
      }

      /// <summary>
      /// A second call returns immediately; the scene is disposed before the renderer it was built
      /// against.
      /// </summary>
      protected virtual void Dispose(bool disposing)
      {
         if (_disposed)
         {
            return;
         }

         if (disposing)
         {
            _scene?.Dispose();
            _renderer?.Dispose();
         }

         _disposed = true;
      }

      public void Reset()
      {
         // After termination both references are cleared, so the Renderer and Scene getters create
         // fresh ones, and SceneData.FrameBuffers stays empty until CreateRenderer assigns new
         // ones.
         _renderer.Terminate(20000);
         _renderer = null;
         _scene = null;
         SceneData.FrameBuffers = new FrameBuffersData();
      }

      private void UpdateConfig(Configuration visualizeConfig)
      {
         // Bits from explicit CPU/GPU options collect here; if none are added, the default device
         // selection below runs instead.
         uint deviceFlags = 0x0u;

         // Thumbnails always use Igpu and ignore the renderer options, but still go through the
         // default device and thread selection.
         if (IsRenderingThumbnail)
         {
            Config.Renderer.RenderingSystem = RenderingSystem.Igpu;
         }
         else if (visualizeConfig.RendererOptions != null)
         {
            foreach (var option in visualizeConfig.RendererOptions)
            {
               switch (option.Key)
               {
                  case nameof(Config.Renderer.RenderingSystem):
                     // Auto selects Hybrid when a supporting device exists and Igpu otherwise; an
                     // integer -1 selects Cpu; any other value leaves the setting unchanged.
                     if (option.Value is RenderingMethodEnum method)
                     {
                        switch (method)
                        {
                           case RenderingMethodEnum.Auto:
                              Config.Renderer.RenderingSystem = RprVizApi.HasHybridSupportRenderDevice
                                 ? RenderingSystem.Hybrid
                                 : RenderingSystem.Igpu;
                              break;
                           case RenderingMethodEnum.Gpu:
                              Config.Renderer.RenderingSystem = RenderingSystem.Igpu;
                              break;
                        }
                     }
                     else if (option.Value is int system && system == -1)
                     {
                        Config.Renderer.RenderingSystem = RenderingSystem.Cpu;
                     }

                     break;

                  case nameof(Config.Renderer.RenderQuality):
                     // Quality modes other than these two leave RenderQuality unchanged.
                     if (option.Value is IrtRenderingModeEnum quality)
                     {
                        switch (quality)
                        {
                           case IrtRenderingModeEnum.Interactive:
                              Config.Renderer.RenderQuality = RenderQuality.Interactive;
                              break;

                           case IrtRenderingModeEnum.Progressive:
                              Config.Renderer.RenderQuality = RenderQuality.HighQuality;
                              break;
                        }
                     }

                     break;

                  case "CPU":
                     // A value of 0 turns CPU rendering off, which matters only if the default
                     // selection below runs. Any other value adds the CPU bit and becomes the
                     // thread limit, so 8 allows 8 threads.
                     if ((int)option.Value == 0)
                     {
                        visualizeConfig.CpuEnabled = false;
                     }
                     else
                     {
                        deviceFlags |= CpuDeviceFlag;
                        Config.Renderer.ThreadLimit = (int)option.Value;
                     }
                     break;

                  case "GPU":
                     if ((int)option.Value > 0)
                     {
                        // The count is capped at the number of detected devices: GPU=3 with two
                        // devices sets the bits of devices 0 and 1.
                        for (int i = 0; i < Math.Min((int)option.Value, RprDevices.GetRenderDevices(true).Count); i++)
                        {
                           deviceFlags |= RprDevices.GetRenderDevice(i).Flag;
                        }
                     }
                     break;
               }
            }
         }

         // Defaults apply only when no explicit device option set a bit. The thread limit is the
         // rounded-up CpuLoad, so 3.2 gives 4, and it falls back to the processor count when
         // CpuLoad is not positive.
         if (deviceFlags == 0)
         {
            Config.Renderer.ThreadLimit = visualizeConfig.CpuLoad > 0f
               ? (int)Math.Ceiling(visualizeConfig.CpuLoad)
               : Environment.ProcessorCount;
            if (visualizeConfig.GpuDetectionEnabled)
            {
               // Start from every detected device, then let each configured GPU entry set or clear
               // its own bit.
               foreach (var renderDevice in RprVizApi.RenderDevices)
               {
                  deviceFlags |= renderDevice.Flag;
               }
               foreach (var gpuDevice in visualizeConfig.GpuDevices)
               {
                  if (gpuDevice == null)
                     continue;

                  if (gpuDevice.Enabled)
                     deviceFlags |= gpuDevice.GpuId;
                  else
                     deviceFlags &= ~gpuDevice.GpuId;
               }
            }

            // The CPU bit is added when detection is off, when no device bit remains, or when CPU
            // is enabled; otherwise it is removed.
            if (!visualizeConfig.GpuDetectionEnabled || deviceFlags == 0 || visualizeConfig.CpuEnabled)
            {
               deviceFlags |= CpuDeviceFlag;
            }
            else
            {
               deviceFlags &= ~CpuDeviceFlag;
            }
         }

         Config.Renderer.DeviceFlags = deviceFlags;
      }

      private void CreateRenderer()
      {
         // The renderer is bound to this context's aggregator first, so the events published below
         // reach it.
         _renderer = new RprRenderer(Events);
         _renderer.Initialize(SceneData, Config);
         _renderer.SetInteractiveMode(RprInteractiveController.Mode.FastInteractive);

         _renderer.Systems?.Cameras.SetActiveCameraType(CameraType.Camera);

         _renderer.AddRenderSync();

         _renderer.SetRenderWaitTimeout(-1);

         var floorData = new FloorData
         {
            Width = 200.0f,
            Depth = 200.0f
         };

         // A 200 by 200 floor is announced for each newly created renderer.
         Events.Publish(new FloorDataChanged(floorData));

         // Each new renderer gets fresh denoised frame buffers that carry the thumbnail flag, and
         // the updated SceneData is then published.
         SceneData.FrameBuffers = new FrameBuffersData(FrameBufferType.Denoised)
         {
            IsRenderingThumbnail = IsRenderingThumbnail
         };

         Events.Publish(new SceneDataChanged(SceneData));
      }

      private void CreateScene()
      {
         _scene = new RprVizScene(this);
      }
   }
}
