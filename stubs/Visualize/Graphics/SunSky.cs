// Stand-in for the Visualize host's physical sun and sky generator (Bunkspeed.Common.Graphics.SunSky): a small sky model, not the host's.
using System;
using System.Linq;
using Bunkspeed.Common.Base.Types;

namespace Bunkspeed.Common.Graphics.SunSky
{
    /// <summary>The physical sky shader's settings; equal when all values are equal.</summary>
    public class SkySettings
    {
        public float Multiplier { get; set; }
        public float PostMultiplier { get; set; }
        public float Haze { get; set; }
        public Color3F RgbUnitConversion { get; set; }
        public float RedBlueShift { get; set; }
        public float Saturation { get; set; }
        public float HorizonBlur { get; set; }
        public float HorizonHeight { get; set; }
        public Color3F GroundColor { get; set; }
        public Color3F NightColor { get; set; }
        public Float3 SunDirection { get; set; }
        public float SunGlowIntensity { get; set; }
        public float SunDiskIntensity { get; set; }
        public float SunDiskScale { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as SkySettings;
            return other != null && Values().SequenceEqual(other.Values());
        }

        public override int GetHashCode()
        {
            return Values().Aggregate(17, (hash, value) => unchecked(hash * 31 + value.GetHashCode()));
        }

        private float[] Values()
        {
            return new[]
            {
                Multiplier, PostMultiplier, Haze, RgbUnitConversion.R, RgbUnitConversion.G, RgbUnitConversion.B,
                RedBlueShift, Saturation, HorizonBlur, HorizonHeight, GroundColor.R, GroundColor.G, GroundColor.B,
                NightColor.R, NightColor.G, NightColor.B, SunDirection.x, SunDirection.y, SunDirection.z,
                SunGlowIntensity, SunDiskIntensity, SunDiskScale
            };
        }
    }

    /// <summary>
    /// Fills a latitude-longitude RGB image (3 floats per pixel, rows top to bottom) from SkySettings. y is up:
    /// row y looks at elevation e = 90 - 180 (y + 0.5) / height degrees, column x at azimuth a = 360 (x + 0.5) / width degrees,
    /// the direction (cos e cos a, sin e, cos e sin a). Where the direction's height sin e lies above HorizonHeight the pixel
    /// is sky: a clear-sky blue of SkyLuminance (cd/m2) turned into RGB by RgbUnitConversion, redder or bluer by RedBlueShift,
    /// greyer with Haze, more or less vivid with Saturation, brightened toward SunDirection by a glow (SunGlowIntensity,
    /// wider with Haze) and the sun disk (SunDiskIntensity, radius SunDiskScale times the sun's); never darker than
    /// NightColor, and NightColor alone when the sun is below the horizon. Below it is GroundColor, blended over HorizonBlur.
    /// All of it times Multiplier x PostMultiplier.
    /// </summary>
    public class SkyBuilder
    {
        private const float SkyLuminance = 10000f;
        private const float SunDiskBoost = 1000f;
        private const double SunAngularRadius = 0.00465;

        private SkySettings _settings = new SkySettings();

        public void SetSettings(SkySettings settings)
        {
            _settings = settings;
        }

        /// <summary>Writes rows startY (inclusive) to endY (exclusive); samples x samples sub-pixels smooth the sun disk's edge.</summary>
        public void GenerateDataHDR(int startY, int endY, int samples, int width, int height, float[] hdr, Func<bool> isCancelled)
        {
            var s = _settings;
            var sun = s.SunDirection.Normalize();
            var isDay = sun.y >= 0;
            var tint = new[] { 0.35f * (1 + s.RedBlueShift), 0.55f, 1 - s.RedBlueShift };
            var grey = tint.Average();
            var vivid = s.Saturation / (1 + s.Haze);
            var unit = new[] { s.RgbUnitConversion.R, s.RgbUnitConversion.G, s.RgbUnitConversion.B };
            var night = new[] { s.NightColor.R, s.NightColor.G, s.NightColor.B };
            var ground = new[] { s.GroundColor.R, s.GroundColor.G, s.GroundColor.B };
            var glowSharpness = 16 / (1 + s.Haze);
            var diskRadius = SunAngularRadius * s.SunDiskScale;
            var nearDisk = Math.Cos(diskRadius + Math.PI / height + 2 * Math.PI / width);
            var scale = s.Multiplier * s.PostMultiplier;
            for (var y = startY; y < endY; y++)
            {
                if (isCancelled())
                {
                    return;
                }

                for (var x = 0; x < width; x++)
                {
                    double up;
                    var cosSun = CosToSun(x + 0.5, y + 0.5, width, height, sun, out up);
                    var h = up - s.HorizonHeight;
                    var toSky = s.HorizonBlur > 0 ? Math.Max(0, Math.Min(1, 0.5 + h / (2 * s.HorizonBlur))) : h >= 0 ? 1 : 0;
                    var glow = s.SunGlowIntensity * Math.Exp((cosSun - 1) * glowSharpness);
                    var disk = diskRadius > 0 && cosSun > nearDisk ? s.SunDiskIntensity * SunDiskBoost * DiskCoverage(x, y, Math.Max(1, samples), width, height, sun, Math.Cos(diskRadius)) : 0;
                    for (var c = 0; c < 3; c++)
                    {
                        var blue = grey + (tint[c] - grey) * vivid;
                        var sky = isDay ? Math.Max(night[c], unit[c] * SkyLuminance * (blue + glow + disk)) : night[c];
                        hdr[3 * (y * width + x) + c] = (float)(scale * (toSky * sky + (1 - toSky) * ground[c]));
                    }
                }
            }
        }

        private static double DiskCoverage(int x, int y, int n, int width, int height, Float3 sun, double cosRadius)
        {
            var inside = 0;
            for (var i = 0; i < n; i++)
            {
                for (var j = 0; j < n; j++)
                {
                    double up;
                    if (CosToSun(x + (i + 0.5) / n, y + (j + 0.5) / n, width, height, sun, out up) >= cosRadius)
                    {
                        inside++;
                    }
                }
            }

            return (double)inside / (n * n);
        }

        private static double CosToSun(double u, double v, int width, int height, Float3 sun, out double up)
        {
            var elevation = Math.PI * (0.5 - v / height);
            var azimuth = 2 * Math.PI * u / width;
            up = Math.Sin(elevation);
            var across = Math.Cos(elevation);
            return across * Math.Cos(azimuth) * sun.x + up * sun.y + across * Math.Sin(azimuth) * sun.z;
        }
    }
}
