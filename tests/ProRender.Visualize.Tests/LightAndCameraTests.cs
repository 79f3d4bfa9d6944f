/*
 * Checks that lights, IES profiles, cameras, options and attribute changes declared through a
 * TestHost transaction reach the host renderer as light, camera, filter and post-effect data. Each
 * test opens its own host in a using block, declares through host.Transaction and then reads
 * host.Renderer straight away. DeclareLamp declares a shader graph and then a light that names it
 * as its material. DeclareRoot instances those lights under the scene's root group, which is what
 * enables them. PublicationCounter subscribes to the context's events to count what a camera
 * change publishes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Bunkspeed.Common.Base.Types;
using Bunkspeed.Common.Interfaces.Raytrace.Data;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using Xunit;

namespace ProRender.Visualize.Tests
{
    public class LightAndCameraTests
    {
        /// <summary>
        /// Absolute tolerance for the float comparisons below, so 2.5f ± 0.00001 passes.
        /// </summary>
        private const float Precision = 1e-5f;

        [Fact]
        public void RectangleLightInTheSceneRootReachesTheRendererAndFollowsModifyAndDeleteAndLeavesWithoutAMaterial()
        {
            using (var host = new TestHost())
            {
                DeclareLamp(host, "lamp", "lamp_mat", Rectangle(1, 2));
                // Declared but not yet instanced under the scene root, the light is already listed
                // but disabled.
                Assert.False(host.Renderer.Lights.Lights.Single().IsEnabled);
                // Instancing the lamp under the root group is what flips IsEnabled to true.
                DeclareRoot(host, "lamp");

                var light = host.Renderer.Lights.Lights.Single();
                Assert.Equal("lamp", light.Id);
                Assert.Equal(LightType.Rectangle, light.Type);
                // The colour comes from the graph's light_color (1, 0.5, 0.25), not from the Light
                // object.
                Assert.Equal(new[] { 1f, 0.5f, 0.25f }, new[] { light.Color.R, light.Color.G, light.Color.B });
                Assert.True(light.IsEnabled);
                // The graph declares intensity 10, and the renderer's light carries 2.5; this
                // assertion pins that conversion for a 1 x 2 rectangle.
                Assert.Equal(2.5f, light.Intensity, Precision);

                // A light with no material has no shader graph to read: it leaves the lights until it has one.
                host.Transaction.ModifyLight("lamp", Rectangle(3, 2));
                Assert.Empty(host.Renderer.Lights.Lights);

                // TestHost.With sets the attribute on the light it is given and returns that
                // light, so the re-modified light names lamp_mat again and comes back with its new
                // x of 3.
                host.Transaction.ModifyLight("lamp", TestHost.With(Rectangle(3, 2), "material", "lamp_mat"));
                Assert.Equal(3f, host.Renderer.Lights.Lights.Single().Size.X);

                // Deleting by name removes the light from the renderer and does not merely disable
                // it.
                host.Transaction.Delete("lamp");
                Assert.Empty(host.Renderer.Lights.Lights);
            }
        }

        [Fact]
        public void IesProfileGivesAnIesLightCarryingTheFileAndAMissingFileIsLoggedAndLeavesNoData()
        {
            // GetTempFileName creates the file, so the profile below points at a real, readable
            // file.
            var path = Path.GetTempFileName();
            var log = new RecordingListener();
            // The listener captures everything written to Trace, which is how the missing-file
            // message is checked; the finally block removes it so it does not keep recording for
            // other tests.
            Trace.Listeners.Add(log);
            try
            {
                File.WriteAllText(path, "IESNA:LM-63-2002\nTILT=NONE\n");
                // A fresh GUID name under the temp folder, so this path does not exist when the
                // profile is read.
                var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ies");
                using (var host = new TestHost())
                {
                    // Profiles are declared before the lamps whose graphs refer to them through
                    // ies_profile.
                    host.Transaction.CreateLightProfile("profile", "ies_mat", path);
                    host.Transaction.CreateLightProfile("lost", "lost_mat", missing);
                    DeclareLamp(host, "ies", "ies_mat", Rectangle(1, 1), "profile");
                    DeclareLamp(host, "lost", "lost_mat", Rectangle(1, 1), "lost");
                    DeclareRoot(host, "ies", "lost");

                    var lights = host.Renderer.Lights.Lights;
                    Assert.Equal(LightType.Ies, lights.Single(l => l.Id == "ies").Type);
                    // The IES light carries the file's text exactly as written, newlines included.
                    Assert.Equal("IESNA:LM-63-2002\nTILT=NONE\n", lights.Single(l => l.Id == "ies").IesData);
                    Assert.Null(lights.Single(l => l.Id == "lost").IesData);
                    // The logged message names the profile and the path it tried.
                    Assert.Contains("Unable to read IES profile lost at " + missing, log.Text.ToString());
                }
            }
            finally
            {
                Trace.Listeners.Remove(log);
                File.Delete(path);
            }
        }

        [Fact]
        public void CameraGivesCameraDataGammaBloomExposureAndDenoiser()
        {
            using (var host = new TestHost())
            {
                // mip_gamma 2 on the camera is expected to reach post effects as display gamma
                // 2.0.
                host.Transaction.DeclareCamera("cam", TestHost.With(Camera640x480(), "mip_gamma", 2f));

                var camera = host.Renderer.Camera;
                // The camera's FocalLength of 0.05 arrives as 50, a factor of 1000; the later test
                // turns 0.085 into 85 the same way.
                Assert.Equal(50f, camera.FocalLength, Precision);
                Assert.Equal(new[] { 640, 480 }, new[] { camera.Resolution.X, camera.Resolution.Y });
                // The tile runs from 0, 0 to the camera's WindowXH and WindowYH of 639 and 479, so
                // it covers the whole 640 x 480 frame.
                Assert.Equal(new[] { 0, 0, 639, 479 }, new[] { camera.Tile.Min.X, camera.Tile.Min.Y, camera.Tile.Max.X, camera.Tile.Max.Y });
                Assert.Equal(CameraMode.Perspective, camera.Mode);
                Assert.False(camera.DepthOfFieldEnabled);
                Assert.Equal(2.0, host.Renderer.PostEffects.GammaCorrection.DisplayGamma, 5);

                var bloom = new AttributeSet();
                // The return value is ignored because With changes the set it is given.
                TestHost.With(bloom, "iray_bloom_filtering", true);
                TestHost.With(bloom, "iray_bloom_filtering_radius", 0.4f);
                TestHost.With(bloom, "iray_bloom_filtering_threshold", 0.5f);
                TestHost.With(bloom, "iray_bloom_filtering_brightness_scale", 0.8f);
                host.Transaction.ModifyAttributes("cam", bloom);
                var filters = host.Renderer.Filters;
                Assert.True(filters.Bloom.Enabled);
                // Radius 0.4 arrives as 0.2, threshold 0.5 as 1 and brightness scale 0.8 as weight
                // 0.8; the test pins all three mappings.
                Assert.Equal(new[] { 0.2f, 1f, 0.8f }, new[] { filters.Bloom.Radius, filters.Bloom.Threshold, filters.Bloom.Weight });

                host.Transaction.SetCameraShutterTime("opts", 0, 0.03f);
                // A shutter time of 0.03 is expected to give exposure 0.5.
                Assert.Equal(0.5f, host.Renderer.Camera.Exposure, Precision);

                // The denoiser needs both post_denoiser_available and post_denoiser_enabled here,
                // and the pair selects the ML denoiser.
                var options = TestHost.With(new Options(), "post_denoiser_available", true);
                host.Transaction.DeclareOptions("opts", TestHost.With(options, "post_denoiser_enabled", true));
                Assert.Equal(DenoiserType.ML, host.Renderer.Filters.Denoiser.State);
                // Declaring options afterwards leaves the bloom set through the camera's
                // attributes in place.
                Assert.True(host.Renderer.Filters.Bloom.Enabled);
            }
        }

        [Fact]
        public void SphereLightWithSpreadIsASpotWithASoftEdgeAndADistantLightIsDirectional()
        {
            using (var host = new TestHost())
            {
                // A sphere light of AreaSize 0.5; the spread of 1 goes on its graph and is what
                // makes it a spot.
                var sphere = new Light { LightShape = Light.LightShapes.SPHERE, AreaSize = 0.5 };
                DeclareLamp(host, "spot", "spot_mat", sphere, spread: 1f);
                // Shape NONE with type DISTANT, which the renderer turns into a directional light.
                var distant = new Light { LightShape = Light.LightShapes.NONE, LightType = Light.LightTypes.DISTANT };
                DeclareLamp(host, "sun", "sun_mat", distant);
                DeclareRoot(host, "spot", "sun");

                var spot = host.Renderer.Lights.Lights.Single(l => l.Id == "spot");
                Assert.Equal(LightType.Spot, spot.Type);
                // The expected angles are written as products: inner 0.4 and outer 0.75 for this
                // sphere and spread.
                Assert.Equal(0.8f * 0.5f, spot.SpotAngleInner, Precision);
                Assert.Equal(0.5f * 1.5f, spot.SpotAngleOuter, Precision);
                Assert.Equal(LightType.Directional, host.Renderer.Lights.Lights.Single(l => l.Id == "sun").Type);
            }
        }

        [Fact]
        public void SphericalLensMakesAnEnvironmentCameraAndAnOrthographicCameraUsesItsClipRange()
        {
            using (var host = new TestHost())
            {
                // The spherical lens distortion attribute alone switches the camera into
                // environment mode.
                host.Transaction.DeclareCamera("pano", TestHost.With(Camera640x480(), "mip_lens_distortion_type", "spherical"));
                Assert.Equal(CameraMode.Environment, host.Renderer.Camera.Mode);

                var ortho = Camera640x480();
                ortho.Orthographic = true;
                ortho.ClipMin = 0.5;
                ortho.ClipMax = 200;
                ortho.OrthoHeight = 3;
                // A second camera declaration replaces what host.Renderer.Camera reports.
                host.Transaction.DeclareCamera("ortho", ortho);

                var camera = host.Renderer.Camera;
                Assert.Equal(CameraMode.Orthographic, camera.Mode);
                // ClipMin and ClipMax become the near and far planes unchanged, as floats.
                Assert.Equal(new[] { 0.5f, 200f }, new[] { camera.NearZ, camera.FarZ });
                // With OrthoHeight 3 and aspect 4/3, the orthographic width is expected to be 8.
                Assert.Equal(8f, camera.OrthoWidth, Precision);
            }
        }

        [Fact]
        public void ModifyCameraPublishesOnlyWhenSomethingChanged()
        {
            using (var host = new TestHost())
            {
                host.Transaction.DeclareCamera("cam", Camera640x480());
                var published = new PublicationCounter();
                // The counter subscribes after the declaration, so only the publications of the
                // modifications below are counted.
                host.Context.Events.Subscribe(published);

                // A camera equal to the declared one must publish none of the three counted
                // events.
                host.Transaction.ModifyCamera("cam", Camera640x480());
                Assert.Equal(0, published.Count);

                var closer = Camera640x480();
                closer.FocalLength = 0.085;
                host.Transaction.ModifyCamera("cam", closer);
                // Changing only the focal length produces two publications among the three counted
                // event types.
                Assert.Equal(2, published.Count);
                Assert.Equal(85f, host.Renderer.Camera.FocalLength, Precision);
            }
        }

        /// <summary>
        /// Only the shape and the x and y fields are set; x is what later appears as Size.X.
        /// </summary>
        private static Light Rectangle(float x, float y)
        {
            return new Light { LightShape = Light.LightShapes.RECTANGLE, x = x, y = y };
        }

        /// <summary>
        /// The shared 640 x 480 camera: focal 0.05, aspect 4/3 and the window's upper corner at
        /// 639, 479.
        /// </summary>
        private static Camera Camera640x480()
        {
            return new Camera
            {
                ResolutionX = 640,
                ResolutionY = 480,
                Aspect = 4.0 / 3.0,
                FocalLength = 0.05,
                WindowXH = 639,
                WindowYH = 479
            };
        }

        /// <summary>A light shader graph (colour (1, 0.5, 0.25), intensity 10) and a light using it, as the host declares them.</summary>
        private static void DeclareLamp(TestHost host, string name, string graphName, Light light, string iesProfile = null, float? spread = null)
        {
            // With returns the graph it was handed, so the same object gets intensity on the next
            // line.
            var graph = TestHost.With(new ShaderGraph(), "light_color", new Color3F(1, 0.5f, 0.25f));
            TestHost.With(graph, "intensity", 10f);
            // ies_profile is added only when a profile is named, so plain lamps stay non-IES
            // lights.
            if (iesProfile != null)
            {
                TestHost.With(graph, "ies_profile", iesProfile);
            }

            if (spread != null)
            {
                TestHost.With(graph, "spread", spread.Value);
            }

            // The graph is declared first, so the light can use it as its material as soon as it
            // is declared.
            host.Transaction.DeclareShaderGraph(graphName, graph);
            host.Transaction.DeclareLight(name, TestHost.With(light, "material", graphName));
        }

        /// <summary>Instances the items in a group that a scene declares as its root, which turns them on.</summary>
        private static void DeclareRoot(TestHost host, params string[] items)
        {
            // Each item gets an instance named item + "_i", so items must be unique within one
            // call.
            var instances = new List<string>();
            foreach (var item in items)
            {
                host.Transaction.DeclareInstance(item + "_i", new Instance { Attached = item });
                instances.Add(item + "_i");
            }

            // The group and scene names are fixed, so a second call in the same host redeclares
            // root and scene.
            host.Transaction.DeclareGroup("root", new Group { Attached = instances });
            host.Transaction.DeclareScene("scene", new Scene { RootGroup = "root" });
        }

        private sealed class RecordingListener : TraceListener
        {
            /// <summary>
            /// Holds all trace output in arrival order, and Contains searches it as one string.
            /// </summary>
            public StringBuilder Text { get; } = new StringBuilder();

            public override void Write(string message) => Text.Append(message);

            public override void WriteLine(string message) => Text.AppendLine(message);
        }

        /// <summary>
        /// One counter shared by camera, filter and post-effect publications, so Count is their
        /// sum.
        /// </summary>
        private sealed class PublicationCounter :
            IEventHandler<CameraDataChanged>, IEventHandler<FiltersDataChanged>, IEventHandler<PostEffectsDataChanged>
        {
            public int Count { get; private set; }

            public void Handle(CameraDataChanged message) => Count++;

            public void Handle(FiltersDataChanged message) => Count++;

            public void Handle(PostEffectsDataChanged message) => Count++;
        }
    }
}
