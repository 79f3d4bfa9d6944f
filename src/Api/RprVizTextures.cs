/*
 * Keeps RprVizTexture objects in a collection keyed by each texture's Name, skipping textures
 * whose Name is null.
 */
using LANLETRA.ProRender.Framework.Logging;
using Bunkspeed.Common.Base.Collections;

namespace LANLETRA.ProRender.Visualize.Api
{
    public class RprVizTextures : VizCollection<RprVizTexture>
    {
        /// <summary>
        /// Because this hides rather than overrides the base Add, calls made through a
        /// VizCollection reference skip this null check.
        /// </summary>
        public new void Add(RprVizTexture texture)
        {
            if (texture.Name == null)
                return;

            base.Add(texture.Name, texture, Log.GetLogger());
        }
    }
}
