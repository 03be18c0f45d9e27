// Plain stand-in for the game's plant container block entity: the angle its mesh is turned by.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockEntityPlantContainer : BlockEntity
    {
        public float MeshAngle;
    }
}
