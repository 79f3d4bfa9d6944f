// Stand-in for the Visualize host's material definitions (Bunkspeed.Common.Graphics.Material and its GenericMdlMaterial namespace).
using System.Collections.Generic;
using Bunkspeed.Common.Base.Types;
using Bunkspeed.Common.Graphics.Material.GenericMdlMaterial;

namespace Bunkspeed.Common.Graphics.Material
{
    public enum EmissiveFacingEnum
    {
        Front,
        Both
    }

    public class AnisotropicMaterial
    {
        public float Eccentricity { get; set; }
        public Color3F DiffuseColor { get; set; }
        public Color3F ReflectionColor { get; set; }
        public float IndexOfRefraction { get; set; }
        public float AnisotropyRotation { get; set; }
        public float Roughness { get; set; }
    }

    public class ColorMaterial
    {
        public Color3F Color { get; set; }
        public float Intensity { get; set; }
        public EmissiveFacingEnum EmissiveFacing { get; set; }
    }

    public class EmissiveMaterial : ColorMaterial
    {
    }

    public class GlassMaterial
    {
        public float IndexOfRefraction { get; set; }
        public bool TwoSidedRendering { get; set; }
        public float Roughness { get; set; }
        public Color3F GlassColor { get; set; }
        public float ColorDensity { get; set; }
    }

    public class PlasticMaterial
    {
        public Color3F DiffuseColor { get; set; }
        public Color3F SpecularColor { get; set; }
        public Color3F DiffuseTransmission { get; set; }
        public Color3F Transmission { get; set; }
        public float IndexOfRefraction { get; set; }
        public float Roughness { get; set; }
        public bool TwoSidedRendering { get; set; }
        public float ColorDensity { get; set; }
    }

    public class MetalMaterial
    {
        public Color3F ReflectionColor { get; set; }
        public float IndexOfRefraction { get; set; }
        public float Roughness { get; set; }
    }

    public class MetallicPaintMaterial
    {
        public bool EnableFlakes { get; set; }
        public float MetalDistribution { get; set; }
        public float MetalFlakeAngleDistribution { get; set; }
        public Color3F BaseColor { get; set; }
        public Color3F BaseEdgeColor { get; set; }
        public float BaseEdgeBias { get; set; }
        public float ClearCoat { get; set; }
        public Color3F ClearCoatColor { get; set; }
        public float ClearcoatRoughness { get; set; }
        public float MetalCoverage { get; set; }
        public Color3F MetalColor { get; set; }
        public float MetalRoughness { get; set; }
    }

    public class MatteMaterial
    {
        public Color3F DiffuseColor { get; set; }
    }

    public class ToonMaterial
    {
        public Color3F DiffuseColor { get; set; }
        public int ToonShadingStyle { get; set; }
        public int Ramp { get; set; }
    }

    public class GenericMaterial
    {
        public Color3F DiffuseColor { get; set; }
        public Color3F ReflectionColor { get; set; }
        public Color3F DiffuseTransmission { get; set; }
        public Color3F Transmission { get; set; }
        public Color3F EmissiveColor { get; set; }
        public float IndexOfRefraction { get; set; }
        public float Roughness { get; set; }
        public bool TwoSidedRendering { get; set; }
        public float ColorDensity { get; set; }
    }

    public class PaintMaterial
    {
        public Color3F DiffuseColor { get; set; }
        public Color3F ReflectionColor { get; set; }
        public float IndexOfRefraction { get; set; }
        public float Roughness { get; set; }
        public float ClearCoat { get; set; }
        public float ClearcoatRoughness { get; set; }
    }

    public class BackscatterMaterial
    {
        public float Eccentricity { get; set; }
        public Color3F DiffuseColor { get; set; }
        public Color3F ReflectionColor { get; set; }
        public float IndexOfRefraction { get; set; }
        public float AnisotropyRotation { get; set; }
        public float Roughness { get; set; }
    }

    public class SubsurfaceMaterial
    {
        public Color3F Transmission { get; set; }
        public Color3F ReflectionColor { get; set; }
        public float IndexOfRefraction { get; set; }
        public float ScatteringCoefficient { get; set; }
        public float ColorDensity { get; set; }
        public float Roughness { get; set; }
    }

    public class PbrMaterial
    {
        public enum WorkflowEnum
        {
            Metallic,
            Specular
        }

        public Color4F DiffuseColor { get; set; }
        public WorkflowEnum Workflow { get; set; }
        public float PbrRoughness { get; set; }
        public float PbrMetallic { get; set; }
        public Color3F PbrSpecularColor { get; set; }
        public float PbrGlossiness { get; set; }
        public float PbrIor { get; set; }
        public float PbrTransparency { get; set; }
        public bool PbrTwoSidedRendering { get; set; }
        public float PbrColorDensity { get; set; }
        public Color3F TransparencyColor { get; set; }
        public float PbrClearcoatAmount { get; set; }
        public float PbrClearcoatRoughness { get; set; }
        public Color3F EmissiveColor { get; set; }
        public float PbrIntensity { get; set; }
    }

    public class ThinFilmMaterial
    {
        public float IndexOfRefraction { get; set; }
        public float Roughness { get; set; }
        public Color3F GlassColor { get; set; }
    }

    public class GenericAxfMaterial
    {
        public string MdlFilePath { get; set; }
        public List<MaterialParameterItem> MaterialParameterItemList { get; set; } = new List<MaterialParameterItem>();
    }
}

namespace Bunkspeed.Common.Graphics.Material.GenericMdlMaterial
{
    /// <summary>One named parameter of an MDL or AxF material; the value is boxed as the host holds it (float, bool, Color3F...).</summary>
    public class MaterialParameterItem
    {
        public string ParameterName { get; set; }
        public object ParameterValue { get; set; }
    }
}
