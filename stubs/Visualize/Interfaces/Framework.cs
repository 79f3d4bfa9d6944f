// Stand-in for the Visualize host's framework enums (Bunkspeed.Common.Interfaces.Framework).
using System;

namespace Bunkspeed.Common.Interfaces.Framework
{
    /// <summary>The image layers (canvases) a render target can hold; flags, so several can be asked for at once.</summary>
    [Flags]
    public enum RenderLayers
    {
        Default = 1,
        Alpha = 2,
        Depth = 4,
        Normal = 8,
        ObjectUv = 16,
        ObjectId = 32,
        Lpe0 = 64,
        Lpe1 = 128,
        Lpe2 = 256,
        Emission = 512,
        ShadowCatcher = 1024,
        AmbientOcclusion = 2048,
        Albedo = 4096,
        Custom11 = 8192
    }

    public enum IrtRenderingModeEnum
    {
        Interactive,
        Progressive
    }
}
