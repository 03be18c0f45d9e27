// Plain stand-in for the game's animal trap block entity: how far it is turned, in degrees.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockEntityAnimalTrap : BlockEntity
    {
        public float RotationYDeg;
    }
}
