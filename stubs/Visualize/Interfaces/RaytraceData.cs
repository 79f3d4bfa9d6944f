// Stand-in for the Visualize host's scene description types (Bunkspeed.Common.Interfaces.Raytrace.Data): what the host hands the renderer.
using System.Collections.Generic;
using Bunkspeed.Common.Base.Types;
using Bunkspeed.Common.Graphics.Material.GenericMdlMaterial;

namespace Bunkspeed.Common.Interfaces.Raytrace.Data
{
    /// <summary>Named attributes of a scene object; the values are boxed as the host holds them (float, int, bool, Color3F, Ref...).</summary>
    public class AttributeSet
    {
        public Dictionary<string, AttributeEntry> Attributes { get; } = new Dictionary<string, AttributeEntry>();
    }

    public class AttributeEntry
    {
        public object Value { get; set; }
    }

    /// <summary>An attribute value naming another scene object.</summary>
    public class Ref
    {
        public string Reference { get; set; }
    }

    public class Camera : AttributeSet
    {
        public int ResolutionX { get; set; }
        public int ResolutionY { get; set; }
        public double Aspect { get; set; }
        public int WindowXL { get; set; }
        public int WindowYL { get; set; }
        public int WindowXH { get; set; }
        public int WindowYH { get; set; }
        public double DepthOfFieldDistance { get; set; }
        public double FocalLength { get; set; }
        public bool EnableDepthOfField { get; set; }
        public double OrthoHeight { get; set; }
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
        public double ClipMin { get; set; }
        public double ClipMax { get; set; }
        public bool Orthographic { get; set; }
        public float ApertureRadius { get; set; }
        public bool BackplateTonemappingEnabled { get; set; }
    }

    public class Options : AttributeSet
    {
        public class SectionPlane
        {
            public Float3 Origin { get; set; }
            public Float3 Normal { get; set; }
        }

        public bool EstablishSectionPlanes { get; set; }
        public List<SectionPlane> SectionPlanes { get; set; } = new List<SectionPlane>();
    }

    public class Decal : AttributeSet
    {
        public int priority;
        public Float3 boundsMax;
        public string projectionReference;
        public string coordinateProjectionReference;
    }

    public class Group
    {
        public List<string> Attached { get; set; } = new List<string>();
    }

    public class Instance : AttributeSet
    {
        public string Attached { get; set; }
    }

    public class InstanceTransform
    {
        public Matrix34 Transform { get; set; }
        public int SrtCount { get; set; }
        public double[] SrtData { get; set; }
        public Matrix34[] MotionTransforms { get; set; }
    }

    public class Light : AttributeSet
    {
        /// <summary>NONE: a light without an area shape (a distant or sun light).</summary>
        public enum LightShapes
        {
            NONE,
            SPHERE,
            RECTANGLE,
            DISC,
            CYLINDER
        }

        public enum LightTypes
        {
            POINT,
            DISTANT
        }

        public double AreaSize { get; set; }
        public float x;
        public float y;
        public LightShapes LightShape { get; set; }
        public LightTypes LightType { get; set; }
    }

    public class Material : AttributeSet
    {
        /// <summary>One of the Bunkspeed.Common.Graphics.Material classes, or GenericMdlMaterial.</summary>
        public object UserMaterial { get; set; }
        public Dictionary<TextureChannel, TextureData> Textures { get; set; } = new Dictionary<TextureChannel, TextureData>();
    }

    public enum TextureChannel
    {
        Opacity,
        Diffuse,
        Bump,
        Reflectivity,
        AnisotropyRotation,
        Metalness,
        Roughness
    }

    public class TextureData
    {
        /// <summary>A Bunkspeed.Common.Graphics.Direct3DWrapper.TextureOperations.</summary>
        public object Operations { get; set; }

        /// <summary>The name of the declared image.</summary>
        public string Texture { get; set; }
        public bool IsHeightMap { get; set; }
        public bool IsDisplacement { get; set; }
    }

    /// <summary>Pixels of a declared image: LDR bytes, HDR floats or RGBE bytes, whichever the host has.</summary>
    public class Image : AttributeSet
    {
        public Int2 Resolution { get; set; }
        public float[] HDRColorData { get; set; }
        public byte[] LDRColorData { get; set; }
        public byte[] RGBEColorData { get; set; }
    }

    public class ImageFile
    {
    }

    public class Scene
    {
        public string RootGroup { get; set; }
    }

    public class Function : AttributeSet
    {
    }

    public class ShaderGraph : AttributeSet
    {
    }

    public class Texture
    {
        public string Image { get; set; }
    }

    public class TriangleMesh
    {
        public List<Float3> Vertices { get; set; } = new List<Float3>();
        public List<Float3> Normals { get; set; } = new List<Float3>();
        public List<Float2> UVs { get; set; } = new List<Float2>();
        public List<Int3> Faces { get; set; } = new List<Int3>();
    }

    public struct MDLDistillerData
    {
    }

    /// <summary>The host's renderer settings, handed to IRendererApi.Configure.</summary>
    public class Configuration
    {
        /// <summary>"RenderingSystem" (RenderingMethodEnum, or int -1 for CPU), "RenderQuality" (IrtRenderingModeEnum), "CPU" and "GPU" (int).</summary>
        public Dictionary<string, object> RendererOptions { get; set; } = new Dictionary<string, object>();
        public bool CpuEnabled { get; set; } = true;
        public float CpuLoad { get; set; }
        public bool GpuDetectionEnabled { get; set; }
        public List<GpuDevice> GpuDevices { get; set; } = new List<GpuDevice>();
    }

    public class GpuDevice
    {
        public bool Enabled { get; set; }
        public uint GpuId { get; set; }
    }

    public class GenericMdlMaterial
    {
        public Color3F DiffuseColor { get; set; }
        public float Roughness { get; set; }
        public Color3F ReflectionColor { get; set; }
        public float SpecularRoughness { get; set; }
        public float IndexOfRefraction { get; set; }
        public List<MaterialParameterItem> MaterialParameterItemList { get; set; } = new List<MaterialParameterItem>();
    }
}
