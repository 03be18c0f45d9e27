// Plain stand-in for the game's bucket block entity: the angle its mesh is turned by.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockEntityBucket : BlockEntity
    {
        public float MeshAngle;
    }
}
