// Stand-in for the ProRender framework's log (LANLETRA.ProRender.Framework.Logging): writes its lines through System.Diagnostics.Trace.
using System.Diagnostics;
using Bunkspeed.Common.Base.Diagnostics;
using LANLETRA.ProRender.Framework.Config;

namespace LANLETRA.ProRender.Framework.Logging
{
    public static class Log
    {
        private const string Category = "ProRender";

        public static void Start(IConfig config, int flags)
        {
            var renderer = config.Renderer;
            Trace.TraceInformation(
                "{0}: log started (flags 0x{1:X}); rendering system {2}, quality {3}, thread limit {4}, device flags 0x{5:X}",
                Category, flags, renderer.RenderingSystem, renderer.RenderQuality, renderer.ThreadLimit, renderer.DeviceFlags);
        }

        public static void Error(string message, bool flush)
        {
            Trace.TraceError("{0}: {1}", Category, message);
            if (flush)
            {
                Trace.Flush();
            }
        }

        public static void Warning(string message, bool flush = false)
        {
            Trace.TraceWarning("{0}: {1}", Category, message);
            if (flush)
            {
                Trace.Flush();
            }
        }

        public static void DetailedDebug(string message)
        {
            Trace.WriteLine(message, Category + " debug");
        }

        /// <summary>The host-side logger that the plug-in's named collections report to.</summary>
        public static ILog GetLogger()
        {
            return LogManager.GetLogger(Category);
        }
    }
}
