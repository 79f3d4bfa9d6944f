using LANLETRA.ProRender.Framework.Diagnostics;
using LANLETRA.ProRender.Framework.Logging;
using Bunkspeed.Common.Base.Collections;
using Bunkspeed.Common.Base.Diagnostics;
using Bunkspeed.Common.Interfaces.Raytrace.Data;
using Logger = Bunkspeed.Common.Logging.Logger;

namespace LANLETRA.ProRender.Visualize.Api
{
    /// <summary>
    ///
    /// </summary>
    public class RprVizShaderGraphs : VizCollection<ShaderGraph>
    {
    }
}
