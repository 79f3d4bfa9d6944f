// Stand-in for the ProRender framework's material data (LANLETRA.ProRender.Framework.Data): materials and their images.
using LANLETRA.ProRender.Framework.Maths;

namespace LANLETRA.ProRender.Framework.Data
{
    public enum MaterialFileType
    {
        None,
        GenericAxf
    }

    public class ImageData : ValueData
    {
        public string Id { get; set; }
        public byte[] ImageLdr { get; set; }
        public float[] ImageHdr { get; set; }
        public byte[] ImageRgbe { get; set; }
        public uint Width { get; set; }
        public uint Height { get; set; }
        public bool Invert { get; set; }
        public bool InvertGamma { get; set; }
        public float Multiplier { get; set; }
        public bool EnableModulation { get; set; }
        public Vector3 UvScale { get; set; }
        public Vector2 UvOffset { get; set; }
        public float UvRotation { get; set; }
        public Matrix UvMatrix { get; set; }
        public bool IsDefaultWhite { get; set; }
    }

    public class MaterialData : ValueData
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string XmlTemplatePath { get; set; }
        public string FilePath { get; set; }
        public MaterialFileType FileType { get; set; }
        public float UvDensity { get; set; }
        public bool IsMetallicPaint { get; set; }
        public bool IsToonMaterial { get; set; }

        /// <summary>
        /// True when nothing of the material shows. Transparency is a transparency in [0, 1], or, when
        /// TransparencyIsInverted (an opacity mask image), the opacity that scales the mask.
        /// </summary>
        public bool IsCompletelyTransparent => TransparencyIsInverted ? Transparency <= 0 : Transparency >= 1;

        public Color DiffuseColor { get; set; }
        public float DiffuseWeight { get; set; }
        public float DiffuseRoughness { get; set; }
        public ImageData DiffuseColorImage { get; set; }

        public Color ReflectionColor { get; set; }
        public float ReflectionWeight { get; set; }
        public float ReflectionIor { get; set; }
        public float ReflectionRoughness { get; set; }
        public float ReflectionAnisotropy { get; set; }
        public float ReflectionAnisotropyRotation { get; set; }
        public float ReflectionMetalness { get; set; }
        public bool ReflectionIsMetallic { get; set; }
        public bool ReflectionColorIsDiffuse { get; set; }
        public ImageData ReflectionColorImage { get; set; }
        public ImageData ReflectionAnisotropyRotationImage { get; set; }
        public ImageData ReflectionMetalnessImage { get; set; }
        public ImageData ReflectionRoughnessImage { get; set; }

        public Color RefractionColor { get; set; }
        public float RefractionWeight { get; set; }
        public float RefractionIor { get; set; }
        public float RefractionRoughness { get; set; }
        public Color RefractionAbsoprtionColor { get; set; }
        public float RefractionAbsoprtionDistance { get; set; }
        public float RefractionIsThinSurface { get; set; }
        public bool RefractionCaustics { get; set; }

        public Color BackScatterColor { get; set; }
        public float BackScatterWeight { get; set; }

        public Color CoatingColor { get; set; }
        public Color CoatingTint { get; set; }
        public float CoatingWeight { get; set; }
        public float CoatingRoughness { get; set; }
        public float CoatingIor { get; set; }

        public Color EmissionColor { get; set; }
        public float EmissionWeight { get; set; }
        public float EmissionIntensity { get; set; }
        public bool EmissionColorIsDiffuse { get; set; }
        public bool EmissionIsDoubleSided { get; set; }

        public Color EdgeColor { get; set; }
        public float EdgeBias { get; set; }
        public bool EnableFlakes { get; set; }
        public float MetallicFlakeSize { get; set; }
        public float MetallicFlakeAngle { get; set; }
        public float FlakesIntensity { get; set; }

        public float ScaleU { get; set; }
        public float ScaleV { get; set; }
        public bool UseSampleSize { get; set; }
        public float SizeU { get; set; }
        public float SizeV { get; set; }

        public float SssWeight { get; set; }
        public bool SssIsMultiscatter { get; set; }
        public float SssScatterDirection { get; set; }
        public Color SssScatterColor { get; set; }
        public float SssScatterDistance { get; set; }

        public ImageData BumpImage { get; set; }
        public bool BumpIsNormal { get; set; }
        public bool BumpIsDisplacement { get; set; }
        public float BumpStrength { get; set; }

        public ImageData TransparencyImage { get; set; }
        public float Transparency { get; set; }
        public bool TransparencyIsInverted { get; set; }

        public int ToonShadingStyle { get; set; }
        public int Ramp { get; set; }
    }
}
