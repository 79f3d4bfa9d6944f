// Stand-in for the ProRender framework's shape data (LANLETRA.ProRender.Framework.Data): meshes, motion, projectors, decals and lights.
using System;
using System.Collections.Generic;
using System.Linq;
using Bunkspeed.Common.Base.Types;
using LANLETRA.ProRender.Framework.Maths;

namespace LANLETRA.ProRender.Framework.Data
{
    public enum MeshDataType
    {
        Create,
        Update,
        Instance
    }

    /// <summary>A mesh to create or update (flat position, normal and UV arrays), or an instance of the base mesh BaseId.</summary>
    public class MeshData
    {
        public MeshData(int index, int groupIndex, string id, string name, MeshDataType type, string baseId, bool isDisplaceable,
            float[] positions, float[] normals, float[] uvs, int[] indices, int materialIndex, int vertexCount, int faceCount,
            int uvComponents, object vertexColors, object userData)
        {
            Index = index;
            GroupIndex = groupIndex;
            Id = id;
            Name = name;
            Type = type;
            BaseId = baseId;
            IsDisplaceable = isDisplaceable;
            Positions = positions;
            Normals = normals;
            Uvs = uvs;
            Indices = indices;
            MaterialIndex = materialIndex;
            VertexCount = vertexCount;
            FaceCount = faceCount;
            UvComponents = uvComponents;
            VertexColors = vertexColors;
            UserData = userData;
        }

        public int Index { get; }
        public int GroupIndex { get; }
        public string Id { get; }
        public string Name { get; }
        public MeshDataType Type { get; }
        public string BaseId { get; }
        public bool IsDisplaceable { get; }
        public float[] Positions { get; }
        public float[] Normals { get; }
        public float[] Uvs { get; }
        public int[] Indices { get; }
        public int MaterialIndex { get; }
        public int VertexCount { get; }
        public int FaceCount { get; }

        /// <summary>Floats per UV in Uvs (2), or 0 when there are none.</summary>
        public int UvComponents { get; }

        public object VertexColors { get; }
        public object UserData { get; }
    }

    /// <summary>
    /// Motion over the shutter: the exposure and the transforms at its keys (none when there is no motion),
    /// plus the host's clamp transforms. Products combine key by key, like Matrix products.
    /// </summary>
    public class MotionData : ValueData
    {
        public MotionData(MotionData other)
        {
            Exposure = other.Exposure;
            Transforms = other.Transforms.Select(m => new Matrix(m)).ToList();
            ClampTransforms = other.ClampTransforms.Select(m => new Matrix(m)).ToList();
        }

        public MotionData(Matrix transform)
            : this(0, transform, null, null)
        {
        }

        /// <summary>Motion over the given exposure through the given transforms; null transforms are left out.</summary>
        public MotionData(float exposure, Matrix transform0, Matrix transform1, Matrix transform2)
        {
            Exposure = exposure;
            Transforms = new[] { transform0, transform1, transform2 }.Where(m => m != null).Select(m => new Matrix(m)).ToList();
            ClampTransforms = new List<Matrix>();
        }

        /// <summary>No motion: no exposure, no transforms.</summary>
        public static MotionData Zero => new MotionData(0, null, null, null);

        public float Exposure { get; set; }
        public List<Matrix> Transforms { get; private set; }
        public List<Matrix> ClampTransforms { get; private set; }

        /// <summary>Keeps the first count of the host's transforms as the clamp transforms.</summary>
        public void SetClampTransforms(Matrix34[] transforms, int count)
        {
            ClampTransforms = transforms.Take(count).Select(Matrix.FromViz).ToList();
        }

        /// <summary>a's motion followed by b's: the longer exposure, the transforms multiplied key by key.</summary>
        public static MotionData operator *(MotionData a, MotionData b)
        {
            var result = Zero;
            result.Exposure = Math.Max(a.Exposure, b.Exposure);
            result.Transforms = Multiply(a.Transforms, b.Transforms);
            result.ClampTransforms = Multiply(a.ClampTransforms, b.ClampTransforms);
            return result;
        }

        public static bool operator ==(MotionData a, MotionData b)
        {
            return ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b));
        }

        public static bool operator !=(MotionData a, MotionData b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        // With keys on one side only, those keys; otherwise key i of each (the last key of the shorter list standing for the rest) multiplied.
        private static List<Matrix> Multiply(List<Matrix> a, List<Matrix> b)
        {
            if (a.Count == 0 || b.Count == 0)
            {
                return a.Concat(b).Select(m => new Matrix(m)).ToList();
            }

            var count = Math.Max(a.Count, b.Count);
            return Enumerable.Range(0, count)
                .Select(i => a[Math.Min(i, a.Count - 1)] * b[Math.Min(i, b.Count - 1)])
                .ToList();
        }
    }

    /// <summary>A UV projector on a shape: the coordinate shader's projection type and the projection transform.</summary>
    public struct ProjectorData
    {
        public ProjectorData(uint projectionType, Matrix transform)
        {
            ProjectionType = projectionType;
            Transform = transform;
        }

        public uint ProjectionType { get; }
        public Matrix Transform { get; }
    }

    public enum DecalProjectionType
    {
        Planar,
        Project,
        Spherical,
        Cylindrical
    }

    public class DecalData : ValueData
    {
        public string Id { get; set; }
        public ImageData ColorImage { get; set; }
        public ImageData MaskImage { get; set; }
        public float Opacity { get; set; }
        public float Depth { get; set; }
        public MaterialData Material { get; set; }
        public DecalProjectionType ProjectionType { get; set; }
        public Matrix UvTransform { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public float PositionX { get; set; }
        public float PositionY { get; set; }
        public float PositionZ { get; set; }
        public float NormalX { get; set; }
        public float NormalY { get; set; }
        public float NormalZ { get; set; }
        public float TangentX { get; set; }
        public float TangentY { get; set; }
        public float TangentZ { get; set; }
        public float OffsetX { get; set; }
        public float OffsetY { get; set; }
        public bool MirrorX { get; set; }
        public bool MirrorY { get; set; }

        /// <summary>The shapes the decal is projected onto.</summary>
        public List<string> Targets { get; } = new List<string>();

        public void AddTarget(string target)
        {
            Targets.Add(target);
        }
    }

    public class DecalsData : ValueData
    {
        public List<DecalData> Decals { get; } = new List<DecalData>();

        public void AddDecal(DecalData decal)
        {
            Decals.Add(decal);
        }
    }

    public enum LightType
    {
        Directional,
        Sun,
        Spot,
        Sphere,
        Disc,
        Rectangle,
        Line,
        Ies
    }

    public class LightData : ValueData
    {
        public string Id { get; set; }
        public LightType Type { get; set; }
        public Matrix Transform { get; set; }
        public Color Color { get; set; }
        public float Intensity { get; set; }
        public float SpotAngleOuter { get; set; }
        public float SpotAngleInner { get; set; }
        public float Radius { get; set; }
        public Vector2 Size { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsVisible { get; set; }
        public string IesData { get; set; }
    }

    public class LightsData : ValueData
    {
        public List<LightData> Lights { get; } = new List<LightData>();

        public void AddLight(LightData light)
        {
            Lights.Add(light);
        }
    }
}
