// Stand-in for the ProRender framework's scene data (LANLETRA.ProRender.Framework.Data): scene settings, frame buffers, floor, background, clipping and completion.
using System.Collections.Generic;
using LANLETRA.ProRender.Framework.Maths;

namespace LANLETRA.ProRender.Framework.Data
{
    public class SceneData
    {
        public FloorSceneData Floor { get; } = new FloorSceneData();
        public PostEffectsData PostProcess { get; } = new PostEffectsData();
        public FiltersData Filters { get; } = new FiltersData();
        public QualityData Quality { get; } = new QualityData();
        public RenderData Render { get; } = new RenderData();
        public ResolutionData Resolution { get; } = new ResolutionData();
        public FrameBuffersData FrameBuffers { get; set; } = new FrameBuffersData();
    }

    public class QualityData
    {
        public uint MaxRayBounces { get; set; }
    }

    public class RenderData
    {
        public float MinMaterialRoughness { get; set; }
    }

    public class ResolutionData
    {
        public uint Width { get; set; }
        public uint Height { get; set; }
    }

    public enum FrameBufferType
    {
        Color,
        Alpha,
        Depth,
        ObjectId,
        Normal,
        ObjectUV,
        Lpe0,
        Lpe1,
        Lpe2,
        Emission,
        ShadowCatcher,
        AmbientOcclusion,
        DiffuseAlbedo,
        Denoised
    }

    /// <summary>The frame buffers the renderer fills, each type once, in the order added.</summary>
    public class FrameBuffersData : ValueData
    {
        private readonly List<FrameBufferType> _types = new List<FrameBufferType>();

        public FrameBuffersData()
        {
        }

        public FrameBuffersData(FrameBufferType type)
        {
            _types.Add(type);
        }

        public bool IsRenderingThumbnail { get; set; }

        public void Add(FrameBufferType type)
        {
            if (!_types.Contains(type))
            {
                _types.Add(type);
            }
        }

        public bool Contains(FrameBufferType type)
        {
            return _types.Contains(type);
        }
    }

    public class FloorData
    {
        public float Width { get; set; }
        public float Depth { get; set; }
    }

    public class FloorSceneData : ValueData
    {
        public double ShadowIntensity { get; set; } = 1.0;
        public double ReflectionIntensity { get; set; }
        public float Roughness { get; set; }

        public FloorSceneData Copy()
        {
            return Clone(this);
        }
    }

    public enum EnvironmentType
    {
        None,
        Image
    }

    public enum BackgroundType
    {
        None,
        Color,
        Image
    }

    public class BackgroundData : ValueData
    {
        public bool SunSkyEnabled { get; set; }
        public int SunSkySettingsHash { get; set; }
        public bool IsThumbnail { get; set; }

        public EnvironmentType EnvironmentType { get; set; }
        public float[] EnvironmentImageHdr { get; set; }
        public byte[] EnvironmentImageLdr { get; set; }
        public byte[] EnvironmentImageRgbe { get; set; }
        public uint EnvironmentImageWidth { get; set; }
        public uint EnvironmentImageHeight { get; set; }
        public float EnvironmentRotation { get; set; }
        public bool EnvironmentMirror { get; set; }
        public bool EnvironmentImageFlipY { get; set; }
        public float EnvironmentBrightness { get; set; }
        public float EnvironmentRadius { get; set; }
        public float EnvironmentHeight { get; set; }
        public bool EnvironmentFlatten { get; set; }

        public Color TopGradientColor { get; set; }
        public BackgroundType BackgroundType { get; set; }
        public float[] BackgroundImageHdr { get; set; }
        public byte[] BackgroundImageLdr { get; set; }
        public byte[] BackgroundImageRgbe { get; set; }
        public uint BackgroundImageWidth { get; set; }
        public uint BackgroundImageHeight { get; set; }
        public bool FillBackground { get; set; }

        /// <summary>A copy whose settings can change without touching this one (image pixels are shared, never changed in place).</summary>
        public BackgroundData Copy()
        {
            return Clone(this);
        }
    }

    public class ClippingPlaneData : ValueData
    {
        public Plane Plane { get; set; }
    }

    public class ClippingData : ValueData
    {
        public List<ClippingPlaneData> Planes { get; } = new List<ClippingPlaneData>();

        public void AddPlane(ClippingPlaneData plane)
        {
            Planes.Add(plane);
        }
    }

    public enum CompletionType
    {
        PassLimit
    }

    public class PassLimitData
    {
        public uint LimitCount { get; set; }
    }

    public class CompletionData
    {
        public CompletionType Type { get; set; }
        public PassLimitData PassLimit { get; } = new PassLimitData();
    }
}
