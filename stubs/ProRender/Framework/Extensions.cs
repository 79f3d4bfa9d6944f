// Stand-in for the ProRender framework's extension methods (LANLETRA.ProRender.Framework.Extensions).
using System;
using System.Diagnostics;

namespace LANLETRA.ProRender.Framework.Extensions
{
    public static class StopwatchExtensions
    {
        /// <summary>The elapsed time in seconds, rounded to the given number of decimals.</summary>
        public static double GetElapsedSeconds(this Stopwatch stopwatch, int decimals)
        {
            return Math.Round(stopwatch.Elapsed.TotalSeconds, decimals);
        }
    }
}
