// Stand-in for the ProRender framework's settings (LANLETRA.ProRender.Framework.Config): the renderer settings read from the JSON settings file.
using System.IO;
using Newtonsoft.Json;

namespace LANLETRA.ProRender.Framework.Config
{
    public enum RenderingSystem
    {
        Cpu,
        Igpu,
        Hybrid,
        Iray,
        RadeonProRender
    }

    public enum RenderQuality
    {
        Interactive,
        HighQuality,
        Fast,
        Beauty
    }

    public class RendererConfig
    {
        public RenderingSystem RenderingSystem { get; set; }
        public RenderQuality RenderQuality { get; set; }
        public int ThreadLimit { get; set; }
        public uint DeviceFlags { get; set; }
    }

    public interface IConfig
    {
        RendererConfig Renderer { get; }
    }

    /// <summary>Settings parsed from a JSON file such as { "Renderer": { "RenderingSystem": "Cpu", ... } }; enums by name or number.</summary>
    public class JsonConfig : IConfig
    {
        public RendererConfig Renderer { get; set; } = new RendererConfig();

        public static IConfig CreateFromFile(string path)
        {
            return JsonConvert.DeserializeObject<JsonConfig>(File.ReadAllText(path));
        }
    }
}
