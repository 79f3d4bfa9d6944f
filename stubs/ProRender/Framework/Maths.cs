// Stand-in for the ProRender framework's maths (LANLETRA.ProRender.Framework.Maths).
// Matrices use the column-vector convention: a point p maps to M * p, the translation is column 4, and a * b
// applies b first, then a (so a world transform is parent * local). FromViz transposes the host's row-vector matrices.
using System;
using Bunkspeed.Common.Base.Types;

namespace LANLETRA.ProRender.Framework.Maths
{
    public struct Vector2
    {
        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }

        public Vector2(double x, double y)
            : this((float)x, (float)y)
        {
        }

        public float X { get; }
        public float Y { get; }

        public float Length => (float)Math.Sqrt(X * X + Y * Y);

        public static Vector2 operator -(Vector2 a, Vector2 b)
        {
            return new Vector2(a.X - b.X, a.Y - b.Y);
        }

        // Component-wise float.Equals: 0 equals -0, NaN equals NaN (the default struct Equals compares bits).
        public override bool Equals(object obj)
        {
            return obj is Vector2 && X.Equals(((Vector2)obj).X) && Y.Equals(((Vector2)obj).Y);
        }

        public override int GetHashCode()
        {
            return unchecked(X.GetHashCode() * 31 + Y.GetHashCode());
        }
    }

    public struct Vector3
    {
        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float X { get; }
        public float Y { get; }
        public float Z { get; }

        public float Length => (float)Math.Sqrt(X * X + Y * Y + Z * Z);

        /// <summary>This vector scaled to length 1; the zero vector stays zero.</summary>
        public Vector3 Normalized
        {
            get
            {
                var length = Length;
                return length > 0 ? new Vector3(X / length, Y / length, Z / length) : this;
            }
        }

        public static Vector3 Zero => new Vector3(0, 0, 0);
        public static Vector3 XAxis => new Vector3(1, 0, 0);
        public static Vector3 YAxis => new Vector3(0, 1, 0);
        public static Vector3 ZAxis => new Vector3(0, 0, 1);

        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        public static Vector3 FromViz(Float3 value)
        {
            return new Vector3(value.x, value.y, value.z);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        public static Vector3 operator -(Vector3 a)
        {
            return new Vector3(-a.X, -a.Y, -a.Z);
        }

        // Component-wise float.Equals: 0 equals -0, NaN equals NaN (the default struct Equals compares bits).
        public override bool Equals(object obj)
        {
            if (!(obj is Vector3))
            {
                return false;
            }

            var other = (Vector3)obj;
            return X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);
        }

        public override int GetHashCode()
        {
            return unchecked((X.GetHashCode() * 31 + Y.GetHashCode()) * 31 + Z.GetHashCode());
        }
    }

    /// <summary>A 4x4 matrix, column-vector convention; equal when all 16 elements are equal.</summary>
    public class Matrix
    {
        // Row-major: element (row r, column c), both from 0, is _m[r * 4 + c].
        private readonly float[] _m = new float[16];

        private Matrix(params float[] elements)
        {
            Array.Copy(elements, _m, 16);
        }

        public Matrix(Matrix other)
            : this(other._m)
        {
        }

        public static Matrix Identity => new Matrix(
            1, 0, 0, 0,
            0, 1, 0, 0,
            0, 0, 1, 0,
            0, 0, 0, 1);

        public static Matrix FromViz(Matrix34 m)
        {
            return new Matrix(
                m.M11, m.M21, m.M31, m.M41,
                m.M12, m.M22, m.M32, m.M42,
                m.M13, m.M23, m.M33, m.M43,
                0, 0, 0, 1);
        }

        public static Matrix FromViz(Matrix44 m)
        {
            return new Matrix(
                m.M11, m.M21, m.M31, m.M41,
                m.M12, m.M22, m.M32, m.M42,
                m.M13, m.M23, m.M33, m.M43,
                m.M14, m.M24, m.M34, m.M44);
        }

        /// <summary>A rotation about the X axis by the given angle in degrees (Y turns toward Z for a positive angle).</summary>
        public static Matrix RotationByXGenerate(float degrees)
        {
            var radians = degrees * Math.PI / 180.0;
            var cos = (float)Math.Cos(radians);
            var sin = (float)Math.Sin(radians);
            return new Matrix(
                1, 0, 0, 0,
                0, cos, -sin, 0,
                0, sin, cos, 0,
                0, 0, 0, 1);
        }

        /// <summary>Column 1: the image of the X axis.</summary>
        public Vector3 XBasis => TransformVector(Vector3.XAxis);

        /// <summary>Column 2: the image of the Y axis.</summary>
        public Vector3 YBasis => TransformVector(Vector3.YAxis);

        public Vector3 TransformPoint(Vector3 p)
        {
            return TransformVector(p) + GetTranslation();
        }

        public Vector3 TransformVector(Vector3 v)
        {
            return new Vector3(
                _m[0] * v.X + _m[1] * v.Y + _m[2] * v.Z,
                _m[4] * v.X + _m[5] * v.Y + _m[6] * v.Z,
                _m[8] * v.X + _m[9] * v.Y + _m[10] * v.Z);
        }

        public Vector3 GetTranslation()
        {
            return new Vector3(_m[3], _m[7], _m[11]);
        }

        public static Matrix operator *(Matrix a, Matrix b)
        {
            var result = new float[16];
            for (var r = 0; r < 4; r++)
            {
                for (var c = 0; c < 4; c++)
                {
                    float sum = 0;
                    for (var k = 0; k < 4; k++)
                    {
                        sum += a._m[r * 4 + k] * b._m[k * 4 + c];
                    }
                    result[r * 4 + c] = sum;
                }
            }
            return new Matrix(result);
        }

        public static bool operator ==(Matrix a, Matrix b)
        {
            return ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b));
        }

        public static bool operator !=(Matrix a, Matrix b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            var other = obj as Matrix;
            if (ReferenceEquals(other, null))
            {
                return false;
            }

            for (var i = 0; i < 16; i++)
            {
                if (!_m[i].Equals(other._m[i]))
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            var hash = 17;
            foreach (var element in _m)
            {
                hash = unchecked(hash * 31 + element.GetHashCode());
            }
            return hash;
        }
    }

    /// <summary>Hue in degrees [0, 360), saturation and value in [0, 1] for colours in [0, 1].</summary>
    public struct Hsv
    {
        public float h;
        public float s;
        public float v;
    }

    /// <summary>An RGBA colour of floats. The arithmetic operators and Clamp act on R, G, B and keep alpha.</summary>
    public struct Color
    {
        public Color(float r, float g, float b, float a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public float R { get; }
        public float G { get; }
        public float B { get; }
        public float A { get; }

        public static Color Black => new Color(0, 0, 0, 1);
        public static Color White => new Color(1, 1, 1, 1);

        public static Color FromViz(Color3F color)
        {
            return new Color(color.R, color.G, color.B, 1);
        }

        public static Color FromViz(Color4F color)
        {
            return new Color(color.R, color.G, color.B, color.A);
        }

        /// <summary>
        /// The colour of a black body at the given temperature in kelvin (Tanner Helland's fit of the
        /// blackbody curve, good from 1000 K to 40000 K), components in [0, 1], alpha 1.
        /// </summary>
        public static Color FromKelvin(float kelvin)
        {
            var t = kelvin / 100.0;
            double r, g, b;

            if (t <= 66)
            {
                r = 255;
                g = 99.4708025861 * Math.Log(t) - 161.1195681661;
            }
            else
            {
                r = 329.698727446 * Math.Pow(t - 60, -0.1332047592);
                g = 288.1221695283 * Math.Pow(t - 60, -0.0755148492);
            }

            if (t >= 66)
            {
                b = 255;
            }
            else if (t <= 19)
            {
                b = 0;
            }
            else
            {
                b = 138.5177312231 * Math.Log(t - 10) - 305.0447927307;
            }

            return new Color(ToUnit(r), ToUnit(g), ToUnit(b), 1);
        }

        /// <summary>a + (b - a) * t, on all four components.</summary>
        public static Color Lerp(Color a, Color b, float t)
        {
            return new Color(
                Maths.Lerp(a.R, b.R, t),
                Maths.Lerp(a.G, b.G, t),
                Maths.Lerp(a.B, b.B, t),
                Maths.Lerp(a.A, b.A, t));
        }

        /// <summary>R, G and B raised to the power gamma; alpha kept.</summary>
        public Color InvertGamma(float gamma = 2.2f)
        {
            return new Color((float)Math.Pow(R, gamma), (float)Math.Pow(G, gamma), (float)Math.Pow(B, gamma), A);
        }

        public float Max()
        {
            return Math.Max(R, Math.Max(G, B));
        }

        public Hsv ToHsv()
        {
            var max = Max();
            var min = Math.Min(R, Math.Min(G, B));
            var delta = max - min;

            float hue = 0;
            if (delta > 0)
            {
                if (max == R)
                {
                    hue = 60 * (((G - B) / delta) % 6);
                }
                else if (max == G)
                {
                    hue = 60 * ((B - R) / delta + 2);
                }
                else
                {
                    hue = 60 * ((R - G) / delta + 4);
                }

                if (hue < 0)
                {
                    hue += 360;
                }
            }

            return new Hsv { h = hue, s = max > 0 ? delta / max : 0, v = max };
        }

        public Color Clamp(float min, float max)
        {
            return new Color(Maths.Clamp(R, min, max), Maths.Clamp(G, min, max), Maths.Clamp(B, min, max), A);
        }

        public static Color operator *(Color c, float f)
        {
            return new Color(c.R * f, c.G * f, c.B * f, c.A);
        }

        public static Color operator /(Color c, float f)
        {
            return new Color(c.R / f, c.G / f, c.B / f, c.A);
        }

        public static Color operator -(float f, Color c)
        {
            return new Color(f - c.R, f - c.G, f - c.B, c.A);
        }

        // Component-wise float.Equals: 0 equals -0, NaN equals NaN (the default struct Equals compares bits).
        public override bool Equals(object obj)
        {
            if (!(obj is Color))
            {
                return false;
            }

            var other = (Color)obj;
            return R.Equals(other.R) && G.Equals(other.G) && B.Equals(other.B) && A.Equals(other.A);
        }

        public override int GetHashCode()
        {
            return unchecked(((R.GetHashCode() * 31 + G.GetHashCode()) * 31 + B.GetHashCode()) * 31 + A.GetHashCode());
        }

        private static float ToUnit(double value)
        {
            return (float)(Math.Max(0, Math.Min(255, value)) / 255);
        }
    }

    /// <summary>A plane through a point with a normal; equal when point and normal are equal.</summary>
    public class Plane
    {
        public Plane(Vector3 point, Vector3 normal)
        {
            Point = point;
            Normal = normal;
        }

        public Vector3 Point { get; }
        public Vector3 Normal { get; }

        public override bool Equals(object obj)
        {
            var other = obj as Plane;
            return other != null && Point.Equals(other.Point) && Normal.Equals(other.Normal);
        }

        public override int GetHashCode()
        {
            return unchecked(Point.GetHashCode() * 31 + Normal.GetHashCode());
        }
    }

    public struct Point2
    {
        public Point2(int x, int y)
        {
            X = x;
            Y = y;
        }

        public int X { get; }
        public int Y { get; }
    }

    /// <summary>A pixel rectangle from Min to Max, both inclusive: Size = Max - Min + 1.</summary>
    public struct Rect2
    {
        public Rect2(Point2 min, Point2 max)
        {
            Min = min;
            Max = max;
        }

        public Point2 Min { get; }
        public Point2 Max { get; }

        public Point2 Size => new Point2(Max.X - Min.X + 1, Max.Y - Min.Y + 1);
    }

    public static class Maths
    {
        // Height of the 35 mm film frame (24 mm), in metres like the host camera's focal length.
        private const float FilmHeight = 0.024f;

        /// <summary>
        /// The horizontal shift, in pixels, of each eye's off-axis frustum that brings the two views together
        /// at the focus distance: eye separation / 2 over the half-width of the view at that distance, times width / 2.
        /// </summary>
        /// <param name="width">Image width in pixels.</param>
        /// <param name="eyeSeparation">Distance between the eyes, in scene units.</param>
        /// <param name="focusDistance">Distance of the zero-parallax plane, in scene units.</param>
        /// <param name="fov">Horizontal field of view in radians.</param>
        public static float CalculateStereoOffAxisShift(int width, float eyeSeparation, float focusDistance, float fov)
        {
            var halfViewWidth = focusDistance * (float)Math.Tan(fov / 2);
            return eyeSeparation / 2 / halfViewWidth * width / 2;
        }

        /// <summary>
        /// The horizontal field of view in radians of a lens of the given focal length (metres) on a 35 mm film
        /// frame 24 mm high and aspect times as wide.
        /// </summary>
        public static float GetHorizontalFovFromFocalLength(float focalLength, float aspect)
        {
            return 2 * (float)Math.Atan(FilmHeight * aspect / (2 * focalLength));
        }

        public static float ToDegrees(float radians)
        {
            return radians * 180f / (float)Math.PI;
        }

        public static float Clamp(float value, float min, float max)
        {
            return Math.Max(min, Math.Min(max, value));
        }

        public static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * t;
        }
    }
}
