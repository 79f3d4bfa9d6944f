/*
 * Adapts the renderer's scene state to an IRenderTarget. A list of requested canvases (render
 * layers) is turned into a frame-buffer set stored in the shared SceneData. Each change to
 * resolution, frame buffers or toon filter settings is announced by publishing SceneDataChanged
 * through the context's event aggregator. Pixel reads go to a lazily created
 * RprVizRenderTargetBuffer, which receives the same canvas list and is refilled from this target
 * on each GetData call. Descaling and Stereo pass straight to renderer systems, toggling
 * interactive mode and the second layer.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using Bunkspeed.Common.Interfaces.Raytrace;
using System;
using System.Collections.Generic;

using FB = LANLETRA.ProRender.Framework.Data.FrameBuffersData;
using SceneData = LANLETRA.ProRender.Framework.Data.SceneData;

namespace LANLETRA.ProRender.Visualize.Api
{
    /// <summary>
    /// This RenderTarget must be supported since the SceneResolve interface only renders to this target type
    /// </summary>
    public class RprVizRenderTarget : IRenderTarget
    {
        #region Fields

        /// <summary>
        /// Canvases in the order callers index them; starts with Default so a new target renders
        /// color. SetCanvases hands this same list instance to the buffer, so the Clear/Add calls
        /// in SetSingleCanvas and SetMultiCanvases also change the list the buffer holds.
        /// </summary>
        private List<Bunkspeed.Common.Interfaces.Framework.RenderLayers> _canvases = new List<Bunkspeed.Common.Interfaces.Framework.RenderLayers>() { Bunkspeed.Common.Interfaces.Framework.RenderLayers.Default };
        /// <summary>
        /// Divisor for DescaledWidth/DescaledHeight; 1 means full resolution.
        /// </summary>
        int _descaling = 1;
        bool _stereo;
        bool _toonEnabled;
        Bunkspeed.Common.Interfaces.Framework.RenderLayers _toonBaseCanvas;
        Bunkspeed.Common.Base.Types.Color3F _toonEdgeColor;
        float _toonDetailLevel;
        /// <summary>
        /// Created on the first GetData call rather than in the constructor, which is why the
        /// canvas setters and Dispose test it for null.
        /// </summary>
        RprVizRenderTargetBuffer _buffer;
        #endregion

        #region Public Properties
        public int Width { get; private set; }
        public int Height { get; private set; }

        /// <summary>
        /// Reports at least one canvas even when the list is empty, e.g. after SetMultiCanvases
        /// received flags matching none of the layers it checks.
        /// </summary>
        public int CanvasCount { get { return Math.Max(1, _canvases.Count); } }


        /// <summary>
        /// Returns the number of layers associated with the indexed canvas
        /// </summary>
        /// <param name="canvasIndex"></param>
        /// <returns></returns>
        public int GetLayerCount(int canvasIndex)
        {
            // Ignores canvasIndex and asks the renderer's layer system, the same system Stereo
            // switches the second layer on and off in.
            return Context.Renderer.Systems.Layers.Count;
        }
        /// <summary>
        /// Fixed 8-bit RGBA LDR format, matching the 4 bytes per pixel the buffer allocates.
        /// </summary>
        public int GetComponentsPerPixel(int canvasIndex) { return 4; }
        public int GetBytesPerComponent(int canvasIndex) { return 1; }
        public PixelFormats GetPixelFormat(int canvasIndex) { return PixelFormats.Rgba32; }
        public bool IsHdr { get { return false; } }
        public IntPtr GetData(int canvasIndex, int layerIndex)
        {
            // First call only: build the buffer and give it the canvas list before any read.
            if (_buffer == null)
            {
                _buffer = new RprVizRenderTargetBuffer(Context);
                // SetSingleCanvas runs after _buffer is assigned, so it already passes the list to
                // the buffer and republishes frame buffers; SetCanvases below then repeats the
                // hand-off with the same list.
                if (_canvases.Count == 0)
                {
                    SetSingleCanvas(Bunkspeed.Common.Interfaces.Framework.RenderLayers.Default);
                }
                // With toon on, slot 0 is set back to Default so the buffer reads color output for
                // it, although Canvas(0) reports Custom11; this happens only when the buffer is
                // first created.
                if (_toonEnabled && canvasIndex == 0)
                {
                    _canvases[0] = Bunkspeed.Common.Interfaces.Framework.RenderLayers.Default;
                }
                _buffer.SetCanvases(_canvases);
            }
            // Every call refreshes the buffer from the renderer before returning, so the pointer
            // shows the latest frame data.
            _buffer.StoreFromRenderTarget(this);

            return _buffer.GetData(canvasIndex, layerIndex);
        }

        public Bunkspeed.Common.Interfaces.Framework.RenderLayers ActiveCanvas { get; set; }
        public int ActiveCanvasIndex { get; set; }
        public Bunkspeed.Common.Interfaces.Framework.RenderLayers Canvas(int canvasIndex)
        {
            // Toon overrides canvas 0 regardless of the list; other indices go straight to the
            // list indexer, which throws ArgumentOutOfRangeException when out of range.
            if (_toonEnabled && canvasIndex == 0)
            {
                return Bunkspeed.Common.Interfaces.Framework.RenderLayers.Custom11;
            }
            else if (_canvases.Count != 0)
            {
                return _canvases[canvasIndex];
            }
            else
            {
                return Bunkspeed.Common.Interfaces.Framework.RenderLayers.Default;
            }
        }
        /// <summary>
        /// Replaces all canvases with one layer. If the buffer exists it frees its pixel memory and
        /// resets its width to 0, and SceneData frame buffers are rebuilt.
        /// </summary>
        public void SetSingleCanvas(Bunkspeed.Common.Interfaces.Framework.RenderLayers renderLayer)
        {
            _canvases.Clear();
            _canvases.Add(renderLayer);
            if (_buffer != null)
            {
                _buffer.SetCanvases(_canvases);
            }
            UpdateFrameBuffers();
        }

        /// <summary>
        /// Turns a flag combination into canvases in a fixed order, whatever the bit order:
        /// Default, Alpha, Depth, Normal, ObjectUv, ObjectId, Lpe0-2, Emission, ShadowCatcher,
        /// AmbientOcclusion, Albedo. For example, Depth|Default yields [Default, Depth], so canvas
        /// 0 is color and canvas 1 depth. Flags outside this set add nothing. SceneData is updated
        /// here before the buffer, the reverse of SetSingleCanvas.
        /// </summary>
        public void SetMultiCanvases(Bunkspeed.Common.Interfaces.Framework.RenderLayers renderLayers)
        {
            _canvases.Clear();

            // Each test requires every bit of that flag to be present in renderLayers.
            if ((renderLayers & Bunkspeed.Common.Interfaces.Framework.RenderLayers.Default) == Bunkspeed.Common.Interfaces.Framework.RenderLayers.Default)
                _canvases.Add(Bunkspeed.Common.Interfaces.Framework.RenderLayers.Default);

            if ((renderLayers & Bunkspeed.Common.Interfaces.Framework.RenderLayers.Alpha) == Bunkspeed.Common.Interfaces.Framework.RenderLayers.Alpha)
                _canvases.Add(Bunkspeed.Common.Interfaces.Framework.RenderLayers.Alpha);

            if ((renderLayers & Bunkspeed.Common.Interfaces.Framework.RenderLayers.Depth) == Bunkspeed.Common.Interfaces.Framework.RenderLayers.Depth)
                _canvases.Add(Bunkspeed.Common.Interfaces.Framework.RenderLayers.Depth);

            if ((renderLayers & Bunkspeed.Common.Interfaces.Framework.RenderLayers.Normal) == Bunkspeed.Common.Interfaces.Framework.RenderLayers.Normal)
                _canvases.Add(Bunkspeed.Common.Interfaces.Framework.RenderLayers.Normal);

            if ((renderLayers & Bunkspeed.Common.Interfaces.Framework.RenderLayers.ObjectUv) == Bunkspeed.Common.Interfaces.Framework.RenderLayers.ObjectUv)
                _canvases.Add(Bunkspeed.Common.Interfaces.Framework.RenderLayers.ObjectUv);

            if ((renderLayers & Bunkspeed.Common.Interfaces.Framework.RenderLayers.ObjectId) == Bunkspeed.Common.Interfaces.Framework.RenderLayers.ObjectId)
                _canvases.Add(Bunkspeed.Common.Interfaces.Framework.RenderLayers.ObjectId);

            if ((renderLayers & Bunkspeed.Common.Interfaces.Framework.RenderLayers.Lpe0) == Bunkspeed.Common.Interfaces.Framework.RenderLayers.Lpe0)
                _canvases.Add(Bunkspeed.Common.Interfaces.Framework.RenderLayers.Lpe0);

            if ((renderLayers & Bunkspeed.Common.Interfaces.Framework.RenderLayers.Lpe1) == Bunkspeed.Common.Interfaces.Framework.RenderLayers.Lpe1)
                _canvases.Add(Bunkspeed.Common.Interfaces.Framework.RenderLayers.Lpe1);

            if ((renderLayers & Bunkspeed.Common.Interfaces.Framework.RenderLayers.Lpe2) == Bunkspeed.Common.Interfaces.Framework.RenderLayers.Lpe2)
                _canvases.Add(Bunkspeed.Common.Interfaces.Framework.RenderLayers.Lpe2);

            if ((renderLayers & Bunkspeed.Common.Interfaces.Framework.RenderLayers.Emission) == Bunkspeed.Common.Interfaces.Framework.RenderLayers.Emission)
                _canvases.Add(Bunkspeed.Common.Interfaces.Framework.RenderLayers.Emission);

            if ((renderLayers & Bunkspeed.Common.Interfaces.Framework.RenderLayers.ShadowCatcher) == Bunkspeed.Common.Interfaces.Framework.RenderLayers.ShadowCatcher)
                _canvases.Add(Bunkspeed.Common.Interfaces.Framework.RenderLayers.ShadowCatcher);

            if ((renderLayers & Bunkspeed.Common.Interfaces.Framework.RenderLayers.AmbientOcclusion) == Bunkspeed.Common.Interfaces.Framework.RenderLayers.AmbientOcclusion)
                _canvases.Add(Bunkspeed.Common.Interfaces.Framework.RenderLayers.AmbientOcclusion);

            if ((renderLayers & Bunkspeed.Common.Interfaces.Framework.RenderLayers.Albedo) == Bunkspeed.Common.Interfaces.Framework.RenderLayers.Albedo)
                _canvases.Add(Bunkspeed.Common.Interfaces.Framework.RenderLayers.Albedo);

            UpdateFrameBuffers();
            if (_buffer != null)
            {
                _buffer.SetCanvases(_canvases);
            }
        }
        public int Descaling
        {
            get => _descaling;
            // Any value above 1 puts the renderer into interactive mode; setting 1 turns it off.
            // Example: Descaling 2 with Width 1920 gives DescaledWidth 960.
            set
            {
                Renderer.Systems.Core.SetInteractive(value > 1);
                _descaling = value;
            }
        }
        public bool Stereo
        {
            get => _stereo;
            set
            {
                // Only a real change touches the renderer, so setting the same value twice never
                // calls Activate/Deactivate twice.
                if (_stereo != value)
                {
                    if (value)
                    {
                        Renderer.Systems.Layers.ActivateSecondLayer();
                    }
                    else
                    {
                        Renderer.Systems.Layers.DeactivateSecondLayer();
                    }

                    _stereo = value;
                }
            }
        }
        /// <summary>
        /// Integer division truncates: Width 1001 with Descaling 2 gives 500.
        /// </summary>
        public int DescaledWidth => Width / Descaling;
        public int DescaledHeight => Height / Descaling;

        public void SetSize(int width, int height)
        {
            // Ignores non-positive sizes, an unchanged size, and any resize while the renderer's
            // next frame is interactive. In those cases Width/Height keep their old values, so a
            // later call with the same size is tried again.
            if (width <= 0 || height <= 0 || (width == Width && height == Height) || Renderer.IsInteractiveNextFrame)
                return;

            // SceneData is updated and the change published before Width/Height are assigned, so a
            // synchronous SceneDataChanged handler reading this target's size sees the old values.
            SceneData.Resolution.Width = (uint)width;
            SceneData.Resolution.Height = (uint)height;
            Changed();
            Width = width;
            Height = height;
        }
        #endregion

        #region Toon

        public bool ToonEnabled
        {
            get => _toonEnabled;
            set
            {
                // Toon is forced off whenever the CPU device is enabled, so reading the property
                // right after setting true can return false; SceneData receives this effective
                // value.
                _toonEnabled = value && !Renderer.Context.IsDeviceEnabled((uint)RenderDevice.CPU);
                SceneData.Filters.Toon.Enabled = _toonEnabled;
                Changed();
            }
        }

        public Bunkspeed.Common.Interfaces.Framework.RenderLayers ToonBaseCanvas
        {
            get => _toonBaseCanvas;
            set
            {
                _toonBaseCanvas = value;
                // The toon filter stores the base canvas as its integer flag value.
                SceneData.Filters.Toon.RenderLayers = (int)value;
                Changed();
            }
        }

        public Bunkspeed.Common.Base.Types.Color3F ToonEdgeColor
        {
            get => _toonEdgeColor;
            set
            {
                _toonEdgeColor = value;
                SceneData.Filters.Toon.EdgeColor = value;
                Changed();
            }
        }

        public float ToonDetailLevel
        {
            get => _toonDetailLevel;
            set
            {
                _toonDetailLevel = value;
                // The detail level is truncated to an integer ramp: 2.9 becomes 2.
                SceneData.Filters.Toon.Ramp = (int)value;
                Changed();
            }
        }

        /// <summary>
        /// Each setter publishes its own change, so one call raises SceneDataChanged four times;
        /// enabled is still subject to the CPU-device check.
        /// </summary>
        public void UpdateToon(bool enabled, Bunkspeed.Common.Interfaces.Framework.RenderLayers baseCanvas, Bunkspeed.Common.Base.Types.Color3F edgeColor, float detailLevel)
        {
            ToonEnabled = enabled;
            ToonBaseCanvas = baseCanvas;
            ToonEdgeColor = edgeColor;
            ToonDetailLevel = detailLevel;
        }
        #endregion
        #region IRenderTarget
        public void DisposeTarget()
        {
            // Releases only the buffer; SceneData and the canvas list are left as they are.
            Dispose();
        }

        /// <summary>
        /// Fixed at construction; the buffer copies it on every refresh to choose which output
        /// feeds Default canvases.
        /// </summary>
        public RenderTargetType Type { get; }

        #endregion

        #region Privates

        private RprVizContext Context { get; }
        /// <summary>
        /// Read through Context on each access rather than cached.
        /// </summary>
        private RprRenderer Renderer => Context.Renderer;
        private SceneData SceneData { get; }
        private IEventAggregator Events { get; }

        #endregion

        #region Constructor
        /// <summary>
        /// Creates a render target of the given type for the given context
        /// </summary>
        public RprVizRenderTarget(RenderTargetType type, RprVizContext context)
        {
            this.Type = type;
            this.Context = context;
            SceneData = context.SceneData;
            Events = context.Events;

            // Publishes the initial Default canvas to SceneData as a Color frame buffer; an event
            // fires only if SceneData held something different.
            UpdateFrameBuffers();
        }
        #endregion

        #region Methods
        public void Dispose()
        {
            // Frees the buffer's unmanaged pixel memory if a buffer was ever created.
            if (_buffer != null)
            {
                _buffer.Dispose();
            }
        }
        /// <summary>
        /// Has no effect; canvas, toon and size state are kept.
        /// </summary>
        public void Reset()
        {

        }
        #endregion

        #region Helper methods

        /// <summary>
        /// Updates the canvases in scene data with the current list
        /// </summary>
        private void UpdateFrameBuffers()
        {
            // Maps each canvas to one frame-buffer type in list order, e.g. Default to Color,
            // ObjectUv to ObjectUV, Albedo to DiffuseAlbedo. Layers without a case here add
            // nothing.
            FB fb = new FB();
            _canvases.ForEach(c =>
            {
                switch (c)
                {
                    case Bunkspeed.Common.Interfaces.Framework.RenderLayers.Default:
                        fb.Add(FrameBufferType.Color);
                        break;

                    case Bunkspeed.Common.Interfaces.Framework.RenderLayers.Alpha:
                        fb.Add(FrameBufferType.Alpha);
                        break;

                    case Bunkspeed.Common.Interfaces.Framework.RenderLayers.Depth:
                        fb.Add(FrameBufferType.Depth);
                        break;

                    case Bunkspeed.Common.Interfaces.Framework.RenderLayers.ObjectId:
                        fb.Add(FrameBufferType.ObjectId);
                        break;

                    case Bunkspeed.Common.Interfaces.Framework.RenderLayers.Normal:
                        fb.Add(FrameBufferType.Normal);
                        break;

                    case Bunkspeed.Common.Interfaces.Framework.RenderLayers.ObjectUv:
                        fb.Add(FrameBufferType.ObjectUV);
                        break;

                    case Bunkspeed.Common.Interfaces.Framework.RenderLayers.Lpe0:
                        fb.Add(FrameBufferType.Lpe0);
                        break;

                    case Bunkspeed.Common.Interfaces.Framework.RenderLayers.Lpe1:
                        fb.Add(FrameBufferType.Lpe1);
                        break;

                    case Bunkspeed.Common.Interfaces.Framework.RenderLayers.Lpe2:
                        fb.Add(FrameBufferType.Lpe2);
                        break;

                    case Bunkspeed.Common.Interfaces.Framework.RenderLayers.Emission:
                        fb.Add(FrameBufferType.Emission);
                        break;

                    case Bunkspeed.Common.Interfaces.Framework.RenderLayers.ShadowCatcher:
                        fb.Add(FrameBufferType.ShadowCatcher);
                        break;

                    case Bunkspeed.Common.Interfaces.Framework.RenderLayers.AmbientOcclusion:
                        fb.Add(FrameBufferType.AmbientOcclusion);
                        break;

                    case Bunkspeed.Common.Interfaces.Framework.RenderLayers.Albedo:
                        fb.Add(FrameBufferType.DiffuseAlbedo);
                        break;
                }
            });
            // Relies on FB equality so that reapplying the same canvas set publishes no scene
            // change.
            if (!fb.Equals(SceneData.FrameBuffers))
            {
                SceneData.FrameBuffers = fb;
                Changed();
            }
        }

        private void Changed()
        {

            // Every setter ends here; subscribers receive the whole SceneData object rather than
            // the changed field.
            Events.Publish(new SceneDataChanged(SceneData));
        }
        #endregion
    }
}
