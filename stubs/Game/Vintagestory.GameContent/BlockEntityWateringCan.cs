// Plain stand-in for the game's watering can block entity: the angle its mesh is turned by.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockEntityWateringCan : BlockEntity
    {
        public float MeshAngle;
    }
}
