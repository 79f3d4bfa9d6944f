/*
 * An event carrying a decal that changed, with Deleted set when the change is its removal.
 */
namespace LANLETRA.ProRender.Visualize.Api
{
	public class RprVizDecalChanged
	{
		public RprVizDecalChanged(RprVizDecal decal, bool deleted = false)
		{
			Decal = decal;
			Deleted = deleted;
		}

		public RprVizDecal Decal { get; private set; }
		public bool Deleted { get; private set; }
	}
}
