/*
 * Collects materials keyed by their Name and passes a logger along with each addition.
 */
using LANLETRA.ProRender.Framework.Logging;
using Bunkspeed.Common.Base.Collections;

namespace LANLETRA.ProRender.Visualize.Api
{
    public class RprVizMaterials : VizCollection<RprVizMaterial>
    {
        public void AddMaterial(RprVizMaterial material)
        {
            // A material without a name has no key, so it is skipped without raising an error.
            if (material.Name == null) return;
            Add(material.Name, material, Log.GetLogger());
        }
    }
}
