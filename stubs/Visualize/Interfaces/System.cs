// Stand-in for the Visualize host's system enums (Bunkspeed.Common.Interfaces.System).
namespace Bunkspeed.Common.Interfaces.System
{
    public enum RenderingMethodEnum
    {
        Auto,
        Gpu
    }

    public enum TilingStrategy
    {
        Auto,
        UHDTV,
        UltraHD,
        HD
    }
}
