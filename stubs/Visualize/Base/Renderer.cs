// Stand-in for the Visualize host's renderer results and event arguments (Bunkspeed.Common.Base.Renderer).
using System;

namespace Bunkspeed.Common.Base.Renderer
{
    public enum RenderResult
    {
        Aborted,
        Complete,
        Continue,
        Failed
    }

    public enum RendererStatus
    {
        Stopped,
        Rendering,
        Failed
    }

    public enum MessageLevel
    {
        Error
    }

    public class FrameReadyEventArgs : EventArgs
    {
        public FrameReadyEventArgs(RenderResult result)
        {
            Result = result;
        }

        public RenderResult Result { get; }
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(MessageLevel level, string message)
        {
            Level = level;
            Message = message;
        }

        public MessageLevel Level { get; }
        public string Message { get; }
    }
}
