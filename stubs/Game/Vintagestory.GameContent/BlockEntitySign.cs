// Plain stand-in for the game's sign block entity: the angle its mesh is turned by.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockEntitySign : BlockEntity
    {
        public float MeshAngleRad;
    }
}
