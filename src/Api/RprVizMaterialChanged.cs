/*
 * Carries the material that changed; it is set once at construction and is read-only afterwards.
 */
namespace LANLETRA.ProRender.Visualize.Api
{
    public class RprVizMaterialChanged
    {
        public RprVizMaterial Material { get; private set; }

        public RprVizMaterialChanged(RprVizMaterial material)
        {
            Material = material;
        }
    }
}
