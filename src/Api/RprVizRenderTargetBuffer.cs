/*
 * Holds 8-bit RGBA copies of renderer output in unmanaged memory, one block per canvas and layer,
 * and hands out raw pointers to them. StoreFromRenderTarget fills them: inside the renderer's
 * layer acquisition and under _lock, it reads for each layer and canvas a frame (a color output,
 * the "depth" composite, or the AOV matching the canvas). It resizes the blocks to the frame's
 * resolution and converts the frame's tile into them with rows mirrored. GetData takes the same
 * lock to read. SetCanvases must run first to create the frame and pointer arrays, and the
 * constructor calls it; SetSize then allocates the real memory.
 */
using LANLETRA.ProRender.CADKit.Utilities;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Engine.FrameBuffers;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Maths;
using Bunkspeed.Common.Interfaces.Raytrace;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace LANLETRA.ProRender.Visualize.Api
{
    /// <summary>
    /// This RenderTarget must be supported since the SceneResolve interface only renders to this target type
    /// </summary>
    public class RprVizRenderTargetBuffer : IRenderTargetBuffer
    {
        #region Fields       

        /// <summary>
        /// Set only through SetCanvases; _frame and _data are sized to its Count at that moment.
        /// </summary>
        private List<Bunkspeed.Common.Interfaces.Framework.RenderLayers> _canvases;

        /// <summary>
        /// Kept at least 1 and mirrors the renderer's layer count from the last resize.
        /// </summary>
        private int _layerCount = 1;

        /// <summary>
        /// Reset to 0 by SetCanvases, which makes the next StoreFromRenderTarget call SetSize.
        /// </summary>
        public int _width;
        public int _height;
        private int _bytesPerPixel;

        /// <summary>
        /// _data[canvas][layer] points to _width*_height*4 bytes from AllocHGlobal. After
        /// SetCanvases each canvas has a single IntPtr.Zero slot until SetSize runs.
        /// </summary>
        private IntPtr[][] _data;          // an array of layers, each layer being an array of planes        
        /// <summary>
        /// One frame per canvas, reused for every layer; its Pixels array is passed by ref so
        /// renderer reads can refill it.
        /// </summary>
        private RprFrameBufferData128[] _frame;

        /// <summary>
        /// Shared by the store callback, GetData and Dispose, so readers never see _data while it
        /// is being replaced.
        /// </summary>
        private object _lock = new object();

        #endregion

        #region Public Properties
        public int Width { get { return _width; } }
        public int Height { get { return _height; } }

        /// <summary>
        /// Return the number of canvases in the buffer
        /// </summary>
        public int CanvasCount { get { return Math.Max(1, _canvases.Count); } }

        /// <summary>
        /// Returns true if image contains linear HDR Data, and false if it is LDR normalized.
        /// </summary>
        public bool IsHdr { get { return false; } }

        /// <summary>
        /// Return the number of layers in the render target types.  A Layer is a stack of images
        /// all of the same resolution and pixel format that can be blended together using
        /// Offset, Scale, and alpha masks.
        /// </summary>
        /// <returns></returns>
        public int GetLayerCount(int canvasIndex)
        {
            return _layerCount;
        }
        /// <summary>
        /// Retrieve the components per pixel of the selected render target
        /// </summary>
        /// <param name="canvasIndex"></param>
        /// <returns></returns>
        public int GetComponentsPerPixel(int canvasIndex) { return 4; }
        /// <summary>
        /// Retrieve the bytes per component of the selected render target
        /// </summary>
        /// <param name="canvasIndex"></param>
        /// <returns></returns>
        public int GetBytesPerComponent(int canvasIndex) { return 1; }
        /// <summary>
        /// returns Rgba
        /// </summary>
        /// <param name="canvasIndex"></param>
        /// <returns></returns>
        public PixelFormats GetPixelFormat(int canvasIndex) { return PixelFormats.Rgba32; }

        /// <summary>
        /// This function gets the pixel data from the producer render target
        /// </summary>
        /// <param name="canvasIndex">Index of canvas</param>
        /// <param name="layerIndex">0-based layer number</param>
        /// <returns></returns>
        public IntPtr GetData(int canvasIndex, int layerIndex)
        {
            lock (_lock)
            {
                // Clamps the layer into [0, _layerCount-1]: index 3 with 2 layers reads layer 1.
                // canvasIndex is not clamped, and the pointer is IntPtr.Zero if no memory has been
                // allocated yet.
                layerIndex = Math.Max(0, Math.Min(layerIndex, _layerCount - 1)); // make it safe
                return _data[canvasIndex][layerIndex];
            }
        }

        /// <summary>
        /// Updates this target and its layers with the given RenderTarget
        /// </summary>
        /// <param name="renderTarget"></param>
        public void StoreFromRenderTarget(IRenderTarget renderTarget)
        {
            // Copied on each refresh because GetColorData switches on Type.
            this.Type = (renderTarget as RprVizRenderTarget).Type;
            // All work runs inside the callback, which receives the renderer's current per-layer
            // frame buffers.
            Context.Renderer.Systems.Layers.Acquire(layers =>
            {
                lock (_lock)
                {
                    // Zero renderer layers still count as one so _data keeps a slot, though the
                    // loops below then run zero times.
                    int newLayerCount = Math.Max(1, layers.Count);
                    // Allocates on first use (width 0 after SetCanvases) or when the layer count
                    // changes. It uses the target's size here, and the frame's real resolution
                    // corrects it once a valid frame arrives.
                    if (Width == 0 || _height == 0 || _bytesPerPixel == 0 || _layerCount != newLayerCount)
                    {
                        SetSize(renderTarget.Width, renderTarget.Height, newLayerCount);
                    }
                    for (int layer = 0; layer < layers.Count; layer++)
                    {
                        for (int canvas = 0; canvas < _canvases.Count; canvas++)
                        {
                            RprFrameBuffers frameBuffers = layers[layer];
                            if (_canvases[canvas] == Bunkspeed.Common.Interfaces.Framework.RenderLayers.Default)
                            {
                                GetColorData(canvas, frameBuffers);
                                // Copies only when the renderer returned a valid frame and memory
                                // exists. SetSize does nothing if resolution and layer count
                                // match; otherwise it replaces every block of every canvas.
                                if (_frame[canvas].IsValid && _data[canvas][layer] != IntPtr.Zero)
                                {
                                    SetSize(frameBuffers.Resolution.X, frameBuffers.Resolution.Y, newLayerCount);
                                    PopulateColor(canvas, layer, frameBuffers.Tile);

                                    // Alpha is merged into the color canvas's fourth byte, except
                                    // for Lpe and Alpha targets, and only when the layer has an
                                    // Alpha AOV. GetAlphaData replaces _frame[canvas], so this
                                    // runs after color has already been copied.
                                    if (Type != RenderTargetType.Lpe && Type != RenderTargetType.Alpha && frameBuffers.HasAOV(Aov.Alpha))
                                    {
                                        GetAlphaData(canvas, frameBuffers);
                                        if (_frame[canvas] != null && _frame[canvas].IsValid)
                                        {
                                            // Without this step PopulateColor32 leaves every alpha
                                            // byte at 255.
                                            PopulateAlpha32(canvas, layer, frameBuffers.Tile);
                                        }
                                    }
                                }
                            }
                            else if (_canvases[canvas] == Bunkspeed.Common.Interfaces.Framework.RenderLayers.Depth)
                            {
                                // Depth canvases read the "depth" composite rather than the Depth
                                // AOV; Default and Depth are handled above, so their cases in the
                                // switch below are not reached from here.
                                _frame[canvas] = frameBuffers.GetCompositeData128("depth", ref _frame[canvas].Pixels);
                                if (_frame[canvas].IsValid && _data[canvas][layer] != IntPtr.Zero)
                                {
                                    SetSize(frameBuffers.Resolution.X, frameBuffers.Resolution.Y, newLayerCount);
                                    PopulateColor(canvas, layer, frameBuffers.Tile);
                                }

                            }
                            else
                            {
                                // Color is the fallback for a canvas layer without a case below.
                                Aov aov = Aov.Color;
                                switch (_canvases[canvas])
                                {
                                    case Bunkspeed.Common.Interfaces.Framework.RenderLayers.Default:
                                        aov = Aov.Color;
                                        break;

                                    case Bunkspeed.Common.Interfaces.Framework.RenderLayers.Alpha:
                                        aov = Aov.Alpha;
                                        break;

                                    case Bunkspeed.Common.Interfaces.Framework.RenderLayers.ObjectId:
                                        aov = Aov.ObjectID;
                                        break;

                                    case Bunkspeed.Common.Interfaces.Framework.RenderLayers.Depth:
                                        aov = Aov.Depth;
                                        break;

                                    case Bunkspeed.Common.Interfaces.Framework.RenderLayers.Normal:
                                        aov = Aov.CameraNormal;
                                        break;

                                    case Bunkspeed.Common.Interfaces.Framework.RenderLayers.ObjectUv:
                                        aov = Aov.Uv;
                                        break;

                                    case Bunkspeed.Common.Interfaces.Framework.RenderLayers.Lpe0:
                                        aov = Aov.Lpe0;
                                        break;

                                    case Bunkspeed.Common.Interfaces.Framework.RenderLayers.Lpe1:
                                        aov = Aov.Lpe1;
                                        break;

                                    case Bunkspeed.Common.Interfaces.Framework.RenderLayers.Lpe2:
                                        aov = Aov.Lpe2;
                                        break;

                                    case Bunkspeed.Common.Interfaces.Framework.RenderLayers.Emission:
                                        aov = Aov.Emission;
                                        break;

                                    case Bunkspeed.Common.Interfaces.Framework.RenderLayers.ShadowCatcher:
                                        aov = Aov.ShadowCatcher;
                                        break;

                                    case Bunkspeed.Common.Interfaces.Framework.RenderLayers.AmbientOcclusion:
                                        aov = Aov.AmbientOcclusion;
                                        break;

                                    case Bunkspeed.Common.Interfaces.Framework.RenderLayers.Albedo:
                                        aov = Aov.DiffuseAlbedo;
                                        break;
                                }
                                // If the layer lacks this AOV, _frame[canvas] keeps whatever it
                                // held before this call.
                                GetAOVData(canvas, aov, frameBuffers);
                                if (_frame[canvas].IsValid && _data[canvas][layer] != IntPtr.Zero)
                                {
                                    SetSize(frameBuffers.Resolution.X, frameBuffers.Resolution.Y, newLayerCount);
                                    PopulateColor(canvas, layer, frameBuffers.Tile);
                                }

                            }
                        }
                    }
                }
            });
        }

        public void SetCanvases(List<Bunkspeed.Common.Interfaces.Framework.RenderLayers> canvases)
        {
            // Drops all unmanaged blocks and frames before rebuilding for the new count; _width =
            // 0 forces reallocation on the next store.
            FreeBuffer();
            _width = 0;
            if (_frame != null)
            {
                for (int i = 0; i < _frame.Length; i++)
                {
                    if (_frame[i] != null)
                    {
                        _frame[i].Dispose();
                        _frame[i] = null;
                    }
                }
                _frame = null;
            }
            _canvases = canvases;
            // Empty frames give the ref Pixels arguments an object to read from on the first
            // renderer call.
            _frame = new RprFrameBufferData128[canvases.Count];
            for (int i = 0; i < _frame.Length; i++)
            {
                _frame[i] = new RprFrameBufferData128();
            }
            // One zero slot per canvas; SetSize takes the canvas count from _data.Length, so this
            // array must exist before it runs.
            _data = new IntPtr[canvases.Count][];
            for (int i = 0; i < _data.Length; i++)
            {
                _data[i] = new IntPtr[1];
                _data[i][0] = IntPtr.Zero;
            }
        }

        #endregion

        #region Privates

        private RenderTargetType Type { get; set; }
        private RprVizContext Context { get; }

        #endregion

        #region Constructor
        /// <summary>
        /// Creates a buffer with a single default canvas for the given context
        /// </summary>
        public RprVizRenderTargetBuffer(RprVizContext context)
        {
            // Starts with a single Default canvas so the arrays exist before the owning target
            // calls SetCanvases.
            this.Context = context;
            List<Bunkspeed.Common.Interfaces.Framework.RenderLayers> list = new List<Bunkspeed.Common.Interfaces.Framework.RenderLayers>();
            list.Add(Bunkspeed.Common.Interfaces.Framework.RenderLayers.Default);
            SetCanvases(list);
        }
        #endregion

        #region Methods
        public void Dispose()
        {
            // Under the lock, frees all blocks and frames; afterwards _data and _frame are null.
            lock (_lock)
            {
                FreeBuffer();
                if (_frame != null)
                {
                    for (int i = 0; i < _frame.Length; i++)
                    {
                        if (_frame[i] != null)
                        {
                            _frame[i].Dispose();
                            _frame[i] = null;
                        }
                    }
                    _frame = null;
                }
            }
        }
        #endregion

        #region Misc
        private void GetAOVData(int canvas, Aov aov, RprFrameBuffers frameBuffers)
        {
            // When the layer lacks the AOV, the frame is left untouched.
            if (frameBuffers.HasAOV(aov))
            {
                _frame[canvas] = frameBuffers.GetAovData128(aov, ref _frame[canvas].Pixels);
            }
        }
        #endregion
        #region Helper methods

        private void GetColorData(int canvas, RprFrameBuffers frameBuffers)
        {
            // Color and Lpe targets prefer the "output" composite and fall back to the Color AOV.
            // Alpha reads alpha, PrimaryAlbedo reads the diffuse albedo AOV, and Depth reads the
            // "depth" composite. Any other Type leaves the frame unchanged.
            switch (Type)
            {
                case RenderTargetType.Color:
                case RenderTargetType.Lpe:
                    if (frameBuffers.HasComposite("output"))
                    {
                        _frame[canvas] = frameBuffers.GetCompositeData128("output", ref _frame[canvas].Pixels);
                    }
                    else
                    {
                        _frame[canvas] = frameBuffers.GetAovData128(Aov.Color, ref _frame[canvas].Pixels);
                    }
                    break;

                case RenderTargetType.Alpha:
                    GetAlphaData(canvas, frameBuffers);
                    break;

                case RenderTargetType.PrimaryAlbedo:
                    _frame[canvas] = frameBuffers.GetAovData128(Aov.DiffuseAlbedo, ref _frame[canvas].Pixels);
                    break;

                case RenderTargetType.Depth:
                    _frame[canvas] = frameBuffers.GetCompositeData128("depth", ref _frame[canvas].Pixels);
                    break;
            }
        }

        private void GetAlphaData(int canvas, RprFrameBuffers frameBuffers)
        {
            // Prefers the "alpha" composite over the Alpha AOV.
            if (frameBuffers.HasComposite("alpha"))
            {
                _frame[canvas] = frameBuffers.GetCompositeData128("alpha", ref _frame[canvas].Pixels);
            }
            else
            {
                _frame[canvas] = frameBuffers.GetAovData128(Aov.Alpha, ref _frame[canvas].Pixels);
            }
        }
        private void PopulateColor(int canvas, int layerIndex, Rect2 tile)
        {

            // Conversion always goes to the 8-bit layout.
            PopulateColor32(canvas, layerIndex, tile);
        }
        private void PopulateColor128(int canvas, int layerIndex, Rect2 tile)
        {
            var pixels = _frame[canvas].Pixels;
            int startY = tile.Min.Y;
            int endY = tile.Max.Y;
            int startX = tile.Min.X;
            int stride = tile.Size.X * 4;
            int bpp = 16;
            long tilePixelCount = tile.Size.Y * tile.Size.X;
            long tileByteCount = tilePixelCount * bpp;
            long bufferByteCount = _width * _height * bpp;
            if (pixels.Length >= tilePixelCount && bufferByteCount >= tileByteCount)
            {
                for (int y = startY; y <= endY; y++)
                {
                    IntPtr row = IntPtr.Add(_data[canvas][layerIndex], (startY + endY - y) * (_width * bpp) + (startX * bpp));
                    Marshal.Copy(pixels, (y - startY) * stride, row, stride);
                }
            }
        }

        /// <summary>
        /// Reads four components per tile pixel and writes them at absolute column x (byte offset
        /// x*4) of the target row. Tile row y goes to row startY+endY-y, mirroring rows within the
        /// tile's span: with Min.Y 0 and Max.Y 479, row 0 lands in row 479. Max.X and Max.Y are
        /// inclusive.
        /// </summary>
        private unsafe void PopulateColor32(int canvas, int layerIndex, Rect2 tile)
        {
            var pixels = _frame[canvas].Pixels;
            int startY = tile.Min.Y;
            int endY = tile.Max.Y;
            int startX = tile.Min.X;
            int endX = tile.Max.X;
            int stride = tile.Size.X * 4;
            int targetStride = _width * 4;
            long tilePixelCount = tile.Size.Y * tile.Size.X;
            long bufferPixelCount = _width * _height;
            byte* layer;
            // Skips the whole copy when either the frame's pixel array or the buffer is smaller
            // than the tile's pixel count.
            if (pixels.Length >= tilePixelCount && bufferPixelCount >= tilePixelCount)
            {
                layer = (byte*)_data[canvas][layerIndex].ToPointer();
                // Rows do not overlap, so each Parallel.For iteration writes its own row without
                // extra locking; the caller already holds _lock.
                Parallel.For(startY, endY + 1, y =>
                {


                    byte* targetRow = layer + (startY + endY - y) * targetStride;
                    int tileRowStart = (y - startY) * stride;
                    for (int x = startX; x <= endX; x++)
                    {
                        int tileIndex = tileRowStart + (x - startX) * 4;
                        int targetIndex = x << 2;
                        // Each component is scaled by 255, capped at 255 and truncated: 0.5 gives
                        // 127, and 1.7 gives 255. Alpha is set to opaque.
                        targetRow[targetIndex] = (byte)Math.Min(255f, pixels[tileIndex] * 255.0f);
                        targetRow[targetIndex + 1] = (byte)Math.Min(255f, pixels[tileIndex + 1] * 255.0f);
                        targetRow[targetIndex + 2] = (byte)Math.Min(255f, pixels[tileIndex + 2] * 255.0f);
                        targetRow[targetIndex + 3] = 255;
                    }

                });
            }
        }
        /// <summary>
        /// Writes only byte 3 of each pixel, taking the first component of the alpha frame and
        /// using the same row mirroring and column placement as PopulateColor32, whose color bytes
        /// it keeps.
        /// </summary>
        private unsafe void PopulateAlpha32(int canvas, int layerIndex, Rect2 tile)
        {

            var pixels = _frame[canvas].Pixels;
            int startY = tile.Min.Y;
            int endY = tile.Max.Y;
            int startX = tile.Min.X;
            int endX = tile.Max.X;
            int stride = tile.Size.X * 4;
            int targetStride = _width * 4;
            void* layer = _data[canvas][layerIndex].ToPointer();
            Parallel.For(startY, endY + 1, y =>
            {

                byte* targetRow = (byte*)layer + (startY + endY - y) * targetStride;
                int tileRowStart = (y - startY) * stride;
                for (int x = startX; x <= endX; x++)
                {
                    int tileIndex = tileRowStart + (x - startX) * 4;
                    int targetIndex = x << 2;
                    targetRow[targetIndex + 3] = (byte)Math.Min(255f, pixels[tileIndex] * 255.0f);
                }
            });
        }
        /// <summary>
        /// This method clears and recreates the buffers with the requested size and layer count
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="layerCount"></param>
        private void SetSize(int width, int height, int layerCount)
        {
            // Always 4 * 1 = 4 bytes per pixel.
            int bytesPerPixel = GetComponentsPerPixel(0) * GetBytesPerComponent(0);
            // Returns early when nothing changed, so the repeated calls in StoreFromRenderTarget
            // cost little.
            if (width == _width && height == _height && bytesPerPixel == _bytesPerPixel && _layerCount == layerCount)
                return;

            // The canvas count comes from the current _data, so SetCanvases must have run; all
            // earlier pixel contents are lost.
            int canvasCount = _data.Length;
            FreeBuffer();
            _width = width;
            _height = height;
            _bytesPerPixel = bytesPerPixel;
            _layerCount = layerCount;
            _data = new IntPtr[canvasCount][];
            for (int cn = 0; cn < canvasCount; cn++)
            {
                _data[cn] = new IntPtr[_layerCount];
                for (int ln = 0; ln < _layerCount; ln++)
                {
                    // Each block holds width*height*4 bytes, e.g. 1920x1080 gives 8,294,400 bytes;
                    // AllocHGlobal does not zero it.
                    _data[cn][ln] = Marshal.AllocHGlobal(_width * _height * _bytesPerPixel);
                }
            }
        }

        private void WriteToFile(int canvas, int layerIndex, string path, ImageFormat format, bool fullRenderTarget)
        {
            ImageFormatInfo info = new ImageFormatsInfo().GetFormatInfo(format);
            var dir = System.IO.Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            path = System.IO.Path.ChangeExtension(path, info.Extension);

            var imgUtil = new ImageFileUtilities();
            var img = fullRenderTarget ?
                BitmapSource.Create(_width, _height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, _data[canvas][layerIndex], _width * _height * 4, _width * 4) :
                imgUtil.CreateBitmapSource(_frame[canvas], info);
            imgUtil.WriteBitmapSource(img, path, info);
        }

        /// <summary>
        /// This removes any already allocated buffer 
        /// </summary>
        private void FreeBuffer()
        {
            // Frees each non-zero block and clears its slot, then nulls _data; SetCanvases or
            // SetSize must rebuild _data before GetData indexes it.
            if (_data != null)
            {
                for (int c = 0; c < _data.Length; c++)
                {
                    for (int l = 0; l < _data[c].Length; l++)
                    {
                        if (_data[c][l] != IntPtr.Zero)
                        {
                            Marshal.FreeHGlobal(_data[c][l]);
                        }
                        _data[c][l] = IntPtr.Zero;
                    }
                }
                _data = null;
            }
        }
        #endregion
    }
}
