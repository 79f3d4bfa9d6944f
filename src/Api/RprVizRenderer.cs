/*
 * Adapts the renderer behind the context to the IRenderer interface, driving start, resume, pause
 * and stop. It turns render events from the event aggregator into FrameReady results and status
 * changes. The constructor subscribes to iteration started, cancelled and completed events and to
 * errors; Dispose unsubscribes and resets the context. Both the public calls and the event
 * handlers write the idle flag and the status, so IsRendering and Status reflect whichever ran
 * last. A stopwatch measures the time to the first completed iteration once per object.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Extensions;
using Bunkspeed.Common.Base.Exceptions;
using Bunkspeed.Common.Base.Renderer;
using Bunkspeed.Common.Interfaces.Raytrace;
using System;
using System.Diagnostics;

namespace LANLETRA.ProRender.Visualize.Api
{
    public class RprVizRenderer : IRenderer, IEventHandler<RenderIterationComplete>, IEventHandler<RenderIterationStarted>, IEventHandler<RenderIterationCancelled>, IEventHandler<RenderError>
    {
        /// <summary>
        /// True from an iteration start until a cancel, completion or error marks the renderer
        /// idle.
        /// </summary>
        public bool IsRendering => !_idle;

        public int Iterations => Renderer.Iteration;

        public RendererException LastError { get; private set; }

        public string Name { get; }

        public RendererStatus Status => _status;
        private RendererStatus _status { get; set; }

        private RprVizContext Context { get; }
        private RprRenderer Renderer => Context.Renderer;
        private IEventAggregator Events { get; }

        private IRenderTarget _target;

        public event System.EventHandler<FrameReadyEventArgs> FrameReady;
        public event System.EventHandler<System.EventArgs> RenderEvent;

        public RprVizRenderer(RprVizContext context, string name)
        {
            Name = name;
            Context = context;
            Events = context.Events;
            Events.Subscribe(this);

            // An out-of-memory context leaves this object in Failed status, with LastError set
            // from construction on.
            if (Renderer.Context.Status == RprContextStatus.ErrorOutOfMemory)
            {
                _status = RendererStatus.Failed;
                LastError = new RendererException("Unable to initialize ProRender");
                RenderEvent?.Invoke(this, new LogEventArgs(MessageLevel.Error, "Unable to initialize ProRender"));
            }
        }

        /// <summary>
        /// Starts idle, so IsRendering is false before any render begins.
        /// </summary>
        bool _idle = true;
        /// <summary>
        /// Started by BeginRender and discarded after the first completed iteration, so the time is
        /// printed only once.
        /// </summary>
        Stopwatch _timer = new Stopwatch();

        #region IRenderer implementation

        public bool BeginRender(IRenderTarget target, bool invalidate)
        {
            _target = target;

            // Invalidation stops the renderer before the start-or-resume decision below.
            if (invalidate)
            {
                Renderer.Stop();
            }
            // A paused renderer, for example after Cancel without quickStop, is resumed, and a
            // started one that is not paused continues. Otherwise the renderer is started fresh.
            if (Renderer.IsStarted)
            {
                if (Renderer.IsPaused) Renderer.Resume();
                else Renderer.ContinueRender();
            }
            else
            {
                Renderer.Start();
            }

            if (_timer != null)
                _timer.Start();

            return true;
        }

        public void Cancel(bool quickStop)
        {
            // A quick stop aborts and stops the renderer; otherwise the renderer is paused so a
            // later BeginRender can resume it.
            if (quickStop)
            {
                Renderer.Abort();
                Renderer.Stop();
            }
            else
            {
                Renderer.Pause();
            }
            // Idle, Stopped and an Aborted frame are set here directly, whichever path was taken.
            _idle = true;
            _status = RendererStatus.Stopped;

            FrameReady?.Invoke(this, new FrameReadyEventArgs(RenderResult.Aborted));
        }

        public void Dispose()
        {
            Events.Unsubscribe(this);
            Context.Reset();
        }

        public Bunkspeed.Common.Base.Renderer.RenderResult Render(IRenderTarget target, bool invalidate)
        {
            // The target is not used, and Complete is returned once RenderImmediate returns.
            Renderer.RenderImmediate(invalidate);
            return RenderResult.Complete;
        }

        public Bunkspeed.Common.Base.Renderer.RenderResult Render(IRenderTarget target, bool invalidate, int iterations)
        {
            // Hybrid contexts get one RenderImmediate call per iteration, invalidating only on the
            // first. For example, 3 iterations with invalidate true calls RenderImmediate(true)
            // and then (false) twice. Other contexts pass the count in a single call.
            if (Context.Renderer.Context.IsHybrid)
            {
                for (int i = 0; i < iterations; i++)
                {
                    Renderer.RenderImmediate(invalidate && i == 0);
                }
            }
            else
            {
                Renderer.RenderImmediate(invalidate, iterations);
            }
            return RenderResult.Complete;
        }

        /// <summary>
        /// Options are accepted and ignored.
        /// </summary>
        public void SetOption(string name, object value)
        {
        }

        /// <summary>
        /// called before the first and every subsequent render pass
        /// </summary>
        /// <param name="message"></param>
        void IEventHandler<RenderIterationStarted>.Handle(RenderIterationStarted message)
        {
            _idle = false;
            // A start event while the renderer is not rendering is treated as a stop and reported
            // as an Aborted frame.
            _status = message.Renderer.IsRendering ? RendererStatus.Rendering : RendererStatus.Stopped;
            if (_status == RendererStatus.Stopped)
            {
                FrameReady?.Invoke(this, new FrameReadyEventArgs(RenderResult.Aborted));
            }
        }

        /// <summary>
        /// called after RPR renderer has been asked/confirmed for render stop or pause
        /// </summary>
        /// <param name="message"></param>
        void IEventHandler<RenderIterationCancelled>.Handle(RenderIterationCancelled message)
        {
            _idle = true;
            _status = RendererStatus.Stopped;
            FrameReady?.Invoke(this, new FrameReadyEventArgs(RenderResult.Aborted));
        }

        /// <summary>
        /// called after the entire render process is completed
        /// </summary>
        /// <param name="message"></param>
        void IEventHandler<RenderIterationComplete>.Handle(RenderIterationComplete message)
        {
            if (_timer != null)
            {
                // The first completion reports the elapsed stopwatch time and then drops the
                // stopwatch.
                var time = _timer.GetElapsedSeconds(2);
                _timer.Stop();
                _timer = null;
                Console.Out.WriteLine("\nTime to first iteration: " + time);
            }

            _idle = true;
            _status = RendererStatus.Stopped;
            // A completion that arrives after the renderer is no longer started is reported as
            // Aborted rather than as progress.
            if (!Renderer.IsStarted)
            {
                FrameReady?.Invoke(this, new FrameReadyEventArgs(RenderResult.Aborted));
                return;
            }

            // Progress of 1 or more means Complete, anything less means Continue; for example, 0.5
            // gives Continue.
            FrameReady?.Invoke(this, new FrameReadyEventArgs(message.Progress >= 1 ? RenderResult.Complete : RenderResult.Continue));
        }

        void IEventHandler<RenderError>.Handle(RenderError message)
        {
            // An error leaves the object idle and Failed until a later iteration start overwrites
            // the status.
            _idle = true;
            LastError = new RendererException(message.Message);
            _status = RendererStatus.Failed;
            FrameReady?.Invoke(this, new FrameReadyEventArgs(RenderResult.Failed));
            RenderEvent?.Invoke(this, new LogEventArgs(MessageLevel.Error, message.Message));
        }

        #endregion IRenderer implementation

        /// <summary>
        /// Returns the target from the last BeginRender, or null before the first one. The Render
        /// overloads do not change it.
        /// </summary>
        public IRenderTarget GetRenderTarget { get => _target; }
    }
}
