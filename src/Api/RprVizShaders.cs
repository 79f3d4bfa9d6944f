/*
 * Keeps shaders in a collection keyed by each shader's own name, so callers add a shader without
 * passing its key.
 */
using LANLETRA.ProRender.Framework.Diagnostics;
using LANLETRA.ProRender.Framework.Logging;
using Bunkspeed.Common.Base.Collections;
using Bunkspeed.Common.Base.Diagnostics;
using Logger = Bunkspeed.Common.Logging.Logger;

namespace LANLETRA.ProRender.Visualize.Api
{
    /// <summary>
    ///
    /// </summary>
    public class RprVizShaders : VizCollection<RprVizShader>
    {
        /// <summary>
        /// Adds the specified shader.
        /// </summary>
        /// <param name="shader">The shader.</param>
        new public void Add(RprVizShader shader)
        {
            // A shader with a null name has no key, so it is dropped without being stored.
            if (shader.Name == null)
                return;

            base.Add(shader.Name, shader, Log.GetLogger());
        }
    }
}
