// Stand-in for the ProRender engine's frame buffers (LANLETRA.ProRender.Engine.FrameBuffers): one layer's frame at the
// scene's resolution, holding what the last pass drew (colour: the background, alpha: 1, every other AOV: 0).
using System;
using System.Collections.Generic;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Maths;

namespace LANLETRA.ProRender.Engine.FrameBuffers
{
    public class RprFrameBufferData128 : IDisposable
    {
        // RGBA floats, row after row.
        public float[] Pixels;

        public int Width { get; internal set; }
        public int Height { get; internal set; }
        public bool IsValid { get; internal set; }

        public void Dispose()
        {
            Pixels = null;
            IsValid = false;
        }
    }

    public class RprFrameBuffers
    {
        // The frame buffer type of each AOV (ObjectGroupId has none).
        private static readonly Dictionary<Aov, FrameBufferType> AovTypes = new Dictionary<Aov, FrameBufferType>
        {
            { Aov.Color, FrameBufferType.Color },
            { Aov.Alpha, FrameBufferType.Alpha },
            { Aov.Depth, FrameBufferType.Depth },
            { Aov.ObjectID, FrameBufferType.ObjectId },
            { Aov.CameraNormal, FrameBufferType.Normal },
            { Aov.Uv, FrameBufferType.ObjectUV },
            { Aov.Lpe0, FrameBufferType.Lpe0 },
            { Aov.Lpe1, FrameBufferType.Lpe1 },
            { Aov.Lpe2, FrameBufferType.Lpe2 },
            { Aov.Emission, FrameBufferType.Emission },
            { Aov.ShadowCatcher, FrameBufferType.ShadowCatcher },
            { Aov.AmbientOcclusion, FrameBufferType.AmbientOcclusion },
            { Aov.DiffuseAlbedo, FrameBufferType.DiffuseAlbedo }
        };

        private readonly RprRenderer _renderer;
        private bool _drawn;
        private float _r;
        private float _g;
        private float _b;

        internal RprFrameBuffers(RprRenderer renderer)
        {
            _renderer = renderer;
        }

        public Point2 Resolution { get; private set; }

        // The whole frame, Max inclusive.
        public Rect2 Tile => new Rect2(new Point2(0, 0), new Point2(Resolution.X - 1, Resolution.Y - 1));

        public bool HasAOV(Aov aov)
        {
            FrameBufferType type;
            return AovTypes.TryGetValue(aov, out type) && IsListed(type);
        }

        // A composite is named after its frame buffer type ("alpha", "depth"...).
        public bool HasComposite(string name)
        {
            FrameBufferType type;
            return Enum.TryParse(name, true, out type) && IsListed(type);
        }

        public RprFrameBufferData128 GetAovData128(Aov aov, ref float[] pixels)
        {
            FrameBufferType type;
            bool has = AovTypes.TryGetValue(aov, out type) && IsListed(type);
            return Read(has, type, ref pixels);
        }

        public RprFrameBufferData128 GetCompositeData128(string name, ref float[] pixels)
        {
            FrameBufferType type;
            bool has = Enum.TryParse(name, true, out type) && IsListed(type);
            return Read(has, type, ref pixels);
        }

        // A new resolution empties the frame until the next pass.
        internal void Resize(SceneData scene)
        {
            var resolution = new Point2((int)scene.Resolution.Width, (int)scene.Resolution.Height);
            if (resolution.X != Resolution.X || resolution.Y != Resolution.Y)
            {
                Resolution = resolution;
                _drawn = false;
            }
        }

        internal void Draw(SceneData scene, float r, float g, float b)
        {
            Resize(scene);
            _r = r;
            _g = g;
            _b = b;
            _drawn = true;
        }

        // Fills the array (reused when its size fits) with the frame buffer of that type.
        private RprFrameBufferData128 Read(bool has, FrameBufferType type, ref float[] pixels)
        {
            int width = Resolution.X;
            int height = Resolution.Y;
            if (!has || width <= 0 || height <= 0)
            {
                return new RprFrameBufferData128 { Pixels = pixels };
            }

            int length = width * height * 4;
            if (pixels == null || pixels.Length != length)
            {
                pixels = new float[length];
            }

            float r = 0, g = 0, b = 0, a = 0;
            if (_drawn)
            {
                switch (type)
                {
                    case FrameBufferType.Color:
                    case FrameBufferType.Denoised:
                        r = _r;
                        g = _g;
                        b = _b;
                        a = 1;
                        break;

                    case FrameBufferType.Alpha:
                        r = g = b = a = 1;
                        break;
                }
            }
            for (int i = 0; i < length; i += 4)
            {
                pixels[i] = r;
                pixels[i + 1] = g;
                pixels[i + 2] = b;
                pixels[i + 3] = a;
            }
            return new RprFrameBufferData128 { Pixels = pixels, Width = width, Height = height, IsValid = true };
        }

        private bool IsListed(FrameBufferType type)
        {
            var frameBuffers = _renderer.Scene?.FrameBuffers;
            return frameBuffers != null && frameBuffers.Contains(type);
        }
    }
}
