// Plain stand-in for the game's client-side entity position interpolation: one received position.
namespace Vintagestory.API.Common.Entities
{
    public class PositionSnapshot
    {
        public double x, y, z;
        public float interval;
    }
}
