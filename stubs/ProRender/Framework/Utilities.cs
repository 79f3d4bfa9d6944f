// Stand-in for the ProRender framework's file utilities (LANLETRA.ProRender.Framework.Utilities).
using System;
using System.IO;
using System.Reflection;

namespace LANLETRA.ProRender.Framework.Utilities
{
    public static class IoUtilities
    {
        /// <summary>
        /// The folder the assembly was loaded from. CodeBase rather than Location: a test runner that shadow-copies
        /// assemblies would make Location point at the copy, away from the files shipped beside the assembly.
        /// </summary>
        public static string GetExecutingDirectory()
        {
            return Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
        }

        /// <summary>A path relative to the executing directory made absolute.</summary>
        public static string GetLocalPath(string relativePath)
        {
            return Path.Combine(GetExecutingDirectory(), relativePath);
        }
    }
}
