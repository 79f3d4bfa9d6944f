// Stand-in for the Visualize host's logging (Bunkspeed.Common.Base.Diagnostics): named loggers writing to System.Diagnostics.Trace.
using System.Diagnostics;

namespace Bunkspeed.Common.Base.Diagnostics
{
    public interface ILog
    {
        void Warning(string message);
    }

    public static class LogManager
    {
        public static ILog GetLogger(string name) => new TraceLog(name);

        private sealed class TraceLog : ILog
        {
            private readonly string _name;

            public TraceLog(string name)
            {
                _name = name;
            }

            public void Warning(string message) => Trace.TraceWarning("{0}: {1}", _name, message);
        }
    }

    /// <summary>The renderer's log that the host reads; the plug-in only hands it on.</summary>
    public class RendererLogger
    {
    }
}
