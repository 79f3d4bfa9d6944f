// The start: does the Visualize host's part. It loads the plug-in, configures it, declares a small scene,
// renders it into a render target and prints the frame it reads back.
using System;
using System.Runtime.InteropServices;
using Bunkspeed.Common.Base.Types;
using Bunkspeed.Common.Graphics.Material;
using Bunkspeed.Common.Interfaces.Raytrace;
using Bunkspeed.Common.Interfaces.Raytrace.Data;
using Bunkspeed.Common.Interfaces.System;
using LANLETRA.ProRender.Visualize.Api;

namespace HostExample
{
    public static class Program
    {
        public static int Main()
        {
            // The api is disposed when this block ends, after the frame has been read and printed,
            // so everything that uses it must stay inside the block.
            using (IRendererApi api = new RprVizApi())
            {
                api.Initialize();
                api.Configure(new Configuration { RendererOptions = { ["RenderingSystem"] = RenderingMethodEnum.Auto } });

                var scene = api.CreateTransaction();
                // Scene objects refer to one another by these string names: "triangle" is attached
                // by the instance "part", "red" is named by part's material attribute, and the
                // group "root" collects "part" and "lamp_instance".
                scene.DeclareTriangleMesh("triangle", new TriangleMesh
                {
                    Vertices = { new Float3(0, 0, 0), new Float3(1, 0, 0), new Float3(0, 1, 0) },
                    Normals = { new Float3(0, 0, 1), new Float3(0, 0, 1), new Float3(0, 0, 1) },
                    UVs = { new Float2(0, 0), new Float2(1, 0), new Float2(0, 1) },
                    Faces = { new Int3(0, 1, 2) }
                });
                scene.DeclareMaterial("red", new Material { UserMaterial = new MatteMaterial { DiffuseColor = new Color3F(1, 0, 0) } });
                scene.DeclareInstance("part", Attributes(new Instance { Attached = "triangle" }, "material", "red"));
                scene.DeclareShaderGraph("lamp_shader", Attributes(Attributes(new ShaderGraph(), "light_color", new Color3F(1, 1, 1)), "intensity", 10f));
                scene.DeclareLight("lamp", Attributes(new Light { LightShape = Light.LightShapes.RECTANGLE, x = 1, y = 1 }, "material", "lamp_shader"));
                scene.DeclareInstance("lamp_instance", new Instance { Attached = "lamp" });
                scene.DeclareGroup("root", new Group { Attached = { "part", "lamp_instance" } });
                // The scene "world" points at "root" and is the name handed to CreateRenderer
                // below, so it must be declared before the renderer is created.
                scene.DeclareScene("world", new Scene { RootGroup = "root" });
                // 64x48 matches the render target's SetSize call, and 64/48 gives the 4/3 aspect.
                scene.DeclareCamera("camera", new Camera { ResolutionX = 64, ResolutionY = 48, Aspect = 4.0 / 3, FocalLength = 0.05, WindowXH = 63, WindowYH = 47 });
                scene.DeclareOptions("options", Attributes(Attributes(new Options(), "env_backgroundColor", new Color4F(0.2f, 0.4f, 0.8f, 1)), "env_matte", true));

                var target = api.CreateRenderTarget(new RenderTargetOptions { Type = RenderTargetType.Color });
                target.SetSize(64, 48);
                var renderer = api.CreateRenderer("world", "radeon_pro_render", false);
                var result = renderer.Render(target, true, 1);

                var pixel = new byte[4];
                // Copies only the first four bytes of the target's data into the managed array,
                // and these are printed as the first pixel.
                Marshal.Copy(target.GetData(0, 0), pixel, 0, 4);
                Console.WriteLine($"render: {result}, frame {target.Width}x{target.Height}, first pixel RGBA {pixel[0]} {pixel[1]} {pixel[2]} {pixel[3]}");
            }
            // Returns 0 whatever the render result was.
            return 0;
        }

        private static T Attributes<T>(T set, string name, object value) where T : AttributeSet
        {
            set.Attributes[name] = new AttributeEntry { Value = value };
            return set;
        }
    }
}
