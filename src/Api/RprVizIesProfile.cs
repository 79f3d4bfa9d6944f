/*
 * Holds an IES light profile's names and path, and loads the file's text into Data when
 * constructed.
 */
namespace LANLETRA.ProRender.Visualize.Api
{
	using System.IO;
	using LANLETRA.ProRender.Framework.Logging;

	public class RprVizIesProfile
	{
		public string Name { get; }
		public string ShaderName { get; }
		public string Path { get; }
		public string Data { get; }

		public RprVizIesProfile(string name, string shaderName, string path)
		{
			Name = name;
			ShaderName = shaderName;
			Path = path;

			try
			{
				// An empty path leaves Data null without logging; a read failure logs an error and
				// also leaves Data null.
				if (string.IsNullOrEmpty(path))
				{
					return;
				}

				Data = File.ReadAllText(path);
			}
			catch
			{
				Log.Error($"Unable to read IES profile {name} at {path}", true);
			}
		}
	}
}
