// Stand-in for the Visualize host's logger class (Bunkspeed.Common.Logging.Logger); the plug-in only names it in using aliases.
namespace Bunkspeed.Common.Logging
{
    public class Logger
    {
    }
}
