// Stand-in for the ProRender framework's native-context diagnostics (LANLETRA.ProRender.Framework.Diagnostics): context parameters kept per context and key.
using System;
using System.Collections.Generic;

namespace LANLETRA.ProRender.Framework.Diagnostics
{
    public static class Rpr
    {
        public enum ContextInfo
        {
            RenderMode
        }

        private static readonly Dictionary<Tuple<IntPtr, ContextInfo>, uint> Parameters = new Dictionary<Tuple<IntPtr, ContextInfo>, uint>();

        public static void ContextSetParameterByKey1u(IntPtr context, ContextInfo key, uint value)
        {
            lock (Parameters)
            {
                Parameters[Tuple.Create(context, key)] = value;
            }
        }

        /// <summary>The value last set for this context and key; 0 when none was set.</summary>
        public static uint ContextGetParameter1u(IntPtr context, ContextInfo key)
        {
            lock (Parameters)
            {
                uint value;
                Parameters.TryGetValue(Tuple.Create(context, key), out value);
                return value;
            }
        }
    }
}
