// Plain stand-in for the game's ingot mold block entity: the angle its mesh is turned by.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockEntityIngotMold : BlockEntity
    {
        public float MeshAngle;
    }
}
