// Plain stand-in for the game's forge block entity: the angle its mesh is turned by.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockEntityForge : BlockEntity
    {
        public float MeshAngleRad;
    }
}
