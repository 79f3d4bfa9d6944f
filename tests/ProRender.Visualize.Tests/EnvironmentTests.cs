/*
 * Checks how declared and modified Options become the renderer's background, environment, floor,
 * section planes and pass limit, and how a physical sky shader becomes an environment image.
 * Options go through the test host's transaction. A modify carries only the attributes it sets, so
 * earlier values such as the pass limit persist. Sky generation is awaited through messages on the
 * event aggregator, which the Published helper counts and lets a test wait on with a timeout. Set,
 * also used by the decal tests, fills attribute sets from name/value pairs.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Bunkspeed.Common.Base.Types;
using Bunkspeed.Common.Interfaces.Raytrace.Data;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Maths;
using LANLETRA.ProRender.Visualize.Api;
using Xunit;

namespace ProRender.Visualize.Tests
{
    public class EnvironmentTests
    {
        /// <summary>
        /// Upper bound for each wait on sky generation, so a missing sky fails the test instead of
        /// blocking it.
        /// </summary>
        private static readonly TimeSpan SkyTimeout = TimeSpan.FromSeconds(60);

        [Fact]
        public void OptionsSetTheBackgroundEnvironmentImageFloorSectionPlanesAndPassLimit()
        {
            using (var host = new TestHost())
            {
                // Subscribed before the options are declared so that every background change is
                // counted.
                var published = new Published<BackgroundDataChanged>(host.Context.Events);
                var options = Set(new Options(), "env_backgroundColor", new Color4F(0.5f, 0.25f, 1, 1), "env_matte", true,
                    "env_rotation", (float)Math.PI / 2, "env_flipImageX", true, "env_shadowIntensity", 0.5f, "env_reflectivity", 0.3f,
                    "progressive_rendering_max_samples", 16);
                options.EstablishSectionPlanes = true;
                options.SectionPlanes.Add(new Options.SectionPlane { Origin = new Float3(0, 1, 0), Normal = new Float3(0, 1, 0) });

                host.Transaction.DeclareOptions("opts", options);
                // Modifying with the same options right after declaring publishes no second
                // change, as the count of 1 shows.
                host.Transaction.ModifyOptions("opts", options);

                var background = host.Renderer.Background;
                Assert.Equal(1, published.Count);
                Assert.Equal(BackgroundType.Color, background.BackgroundType);
                // Each channel is raised to the power 2.2: 0.5 gives 0.2176, 0.25 gives 0.0474,
                // and 1 stays 1.
                Assert.Equal(new[] { 0.2176, 0.0474, 1 }, Rgb(background.TopGradientColor).Select(c => Math.Round(c, 4)));
                // Rotation is given in radians in the options and read in degrees on the
                // background: π/2 becomes 90.
                Assert.Equal(90, background.EnvironmentRotation, 4);
                // Even with env_flipImageX set, EnvironmentMirror stays false.
                Assert.False(background.EnvironmentMirror);
                Assert.Equal(0.5, host.Renderer.FloorScene.ShadowIntensity, 6);
                Assert.Equal(0.3, host.Renderer.FloorScene.ReflectionIntensity, 6);
                var plane = host.Renderer.Clipping.Planes.Single().Plane;
                Assert.Equal(new Vector3(0, 1, 0), plane.Point);
                // The section plane keeps its origin, but its normal is reversed.
                Assert.Equal(new Vector3(0, -1, 0), plane.Normal);
                // The pass limit comes from progressive_rendering_max_samples.
                Assert.Equal(16u, host.Renderer.PassLimit);

                // 4 × 2 pixels, three floats each.
                host.Transaction.DeclareImage("hdr", new Image { Resolution = new Int2(4, 2), HDRColorData = new float[4 * 2 * 3] });
                host.Transaction.ModifyOptions("opts", Set(new Options(), "env_hdri", "hdr", "env_brightness", 2f, "env_enableGroundShadow", false));

                background = host.Renderer.Background;
                Assert.Equal(EnvironmentType.Image, background.EnvironmentType);
                Assert.Equal(new[] { 4u, 2u }, new[] { background.EnvironmentImageWidth, background.EnvironmentImageHeight });
                // The HDR environment image is flagged to be flipped vertically.
                Assert.True(background.EnvironmentImageFlipY);
                Assert.Equal(2, background.EnvironmentBrightness);
                Assert.False(background.SunSkyEnabled);
                // Turning the ground shadow off zeroes both floor intensities.
                Assert.Equal(new[] { 0.0, 0.0 }, new[] { host.Renderer.FloorScene.ShadowIntensity, host.Renderer.FloorScene.ReflectionIntensity });
                // This modify does not name the sample limit, so 16 stays.
                Assert.Equal(16u, host.Renderer.PassLimit);
            }
        }

        [Fact]
        public void EnvironmentAndBackplateImagesMustBeDeclaredAndTheBackgroundColourCanBeForcedVisible()
        {
            using (var host = new TestHost())
            {
                host.Transaction.DeclareImage("plate", new Image { Resolution = new Int2(8, 4), LDRColorData = new byte[8 * 4 * 4] });
                // env_hdri names an image that was never declared, so no environment is set. The
                // declared backplate still becomes the background.
                host.Transaction.DeclareOptions("opts", Set(new Options(), "env_hdri", "missing", "env_backplate", "plate", "env_fillBackground", true));

                var background = host.Renderer.Background;
                Assert.Equal(EnvironmentType.None, background.EnvironmentType);
                Assert.False(background.EnvironmentImageFlipY);
                Assert.Equal(BackgroundType.Image, background.BackgroundType);
                Assert.Equal(new[] { 8u, 4u }, new[] { background.BackgroundImageWidth, background.BackgroundImageHeight });
                Assert.True(background.FillBackground);

                // Pointing the backplate at a missing image keeps the image background.
                host.Transaction.ModifyOptions("opts", Set(new Options(), "env_backplate", "missing"));
                Assert.Equal(BackgroundType.Image, host.Renderer.Background.BackgroundType);

                // iray_background_color switches the background to a plain colour.
                host.Transaction.ModifyOptions("opts", Set(new Options(), "iray_background_color", new Color3F(1, 1, 1)));
                Assert.Equal(BackgroundType.Color, host.Renderer.Background.BackgroundType);
            }
        }

        [Fact]
        public void GroundShadowSwitchRestoresTheLastFloorIntensitiesAndRoughnessIsConverted()
        {
            using (var host = new TestHost())
            {
                host.Transaction.DeclareOptions("opts", Set(new Options(), "env_shadowIntensity", 0.5f, "env_reflectivity", 0.25f, "env_enableGroundShadow", false));
                Assert.Equal(0, host.Renderer.FloorScene.ShadowIntensity);

                // Re-enabling the ground shadow restores 0.5 and 0.25 from the earlier options,
                // even though this modify does not carry them.
                host.Transaction.ModifyOptions("opts", Set(new Options(), "env_enableGroundShadow", true, "env_GroundReflectionRoughness", 0.2f));

                var floor = host.Renderer.FloorScene;
                Assert.Equal(new[] { 0.5, 0.25 }, new[] { floor.ShadowIntensity, floor.ReflectionIntensity });
                // The floor's reflection roughness goes through the same conversion as material
                // roughness.
                Assert.Equal(RprVizMaterial.GetRoughness(0.2f), floor.Roughness);
            }
        }

        [Fact]
        public void SectionPlanesChangeOnlyWithOptionsThatEstablishThem()
        {
            using (var host = new TestHost())
            {
                var options = new Options { EstablishSectionPlanes = true };
                options.SectionPlanes.Add(new Options.SectionPlane { Origin = new Float3(1, 0, 0), Normal = new Float3(1, 0, 0) });
                host.Transaction.DeclareOptions("opts", options);

                // Options that don't establish section planes leave the current planes in place.
                host.Transaction.ModifyOptions("opts", new Options { EstablishSectionPlanes = false });
                Assert.Single(host.Renderer.Clipping.Planes);

                // Establishing planes with a null list clears them rather than failing.
                host.Transaction.ModifyOptions("opts", new Options { EstablishSectionPlanes = true, SectionPlanes = null });
                Assert.Empty(host.Renderer.Clipping.Planes);
            }
        }

        [Fact]
        public void PhysicalSkyShaderGeneratesTheSkyImageThatBecomesTheEnvironment()
        {
            using (var host = new TestHost())
            {
                // Only a background change with the sun sky enabled releases the wait.
                var sky = new Published<BackgroundDataChanged>(host.Context.Events, m => m.Data.SunSkyEnabled);
                host.Transaction.DeclareOptions("opts", Set(new Options(), "env_matte", true));
                host.Transaction.ModifyOptions("opts", SkyOptions());
                // Sky options alone, with no sky shader, leave no background.
                Assert.Equal(BackgroundType.None, host.Renderer.Background.BackgroundType);

                var clock = Stopwatch.StartNew();
                // Declaring the sky shader starts generation, and the result arrives later as a
                // background change.
                host.Transaction.DeclareShader("physicalskyshader_1", SkyShader(new Float3(0, 0.7f, 0.7f)));

                Assert.True(sky.Wait(SkyTimeout), "no sky within " + SkyTimeout);
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), "the sky took " + clock.Elapsed);
                var background = host.Renderer.Background;
                Assert.True(background.SunSkyEnabled);
                Assert.Equal(1, background.EnvironmentBrightness);
                // The image size follows iray_environment_resolution_x and
                // iray_environment_resolution_y.
                Assert.Equal(new[] { 4096u, 2048u }, new[] { background.EnvironmentImageWidth, background.EnvironmentImageHeight });
                var hdr = background.EnvironmentImageHdr;
                // Three floats per pixel.
                Assert.Equal(3 * 4096 * 2048, hdr.Length);
                // The sun (0, 0.7, 0.7) is at elevation 45 degrees, azimuth 90: row 511, column 1024; azimuth 270 is column 3072;
                // the ground is below row 1024.
                Func<int, int, float> brightness = (x, y) => hdr[3 * (y * 4096 + x)] + hdr[3 * (y * 4096 + x) + 1] + hdr[3 * (y * 4096 + x) + 2];
                var toward = brightness(1024, 511);
                var away = brightness(3072, 511);
                var ground = brightness(1024, 1900);
                Assert.True(toward > away && toward > ground, "toward the sun " + toward + ", away " + away + ", ground " + ground);

                // With the sky on, env_brightness is ignored.
                host.Transaction.ModifyOptions("opts", Set(new Options(), "env_brightness", 3f));
                Assert.Equal(1, host.Renderer.Background.EnvironmentBrightness);
                Assert.True(host.Renderer.Background.SunSkyEnabled);
            }
        }

        [Fact]
        public void SkyIsGeneratedAgainOnlyWhenTheShaderSettingsChangeAndNeedsAnRgbImage()
        {
            // Drives the sky generator directly on its own aggregator, without a test host.
            var events = new EventAggregator();
            var finished = new Published<SunSkyGenerationFinished>(events);
            var sunSky = new RprVizSunSky(events) { EnvImage = new Image { Resolution = new Int2(64, 32), HDRColorData = new float[64 * 32 * 3] } };

            // Update returns true when it starts a generation.
            Assert.True(sunSky.Update(SkyShader(new Float3(0, 0.7f, 0.7f))));
            Assert.True(finished.Wait(SkyTimeout));
            Assert.Equal(1.75f, sunSky.Settings.Multiplier);

            // Identical shader settings start nothing and leave nothing running.
            Assert.False(sunSky.Update(SkyShader(new Float3(0, 0.7f, 0.7f))));
            Assert.False(sunSky.GenerationInProgress());
            // A new sun direction starts a second generation, seen as a second finished message.
            Assert.True(sunSky.Update(SkyShader(new Float3(0.7f, 0.7f, 0))));
            Assert.True(SpinWait.SpinUntil(() => finished.Count == 2, SkyTimeout));

            sunSky.EnvImage = new Image { Resolution = new Int2(64, 32), HDRColorData = new float[64 * 32 * 4] };
            // An environment image with four floats per pixel is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => sunSky.Update(SkyShader(new Float3(0, 1, 0))));
        }

        private static Options SkyOptions()
        {
            // Sky options: a 4096 × 2048 environment image, dome mode 0 and intensity 1.
            return Set(new Options(), "iray_environment_resolution_x", 4096, "iray_environment_resolution_y", 2048,
                "environment_dome_mode", 0, "environment_function_intensity", 1f);
        }

        private static Function SkyShader(Float3 sunDirection)
        {
            // Every sky parameter is fixed except the sun direction, so two shaders differ only
            // when their directions do.
            return Set(new Function(), "multiplier", 1f, "haze", 0.5f, "rgb_unit_conversion", new Color3F(0.0001f, 0.0001f, 0.0001f),
                "redblueshift", 0f, "saturation", 1f, "horizon_blur", 0.1f, "horizon_height", 0f, "ground_color", new Color3F(0.2f, 0.2f, 0.2f),
                "night_color", new Color3F(0, 0, 0), "sun_direction", sunDirection, "sun_glow_intensity", 1f, "sun_disk_intensity", 1f,
                "sun_disk_scale", 4f);
        }

        /// <summary>Fills attributes given as name, value, name, value...</summary>
        internal static T Set<T>(T set, params object[] namesAndValues) where T : AttributeSet
        {
            // Pairs are read two at a time. An odd count throws IndexOutOfRangeException at the
            // last name, and a name that isn't a string fails its cast.
            for (var i = 0; i < namesAndValues.Length; i += 2)
            {
                TestHost.With(set, (string)namesAndValues[i], namesAndValues[i + 1]);
            }
            // Returns the same set, so calls can be nested inside constructors of other values.
            return set;
        }

        internal static float[] Rgb(Color color)
        {
            // Alpha is dropped.
            return new[] { color.R, color.G, color.B };
        }
    }

    /// <summary>Keeps the messages of one type published on an event aggregator; Wait blocks, bounded, until one matches.</summary>
    internal sealed class Published<T> : IEventHandler<T>
    {
        /// <summary>
        /// Stays set once any message matches, so a Wait after the match returns at once.
        /// </summary>
        private readonly ManualResetEventSlim _matched = new ManualResetEventSlim();
        private readonly Func<T, bool> _match;
        /// <summary>
        /// Raised with Interlocked and read with Volatile, so a count raised by Handle on any
        /// thread is seen by whichever thread reads Count.
        /// </summary>
        private int _count;

        public Published(IEventAggregator events, Func<T, bool> match = null)
        {
            // No predicate means every message matches.
            _match = match ?? (m => true);
            // Messages published before construction are missed, so create the helper before the
            // action that publishes.
            events.Subscribe(this);
        }

        public int Count => Volatile.Read(ref _count);

        /// <summary>
        /// Returns false when the timeout passes without a match.
        /// </summary>
        public bool Wait(TimeSpan timeout) => _matched.Wait(timeout);

        void IEventHandler<T>.Handle(T message)
        {
            // Every message is counted, whether it matches or not.
            Interlocked.Increment(ref _count);
            if (_match(message))
            {
                _matched.Set();
            }
        }
    }
}
