// Stand-in for the Visualize host's maths helpers (Bunkspeed.Common.Base.Maths).
namespace Bunkspeed.Common.Base.Maths
{
    public static class MathHelpers
    {
        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }
    }
}
