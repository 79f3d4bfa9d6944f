// Stand-in for the Visualize host's renderer exception (Bunkspeed.Common.Base.Exceptions).
using System;

namespace Bunkspeed.Common.Base.Exceptions
{
    public class RendererException : Exception
    {
        public RendererException(string message)
            : base(message)
        {
        }
    }
}
