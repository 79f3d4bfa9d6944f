// Stand-in for the ProRender framework's camera data (LANLETRA.ProRender.Framework.Data): camera, filters (denoiser, tone mapper, bloom, toon) and post effects.
using Bunkspeed.Common.Base.Types;
using LANLETRA.ProRender.Framework.Maths;

namespace LANLETRA.ProRender.Framework.Data
{
    public enum CameraMode
    {
        Perspective,
        Orthographic,
        Environment
    }

    public class CameraData : ValueData
    {
        public CameraMode Mode { get; set; }
        public Vector3 Position { get; set; }
        public Vector3 Target { get; set; }
        public Vector3 UpDirection { get; set; }
        public Matrix Transform { get; set; }
        public float FocalLength { get; set; }
        public bool DepthOfFieldEnabled { get; set; }
        public float FocusDistance { get; set; }
        public float FStop { get; set; }
        public float Exposure { get; set; }
        public float EyeSeparation { get; set; }
        public float StereoOffAxisShift { get; set; }
        public bool IsStereoEnabled { get; set; }
        public float AspectRatio { get; set; }
        public float OrthoWidth { get; set; }
        public float LensShiftX { get; set; }
        public float LensShiftY { get; set; }
        public float NearZ { get; set; }
        public float FarZ { get; set; }
        public Point2 Resolution { get; set; }
        public Rect2 Tile { get; set; }
        public MotionData Motion { get; set; }
    }

    public enum DenoiserType
    {
        Off,
        ML
    }

    public class DenoiserData : ValueData
    {
        public DenoiserType State { get; set; }
        public int StartIteration { get; set; }
    }

    public class ToneMapperData : ValueData
    {
        public bool Enabled { get; set; }
        public bool GeometryOnly { get; set; }
        public float FocalLength { get; set; }
        public float Saturation { get; set; }
        public float Vignette { get; set; }
        public float Exposure { get; set; }
        public Color WhitePoint { get; set; }
        public float Darken { get; set; }
        public float Lighten { get; set; }
        public uint Iso { get; set; }
        public float FStop { get; set; }
    }

    public class BloomData : ValueData
    {
        public bool Enabled { get; set; }
        public float Radius { get; set; }
        public float Threshold { get; set; }
        public float Weight { get; set; }
    }

    public class ToonData : ValueData
    {
        public ToonData()
        {
        }

        public ToonData(bool enabled, Color3F edgeColor, int ramp, Color3F fillColor, int renderLayers)
        {
            Enabled = enabled;
            EdgeColor = edgeColor;
            Ramp = ramp;
            FillColor = fillColor;
            RenderLayers = renderLayers;
        }

        public bool Enabled { get; set; }
        public Color3F EdgeColor { get; set; }
        public int Ramp { get; set; }
        public Color3F FillColor { get; set; }
        public int RenderLayers { get; set; }
    }

    public class FiltersData : ValueData
    {
        public FiltersData()
        {
        }

        /// <summary>A copy of other (defaults when other is null) whose filters can change without touching other's.</summary>
        public FiltersData(FiltersData other)
        {
            if (other == null)
            {
                return;
            }

            Denoiser = Clone(other.Denoiser);
            ToneMapper = Clone(other.ToneMapper);
            Bloom = Clone(other.Bloom);
            Toon = Clone(other.Toon);
        }

        public DenoiserData Denoiser { get; } = new DenoiserData();
        public ToneMapperData ToneMapper { get; } = new ToneMapperData();
        public BloomData Bloom { get; } = new BloomData();
        public ToonData Toon { get; set; } = new ToonData();
    }

    public class GammaCorrectionData : ValueData
    {
        public double DisplayGamma { get; set; } = 2.2;
    }

    public class PostEffectsData : ValueData
    {
        public PostEffectsData()
        {
        }

        /// <summary>A copy of other (defaults when other is null) whose effects can change without touching other's.</summary>
        public PostEffectsData(PostEffectsData other)
        {
            if (other == null)
            {
                return;
            }

            GammaCorrection = Clone(other.GammaCorrection);
        }

        public GammaCorrectionData GammaCorrection { get; } = new GammaCorrectionData();
    }
}
