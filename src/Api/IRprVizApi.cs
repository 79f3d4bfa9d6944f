namespace LANLETRA.ProRender.Visualize.Api
{
	/// <summary>
	/// The ProRender plug-in's entry point as the Visualize host finds it; the host talks to it through IRendererApi.
	/// </summary>
	public interface IRprVizApi
	{
	}
}
