/*
 * Checks that the renderer settings come from the settings file combined with the host's
 * RendererOptions. Each test builds a Configuration, starts an api or a TestHost, and asserts on
 * the renderer config that results, including extra contexts built on a shared config.
 */
using Bunkspeed.Common.Interfaces.Framework;
using Bunkspeed.Common.Interfaces.Raytrace.Data;
using Bunkspeed.Common.Interfaces.System;
using LANLETRA.ProRender.Framework.Config;
using LANLETRA.ProRender.Visualize.Api;
using Xunit;

namespace ProRender.Visualize.Tests
{
    public class StartTests
    {
        /// <summary>
        /// The nested initializer assigns into the Configuration's existing RendererOptions, so
        /// that collection must already exist; the result holds one option.
        /// </summary>
        private static Configuration HostOptions(string name, object value)
        {
            return new Configuration { RendererOptions = { [name] = value } };
        }

        [Fact]
        public void InitializeAndConfigureSetTheRendererFromTheSettingsFileAndTheHostsOptions()
        {
            var configuration = new Configuration
            {
                RendererOptions =
                {
                    ["RenderingSystem"] = RenderingMethodEnum.Gpu,
                    ["RenderQuality"] = IrtRenderingModeEnum.Progressive,
                    ["CPU"] = 6
                }
            };
            // TestHost starts its own api and context, so the renderer checks below read the
            // host's context, not this api's.
            using (var api = new RprVizApi())
            using (var host = new TestHost(configuration))
            {
                api.Initialize();
                api.Configure(configuration);

                Assert.True(api.IsInitialized);
                Assert.True(api.IsCpuEnabled(null));
                var renderer = host.Context.Config.Renderer;
                // Option values are mapped, not copied: Gpu is expected to become Igpu, and
                // Progressive to become HighQuality.
                Assert.Equal(RenderingSystem.Igpu, renderer.RenderingSystem);
                Assert.Equal(RenderQuality.HighQuality, renderer.RenderQuality);
                Assert.Equal(6, renderer.ThreadLimit);
                Assert.Equal(0x10u, renderer.DeviceFlags);
            }

            // A host that configures before it initialises: the main context still reads the settings file.
            using (var api = new RprVizApi())
            {
                api.Configure(configuration);
                api.Initialize();

                var renderer = RenderTests.MainContext(api).Config.Renderer;
                Assert.Equal(RenderingSystem.Igpu, renderer.RenderingSystem);
                Assert.Equal(6, renderer.ThreadLimit);
            }
        }

        [Fact]
        public void WithoutDeviceOptionsTheCpuRendersWithTheHostsLoadAndTheIntSystemMinusOneMeansCpu()
        {
            using (var host = new TestHost(new Configuration { CpuLoad = 3.5f }))
            {
                // A CpuLoad of 3.5 is expected to give a thread limit of 4.
                Assert.Equal(4, host.Context.Config.Renderer.ThreadLimit);
                Assert.Equal(0x10u, host.Context.Config.Renderer.DeviceFlags);

                var noCpuNoGpu = HostOptions("CPU", 0);
                noCpuNoGpu.GpuDetectionEnabled = true;
                using (var context = new RprVizContext("second", host.Context.Config, noCpuNoGpu, new RprVizImages()))
                {
                    // A CPU option of 0 turns the CPU off in the configuration, yet the device
                    // flags stay 0x10.
                    Assert.False(noCpuNoGpu.CpuEnabled);
                    Assert.Equal(0x10u, context.Config.Renderer.DeviceFlags);
                }

                // Hybrid is set first, so Cpu at the check below can only come from the -1 option,
                // which the new context writes into the shared host.Context.Config.
                host.Context.Config.Renderer.RenderingSystem = RenderingSystem.Hybrid;
                using (new RprVizContext("third", host.Context.Config, HostOptions("RenderingSystem", -1), new RprVizImages()))
                {
                    Assert.Equal(RenderingSystem.Cpu, host.Context.Config.Renderer.RenderingSystem);
                }
            }
        }
    }
}
