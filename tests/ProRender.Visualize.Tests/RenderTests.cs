/*
 * Drives RprVizApi as its host does: initialize, configure, create targets and renderers, and then
 * render. Rendering is checked both asynchronously, through BeginRender and the FrameReady results
 * gathered by FrameLog, and synchronously through Render. Other tests cover pausing, quick stops,
 * reading RGBA pixels from canvases, layers and buffers, render settings, and toon and stereo
 * filters. The device list comes from the PRORENDER_GPUS environment variable, which each test
 * that sets it restores in a finally block. MainContext reaches the api's private _contexts
 * dictionary by reflection to inspect the main context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Bunkspeed.Common.Base.Renderer;
using Bunkspeed.Common.Base.Types;
using Bunkspeed.Common.Interfaces.Framework;
using Bunkspeed.Common.Interfaces.Raytrace;
using Bunkspeed.Common.Interfaces.Raytrace.Data;
using Bunkspeed.Common.Interfaces.System;
using LANLETRA.ProRender.Framework.Config;
using LANLETRA.ProRender.Framework.Diagnostics;
using LANLETRA.ProRender.Visualize.Api;
using Xunit;

namespace ProRender.Visualize.Tests
{
    public class RenderTests
    {
        /// <summary>
        /// Entries are separated by ';' and have the form name:memory, with an optional :hybrid
        /// suffix; "Radeon B:16384" reports 16384 × 1024 × 1024 bytes.
        /// </summary>
        private const string GpusVariable = "PRORENDER_GPUS";

        // Background (0.5, 0.25, 1) after the plug-in's inverse gamma 2.2, times 255, opaque.
        private const string BackgroundPixel = "55,12,255,255";

        [Fact]
        public void BeginRenderRaisesAFrameForEachPassUpToThePassLimitAndCancelAbortsIt()
        {
            using (var api = Start(new Configuration()))
            {
                // Three progressive samples, so an unbounded BeginRender stops after three passes.
                api.CreateTransaction().DeclareOptions("opts", TestHost.With(new Options(), "progressive_rendering_max_samples", 3));
                var target = ColorTarget(api);
                var renderer = api.CreateRenderer("scene", "irt", false);
                // The log subscribes before BeginRender, so the first frame cannot be missed.
                var frames = new FrameLog(renderer);

                renderer.BeginRender(target, true);

                // One FrameReady per pass: two Continue frames, then Complete on the third.
                Assert.Equal(new[] { RenderResult.Continue, RenderResult.Continue, RenderResult.Complete }, frames.WaitFor(3));
                Assert.Equal(3, renderer.Iterations);
                // Cancelling after completion still raises one more frame, Aborted, and leaves the
                // renderer Stopped.
                renderer.Cancel(false);
                Assert.Equal(RenderResult.Aborted, frames.WaitFor(4).Last());
                Assert.Equal(RendererStatus.Stopped, renderer.Status);
                // The synchronous Render's last argument caps the passes, so two passes complete
                // even with three samples configured.
                Assert.Equal(RenderResult.Complete, renderer.Render(target, true, 2));
                Assert.Equal(2, renderer.Iterations);
            }
        }

        [Fact]
        public void CancelDuringARenderAbortsItAndBeginRenderResumesAPauseButRestartsAQuickStop()
        {
            using (var api = Start(new Configuration()))
            {
                api.CreateTransaction().DeclareOptions("opts", TestHost.With(new Options(), "progressive_rendering_max_samples", 3));
                var target = ColorTarget(api);
                var renderer = api.CreateRenderer("scene", "irt", false);
                var frames = new FrameLog(renderer);
                // false means pause at the next Continue frame, true means quick stop, and null
                // means do not cancel.
                bool? cancelAtNextFrame = false;
                renderer.FrameReady += (sender, e) =>
                {
                    // Runs on the renderer thread; setting null before Cancel makes each arming
                    // cancel exactly once.
                    if (e.Result == RenderResult.Continue && cancelAtNextFrame.HasValue)
                    {
                        bool quickStop = cancelAtNextFrame.Value;
                        cancelAtNextFrame = null;
                        renderer.Cancel(quickStop);
                    }
                };

                renderer.BeginRender(target, true);
                // Cancelling at the first Continue frame gives two Aborted frames in a row, with
                // one iteration done.
                Assert.Equal(new[] { RenderResult.Continue, RenderResult.Aborted, RenderResult.Aborted }, frames.WaitFor(3));
                Assert.Equal(RendererStatus.Stopped, renderer.Status);
                Assert.Equal(1, renderer.Iterations);
                // After a pause, BeginRender(target, false) resumes from iteration 1: Continue and
                // then Complete, for three iterations in all.
                renderer.BeginRender(target, false);
                Assert.Equal(new[] { RenderResult.Continue, RenderResult.Complete }, frames.WaitFor(5).Skip(3).ToArray());
                Assert.Equal(3, renderer.Iterations);

                // This time the cancel is a quick stop.
                cancelAtNextFrame = true;
                renderer.BeginRender(target, true);
                Assert.Equal(new[] { RenderResult.Continue, RenderResult.Aborted, RenderResult.Aborted }, frames.WaitFor(8).Skip(5).ToArray());
                // After a quick stop, the same call restarts from zero, so all three passes are
                // rendered again.
                renderer.BeginRender(target, false);
                Assert.Equal(new[] { RenderResult.Continue, RenderResult.Continue, RenderResult.Complete }, frames.WaitFor(11).Skip(8).ToArray());
                Assert.Equal(3, renderer.Iterations);
            }
        }

        [Fact]
        public void GetDataReadsTheRenderedFrameAsRgbaBytesForEachCanvasAndSize()
        {
            using (var api = Start(new Configuration()))
            {
                DeclareBackground(api.CreateTransaction());
                var target = ColorTarget(api);
                var renderer = api.CreateRenderer("scene", "irt", false);
                // One pass is enough for the matte background to fill every pixel.
                renderer.Render(target, true, 1);

                // A single distinct pixel means the whole 8 x 4 frame is the background colour.
                Assert.Equal(new[] { BackgroundPixel }, Pixels(target.GetData(0, 0), 8, 4));

                // The target was read: its buffer must allocate again for the new canvases.
                target.SetMultiCanvases(RenderLayers.Default | RenderLayers.Alpha | RenderLayers.Depth);
                renderer.Render(target, true, 1);
                // One canvas each for Default, Alpha and Depth, read by index in that order.
                Assert.Equal(3, target.CanvasCount);
                Assert.Equal(new[] { BackgroundPixel }, Pixels(target.GetData(0, 0), 8, 4));
                // The alpha canvas reads opaque white and the depth canvas opaque black.
                Assert.Equal(new[] { "255,255,255,255" }, Pixels(target.GetData(1, 0), 8, 4));
                Assert.Equal(new[] { "0,0,0,255" }, Pixels(target.GetData(2, 0), 8, 4));

                // A primary albedo target reads the diffuse albedo (black here, where the stand-in draws only the background).
                var albedo = api.CreateRenderTarget(new RenderTargetOptions { Type = RenderTargetType.PrimaryAlbedo });
                albedo.SetSize(8, 4);
                albedo.SetMultiCanvases(RenderLayers.Default | RenderLayers.Albedo);
                renderer.Render(albedo, true, 1);
                Assert.Equal(new[] { "0,0,0,255" }, Pixels(albedo.GetData(0, 0), 8, 4));

                // After resizing to 16 x 8, the buffer takes its size and pixels from the target
                // it stores.
                target.SetSize(16, 8);
                renderer.Render(target, true, 1);
                using (var buffer = api.CreateRenderTargetBuffer())
                {
                    buffer.StoreFromRenderTarget(target);
                    Assert.Equal(new[] { 16, 8 }, new[] { buffer.Width, buffer.Height });
                    Assert.Equal(new[] { BackgroundPixel }, Pixels(buffer.GetData(0, 0), 16, 8));
                }
            }
        }

        [Fact]
        public void DevicesAreTheGpusNamedInTheEnvironmentAndTheHostsOptionsEnableThem()
        {
            // Saves the previous value, which the finally block puts back even if an assertion
            // fails.
            var gpus = Environment.GetEnvironmentVariable(GpusVariable);
            try
            {
                Environment.SetEnvironmentVariable(GpusVariable, "Radeon A:8192;Radeon B:16384");
                using (var api = Start(GpuZeroOnly()))
                {
                    string name;
                    // Index 1 is the second entry in the variable, Radeon B.
                    api.GetGpuName(1, out name);

                    Assert.Equal(2, api.GetNumberOfGpus());
                    Assert.Equal("Radeon B", name);
                    Assert.Equal(16384L * 1024 * 1024, api.GetGpuMemorySize(1));
                    // The check runs with 16385 and expects no denoiser support.
                    Assert.False(api.HardwareSupportsDenoiser(16385));
                    // With GPU set to 1 and CPU to 0 in RendererOptions, only GPU 0 is enabled.
                    Assert.True(api.IsGpuEnabled(0, null));
                    Assert.False(api.IsGpuEnabled(1, null));
                    Assert.False(api.IsCpuEnabled(null));
                }

                // With no GPUs listed, the CPU is enabled even though the options set CPU to 0.
                Environment.SetEnvironmentVariable(GpusVariable, null);
                using (var api = Start(GpuZeroOnly()))
                {
                    Assert.Equal(0, api.GetNumberOfGpus());
                    Assert.True(api.IsCpuEnabled(null));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable(GpusVariable, gpus);
            }
        }

        [Fact]
        public void AutoRendersHybridOnlyWhenAGpuSupportsItAndAHybridRenderCountsEachIteration()
        {
            var gpus = Environment.GetEnvironmentVariable(GpusVariable);
            try
            {
                // The :hybrid suffix on the second GPU is what Auto looks for.
                Environment.SetEnvironmentVariable(GpusVariable, "Radeon A:8192;Radeon B:16384:hybrid");
                using (var api = Start(Auto()))
                {
                    var target = ColorTarget(api);
                    var renderer = api.CreateRenderer("scene", "irt", false);

                    // Auto resolves to Hybrid in the main context's config, and the renderer's
                    // context reports itself hybrid.
                    Assert.Equal(RenderingSystem.Hybrid, MainContext(api).Config.Renderer.RenderingSystem);
                    Assert.True(MainContext(api).Renderer.Context.IsHybrid);
                    Assert.Equal(RenderResult.Complete, renderer.Render(target, true, 3));
                    Assert.Equal(3, renderer.Iterations);
                }

                // The same GPUs without the suffix make Auto resolve to Igpu instead.
                Environment.SetEnvironmentVariable(GpusVariable, "Radeon A:8192;Radeon B:16384");
                using (var api = Start(Auto()))
                {
                    Assert.Equal(RenderingSystem.Igpu, MainContext(api).Config.Renderer.RenderingSystem);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable(GpusVariable, gpus);
            }
        }

        [Fact]
        public void RenderSettingsAttributesSelectTheQualityModeAndRenderingSystem()
        {
            using (var host = new TestHost())
            {
                // The settings attributes set the quality mode by its enum name; Iray as the
                // rendering system stays Iray.
                host.Transaction.ModifyAttributes("settings", Settings("Beauty", "Iray"));

                Assert.Equal(RenderQuality.Beauty, host.Context.Config.Renderer.RenderQuality);
                // The quality also reaches the native context, read back as the enum's numeric
                // value.
                Assert.Equal((uint)RenderQuality.Beauty, Rpr.ContextGetParameter1u(host.Renderer.Context.Ptr, Rpr.ContextInfo.RenderMode));
                Assert.Equal(RenderingSystem.Iray, host.Context.Config.Renderer.RenderingSystem);

                host.Transaction.ModifyAttributes("settings", Settings("Fast", "Irt"));

                Assert.Equal((uint)RenderQuality.Fast, Rpr.ContextGetParameter1u(host.Renderer.Context.Ptr, Rpr.ContextInfo.RenderMode));
                // Irt selects RadeonProRender.
                Assert.Equal(RenderingSystem.RadeonProRender, host.Context.Config.Renderer.RenderingSystem);
            }
        }

        [Fact]
        public void ToonAndStereoReachTheTargetThatBeginRenderHandedToTheApi()
        {
            var gpus = Environment.GetEnvironmentVariable(GpusVariable);
            try
            {
                Environment.SetEnvironmentVariable(GpusVariable, "Radeon A:8192;Radeon B:16384");
                using (var api = Start(GpuZeroOnly()))
                {
                    var transaction = api.CreateTransaction();
                    DeclareBackground(transaction);
                    // The target that BeginRender received is the one toon and stereo must reach,
                    // so it is read back from the renderer.
                    var renderer = BeginRender(api);
                    var target = renderer.GetRenderTarget;
                    var edgeColour = new Color3F(1, 0.5f, 0);

                    // UpdateToon after the first render reaches the main scene's toon filter with
                    // its colour and ramp.
                    transaction.UpdateToon(true, RenderLayers.Default, edgeColour, 3);

                    var toon = MainContext(api).Renderer.Scene.Filters.Toon;
                    Assert.True(toon.Enabled);
                    Assert.Equal(edgeColour, toon.EdgeColor);
                    Assert.Equal(3, toon.Ramp);

                    transaction.UpdateStereo(true);
                    renderer.Render(target, true, 1);

                    // Stereo renders two layers into canvas 0, and the second layer's data differs
                    // from the first's and shows the background.
                    Assert.Equal(2, target.GetLayerCount(0));
                    Assert.NotEqual(target.GetData(0, 0), target.GetData(0, 1));
                    Assert.Equal(new[] { BackgroundPixel }, Pixels(target.GetData(0, 1), 8, 4));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable(GpusVariable, gpus);
            }
        }

        [Fact]
        public void ToonStaysOffWhileTheCpuRenders()
        {
            // A default configuration leaves toon disabled after the same UpdateToon call that
            // enables it on a GPU.
            using (var api = Start(new Configuration()))
            {
                BeginRender(api);

                api.CreateTransaction().UpdateToon(true, RenderLayers.Default, new Color3F(1, 0.5f, 0), 3);

                Assert.False(MainContext(api).Renderer.Scene.Filters.Toon.Enabled);
            }
        }

        // The host's start: the api initialised and configured.
        private static RprVizApi Start(Configuration configuration)
        {
            var api = new RprVizApi();
            api.Initialize();
            api.Configure(configuration);
            return api;
        }

        private static Configuration GpuZeroOnly()
        {
            // Enables GPU 0 only and turns the CPU off, as the device test reads it.
            return new Configuration { RendererOptions = { ["GPU"] = 1, ["CPU"] = 0 } };
        }

        private static Configuration Auto()
        {
            var configuration = GpuZeroOnly();
            // Auto lets the api choose the rendering system from the GPUs it finds.
            configuration.RendererOptions["RenderingSystem"] = RenderingMethodEnum.Auto;
            return configuration;
        }

        private static IRenderTarget ColorTarget(RprVizApi api)
        {
            var target = api.CreateRenderTarget(new RenderTargetOptions { Type = RenderTargetType.Color });
            // 8 x 4, the size assumed by the Pixels calls.
            target.SetSize(8, 4);
            return target;
        }

        // A renderer that BeginRender handed a Color target of 8x4, once its one pass is done.
        private static IRenderer BeginRender(RprVizApi api)
        {
            var target = ColorTarget(api);
            var renderer = api.CreateRenderer("scene", "irt", false);
            var frames = new FrameLog(renderer);
            renderer.BeginRender(target, true);
            // Waits for the one Complete frame of a default render before handing the renderer
            // back.
            Assert.Equal(new[] { RenderResult.Complete }, frames.WaitFor(1));
            return renderer;
        }

        private static void DeclareBackground(ITransactionApi transaction)
        {
            // Background (0.5, 0.25, 1) with env_matte on, which gives the BackgroundPixel value.
            var options = TestHost.With(new Options(), "env_backgroundColor", new Color4F(0.5f, 0.25f, 1, 1));
            transaction.DeclareOptions("opts", TestHost.With(options, "env_matte", true));
        }

        private static AttributeSet Settings(string qualityMode, string renderingSystem)
        {
            // With returns the set it was given, so both attributes land on one set.
            var settings = TestHost.With(new AttributeSet(), "rpr_quality_mode", qualityMode);
            return TestHost.With(settings, "rpr_rendering_system", renderingSystem);
        }

        // The api keeps its contexts to itself; read what reached the main context's renderer.
        internal static RprVizContext MainContext(RprVizApi api)
        {
            // The field name and the main key are fixed here; if either is missing, the field
            // lookup or the dictionary read throws.
            var contexts = typeof(RprVizApi).GetField("_contexts", BindingFlags.Instance | BindingFlags.NonPublic);
            return ((Dictionary<string, RprVizContext>)contexts.GetValue(api))["main"];
        }

        // The distinct RGBA pixels of a width x height frame.
        private static string[] Pixels(IntPtr data, int width, int height)
        {
            // A null pointer fails here, before any memory is copied.
            Assert.NotEqual(IntPtr.Zero, data);
            var bytes = new byte[width * height * 4];
            Marshal.Copy(data, bytes, 0, bytes.Length);
            // Copies width × height × 4 bytes and turns each pixel into an "r,g,b,a" string, so a
            // uniform frame gives one entry.
            return Enumerable.Range(0, width * height).Select(i => string.Join(",", bytes.Skip(i * 4).Take(4))).Distinct().ToArray();
        }

        // The results of FrameReady, raised on the renderer's thread.
        private sealed class FrameLog
        {
            /// <summary>
            /// Filled on the renderer thread and read on the test thread, so every access takes
            /// this lock.
            /// </summary>
            private readonly List<RenderResult> _results = new List<RenderResult>();

            public FrameLog(IRenderer renderer)
            {
                renderer.FrameReady += (sender, e) =>
                {
                    lock (_results)
                    {
                        _results.Add(e.Result);
                    }
                };
            }

            // The results once there are that many (10 s at most).
            public RenderResult[] WaitFor(int count)
            {
                // SpinUntil gives up after 10 seconds without throwing, so a timeout returns a
                // shorter array and fails the caller's assertion.
                SpinWait.SpinUntil(() => { lock (_results) return _results.Count >= count; }, TimeSpan.FromSeconds(10));
                lock (_results)
                {
                    return _results.ToArray();
                }
            }
        }
    }
}
