/*
 * A collection of IES profiles keyed by profile name.
 */
namespace LANLETRA.ProRender.Visualize.Api
{
	using LANLETRA.ProRender.Framework.Logging;
	using Bunkspeed.Common.Base.Collections;

	public class RprVizIesProfiles : VizCollection<RprVizIesProfile>
	{
		public void Add(RprVizIesProfile profile)
		{
			// Profiles without a name are skipped silently rather than added.
			if (profile.Name == null)
			{
				return;
			}

			Add(profile.Name, profile, Log.GetLogger());
		}

		public void Update(RprVizIesProfile profile)
		{
			if (profile.Name == null)
			{
				return;
			}

			// Update skips unnamed profiles in the same way.
			Update(profile.Name, profile);
		}
	}
}
