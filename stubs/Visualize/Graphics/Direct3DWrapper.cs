// Stand-in for the Visualize host's texture operations (Bunkspeed.Common.Graphics.Direct3DWrapper).
using System;
using Bunkspeed.Common.Base.Types;

namespace Bunkspeed.Common.Graphics.Direct3DWrapper
{
    /// <summary>How a texture is applied: on or off, amplification, modulation, tiling, shift and rotation.</summary>
    public class TextureOperations
    {
        public bool EnableTexturing { get; set; } = true;
        public bool EnableAmplifyOperation { get; set; }
        public float Amplification { get; set; } = 1;
        public bool EnableTextureModulation { get; set; }
        public float TileS { get; set; } = 1;
        public float TileT { get; set; } = 1;
        public float ShiftS { get; set; }
        public float ShiftT { get; set; }

        /// <summary>Rotation of the texture in degrees.</summary>
        public float Rotation { get; set; }

        /// <summary>The UV transform: tiling (scale), then rotation, then shift (translation).</summary>
        public UvMatrix GetUvMatrix()
        {
            var angle = Rotation * Math.PI / 180;
            var cos = (float)Math.Cos(angle);
            var sin = (float)Math.Sin(angle);
            return new UvMatrix
            {
                M11 = TileS * cos,
                M12 = TileS * sin,
                M21 = -TileT * sin,
                M22 = TileT * cos,
                M31 = ShiftS,
                M32 = ShiftT
            };
        }
    }

    /// <summary>An affine UV transform in the row-vector convention: (u', v') = (u, v, 1) * M.</summary>
    public struct UvMatrix
    {
        public float M11, M12;
        public float M21, M22;
        public float M31, M32;

        /// <summary>The same transform as a 4x4 matrix, the translation in M41/M42.</summary>
        public Matrix44 ToMatrix44()
        {
            return new Matrix44
            {
                M11 = M11,
                M12 = M12,
                M21 = M21,
                M22 = M22,
                M33 = 1,
                M41 = M31,
                M42 = M32,
                M44 = 1
            };
        }
    }
}
