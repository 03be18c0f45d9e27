// Plain stand-in for the game's temporal rift: where it stands and how big it is.
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class Rift
    {
        public int RiftId;
        public Vec3d Position;
        public float Size;
    }
}
