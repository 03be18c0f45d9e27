// Plain stand-in for the game's entity interpolation: one received position, queued for the client to move through.
namespace Vintagestory.API.Common.Entities
{
    public class PositionSnapshot
    {
        public double x, y, z;
    }
}
