// Stand-in for the Visualize host's SDK value types (Bunkspeed.Common.Base.Types).
// Matrices use the host's row-vector convention: a point p maps to p * M, the translation is the last row.
using System;

namespace Bunkspeed.Common.Base.Types
{
    public struct Int2
    {
        public int x;
        public int y;

        public Int2(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public int X => x;
        public int Y => y;
    }

    public struct Int3
    {
        public int x;
        public int y;
        public int z;

        public Int3(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Float2
    {
        public float x;
        public float y;

        public Float2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Float3
    {
        public float x;
        public float y;
        public float z;

        public Float3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float Y => y;

        public static Float3 Origin => new Float3(0, 0, 0);

        public Float3 Normalize()
        {
            var length = (float)Math.Sqrt(x * x + y * y + z * z);
            return length > 0 ? new Float3(x / length, y / length, z / length) : this;
        }
    }

    public struct Color3F
    {
        public Color3F(float r, float g, float b)
        {
            R = r;
            G = g;
            B = b;
        }

        public float R { get; set; }
        public float G { get; set; }
        public float B { get; set; }

        public static Color3F White => new Color3F(1, 1, 1);

        public float Max() => Math.Max(R, Math.Max(G, B));

        public Color3F InvGamma() => new Color3F((float)Math.Pow(R, 2.2), (float)Math.Pow(G, 2.2), (float)Math.Pow(B, 2.2));
    }

    public struct Color4F
    {
        public Color4F(float r, float g, float b, float a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public float R { get; set; }
        public float G { get; set; }
        public float B { get; set; }
        public float A { get; set; }

        public static Color4F White => new Color4F(1, 1, 1, 1);

        public Color3F ToColor3F() => new Color3F(R, G, B);
    }

    /// <summary>Affine transform: 3x3 rotation and scale in rows 1-3, translation in row 4.</summary>
    public struct Matrix34
    {
        public float M11, M12, M13;
        public float M21, M22, M23;
        public float M31, M32, M33;
        public float M41, M42, M43;

        public static Matrix34 Identity => new Matrix34 { M11 = 1, M22 = 1, M33 = 1 };
    }

    public struct Matrix44
    {
        public float M11, M12, M13, M14;
        public float M21, M22, M23, M24;
        public float M31, M32, M33, M34;
        public float M41, M42, M43, M44;

        public static Matrix44 Identity => new Matrix44 { M11 = 1, M22 = 1, M33 = 1, M44 = 1 };
    }
}
