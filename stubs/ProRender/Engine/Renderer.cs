// Stand-in for the ProRender engine's renderer (LANLETRA.ProRender.Engine.Core): it traces no rays; each pass
// fills the frame buffers with the background colour that the plug-in sent and publishes the iteration events.
using System;
using System.Collections.Generic;
using System.Threading;
using LANLETRA.ProRender.Framework.Config;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;

namespace LANLETRA.ProRender.Engine.Core
{
    public enum RprContextStatus
    {
        Ok,
        ErrorOutOfMemory
    }

    public class RprContext
    {
        private static long _lastPtr;
        private readonly uint _deviceFlags;

        internal RprContext(RendererConfig config)
        {
            _deviceFlags = config.DeviceFlags;
            IsHybrid = config.RenderingSystem == RenderingSystem.Hybrid;
            Ptr = new IntPtr(Interlocked.Increment(ref _lastPtr));
        }

        public RprContextStatus Status { get; } = RprContextStatus.Ok;

        public bool IsHybrid { get; }

        public IntPtr Ptr { get; }

        public bool IsDeviceEnabled(uint flag)
        {
            return (_deviceFlags & flag) != 0;
        }
    }

    public static class RprInteractiveController
    {
        public enum Mode
        {
            FastInteractive
        }
    }

    public class RenderIterationStarted
    {
        public RenderIterationStarted(RprRenderer renderer)
        {
            Renderer = renderer;
        }

        public RprRenderer Renderer { get; }
    }

    public class RenderIterationComplete
    {
        public RenderIterationComplete(float progress)
        {
            Progress = progress;
        }

        public float Progress { get; }
    }

    public class RenderIterationCancelled
    {
    }

    public class RenderError
    {
        public RenderError(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public class RprRenderer : IDisposable,
        IEventHandler<SceneDataChanged>,
        IEventHandler<CameraDataChanged>,
        IEventHandler<BackgroundDataChanged>,
        IEventHandler<LightsDataChanged>,
        IEventHandler<DecalsDataChanged>,
        IEventHandler<FiltersDataChanged>,
        IEventHandler<PostEffectsDataChanged>,
        IEventHandler<ClippingDataChanged>,
        IEventHandler<FloorDataChanged>,
        IEventHandler<FloorSceneDataChanged>,
        IEventHandler<ImageWrapChanged>
    {
        private readonly IEventAggregator _events;
        private readonly object _lock = new object();
        private readonly Dictionary<string, ImageWrapChanged> _imageWraps = new Dictionary<string, ImageWrapChanged>();
        private bool _subscribed;
        private bool _started;
        private bool _paused;
        private bool _rendering;
        private int _iteration;
        private uint _passLimit = 1;
        private int _run;
        private Thread _worker;

        public RprRenderer(IEventAggregator events)
        {
            _events = events;
        }

        public RprContext Context { get; private set; }
        public RprSystems Systems { get; private set; }
        public bool IsInitialized { get; private set; }

        // The latest data that reached the renderer.
        public SceneData Scene { get; private set; }
        public CameraData Camera { get; private set; }
        public BackgroundData Background { get; private set; }
        public LightsData Lights { get; private set; }
        public DecalsData Decals { get; private set; }
        public FiltersData Filters { get; private set; }
        public PostEffectsData PostEffects { get; private set; }
        public ClippingData Clipping { get; private set; }
        public FloorData Floor { get; private set; }
        public FloorSceneData FloorScene { get; private set; }

        public IReadOnlyDictionary<string, ImageWrapChanged> ImageWraps
        {
            get
            {
                lock (_imageWraps)
                {
                    return new Dictionary<string, ImageWrapChanged>(_imageWraps);
                }
            }
        }

        public uint PassLimit
        {
            get
            {
                lock (_lock)
                {
                    return _passLimit;
                }
            }
        }

        public bool IsStarted
        {
            get
            {
                lock (_lock)
                {
                    return _started;
                }
            }
        }

        public bool IsPaused
        {
            get
            {
                lock (_lock)
                {
                    return _paused;
                }
            }
        }

        public bool IsRendering
        {
            get
            {
                lock (_lock)
                {
                    return _rendering;
                }
            }
        }

        public int Iteration
        {
            get
            {
                lock (_lock)
                {
                    return _iteration;
                }
            }
        }

        public bool IsInteractiveNextFrame => Systems != null && Systems.Core.IsInteractive;

        public void Initialize(SceneData scene, IConfig config)
        {
            Scene = scene;
            Context = new RprContext(config.Renderer);
            Systems = new RprSystems(this);
            Systems.Layers.Resize(Scene);
            _events.Subscribe(this);
            _subscribed = true;
            IsInitialized = true;
        }

        // Interactive modes, render sync and wait timeouts pace a real GPU's passes; the stand-in's passes need none.
        public void SetInteractiveMode(RprInteractiveController.Mode mode)
        {
        }

        public void AddRenderSync()
        {
        }

        public void SetRenderWaitTimeout(int milliseconds)
        {
        }

        // A pass limit of 0 still renders one pass.
        public void SetCompletionOverride(CompletionData completion)
        {
            if (completion.Type == CompletionType.PassLimit)
            {
                lock (_lock)
                {
                    _passLimit = Math.Max(1u, completion.PassLimit.LimitCount);
                }
            }
        }

        public void Start()
        {
            lock (_lock)
            {
                if (_started)
                {
                    return;
                }
                _started = true;
                _paused = false;
                _iteration = 0;
                StartWorker();
            }
        }

        public void Stop()
        {
            Halt(false, false, Timeout.Infinite);
        }

        public void Pause()
        {
            Halt(true, true, Timeout.Infinite);
        }

        // Drops the passes in progress at once; the render stays started and ContinueRender goes on with it.
        public void Abort()
        {
            Halt(true, false, Timeout.Infinite);
        }

        public void Resume()
        {
            lock (_lock)
            {
                if (_started && _paused)
                {
                    _paused = false;
                    StartWorker();
                }
            }
        }

        public void ContinueRender()
        {
            lock (_lock)
            {
                if (_started && !_paused)
                {
                    StartWorker();
                }
            }
        }

        // Renders one pass on the caller's thread.
        public void RenderImmediate(bool invalidate)
        {
            RenderImmediate(invalidate, 1);
        }

        // Renders the given number of passes on the caller's thread; invalidate starts the count again.
        public void RenderImmediate(bool invalidate, int iterations)
        {
            try
            {
                lock (_lock)
                {
                    if (invalidate)
                    {
                        _iteration = 0;
                    }
                    for (int i = 0; i < iterations; i++)
                    {
                        DrawPass();
                        _iteration++;
                    }
                }
            }
            catch (Exception e)
            {
                _events.Publish(new RenderError(e.Message));
            }
        }

        // Stops rendering, waits up to the given time for the pass in progress, and leaves the events.
        public void Terminate(int milliseconds)
        {
            Halt(false, false, milliseconds);
            if (_subscribed)
            {
                _events.Unsubscribe(this);
                _subscribed = false;
            }
        }

        public void Dispose()
        {
            Terminate(Timeout.Infinite);
        }

        // Called under _lock: starts a worker for the passes left, unless one is running or none is left.
        private void StartWorker()
        {
            if (_rendering || _iteration >= _passLimit)
            {
                return;
            }
            _rendering = true;
            int run = ++_run;
            _worker = new Thread(() => RenderPasses(run)) { IsBackground = true, Name = "RprRenderer" };
            _worker.Start();
        }

        private void RenderPasses(int run)
        {
            while (true)
            {
                lock (_lock)
                {
                    if (run != _run)
                    {
                        return;
                    }
                }
                _events.Publish(new RenderIterationStarted(this));

                float progress;
                bool last;
                try
                {
                    lock (_lock)
                    {
                        if (run != _run)
                        {
                            return;
                        }
                        DrawPass();
                        _iteration++;
                        progress = (float)_iteration / _passLimit;
                        last = _iteration >= _passLimit;
                        if (last)
                        {
                            _rendering = false;
                        }
                    }
                }
                catch (Exception e)
                {
                    lock (_lock)
                    {
                        if (run == _run)
                        {
                            _rendering = false;
                        }
                    }
                    _events.Publish(new RenderError(e.Message));
                    return;
                }

                _events.Publish(new RenderIterationComplete(progress));
                if (last)
                {
                    return;
                }
            }
        }

        // Ends the passes in progress (waiting for the worker unless called from it), then sets the state.
        private void Halt(bool keepStarted, bool pause, int milliseconds)
        {
            bool wasRendering;
            Thread worker;
            lock (_lock)
            {
                wasRendering = _rendering;
                _run++;
                worker = _worker;
                _worker = null;
            }
            if (worker != null && worker != Thread.CurrentThread)
            {
                worker.Join(milliseconds);
            }
            lock (_lock)
            {
                _rendering = false;
                _started = keepStarted && _started;
                _paused = _started && (pause || _paused);
            }
            if (wasRendering)
            {
                _events.Publish(new RenderIterationCancelled());
            }
        }

        // Called under _lock. Fills every layer at the scene's resolution with the background colour.
        private void DrawPass()
        {
            if (!IsInitialized)
            {
                throw new InvalidOperationException("The renderer is not initialized.");
            }
            float r = 0, g = 0, b = 0;
            var background = Background;
            if (background != null && background.BackgroundType == BackgroundType.Color)
            {
                r = background.TopGradientColor.R;
                g = background.TopGradientColor.G;
                b = background.TopGradientColor.B;
            }
            Systems.Layers.Draw(Scene, r, g, b);
        }

        void IEventHandler<SceneDataChanged>.Handle(SceneDataChanged message)
        {
            Scene = message.Data;
            Systems.Layers.Resize(Scene);
        }

        void IEventHandler<CameraDataChanged>.Handle(CameraDataChanged message)
        {
            Camera = message.Data;
        }

        void IEventHandler<BackgroundDataChanged>.Handle(BackgroundDataChanged message)
        {
            Background = message.Data;
        }

        void IEventHandler<LightsDataChanged>.Handle(LightsDataChanged message)
        {
            Lights = message.Data;
        }

        void IEventHandler<DecalsDataChanged>.Handle(DecalsDataChanged message)
        {
            Decals = message.Data;
        }

        void IEventHandler<FiltersDataChanged>.Handle(FiltersDataChanged message)
        {
            Filters = message.Data;
        }

        void IEventHandler<PostEffectsDataChanged>.Handle(PostEffectsDataChanged message)
        {
            PostEffects = message.Data;
        }

        void IEventHandler<ClippingDataChanged>.Handle(ClippingDataChanged message)
        {
            Clipping = message.Data;
        }

        void IEventHandler<FloorDataChanged>.Handle(FloorDataChanged message)
        {
            Floor = message.Data;
        }

        void IEventHandler<FloorSceneDataChanged>.Handle(FloorSceneDataChanged message)
        {
            FloorScene = message.Data;
        }

        void IEventHandler<ImageWrapChanged>.Handle(ImageWrapChanged message)
        {
            lock (_imageWraps)
            {
                _imageWraps[message.ImageId] = message;
            }
        }
    }
}
