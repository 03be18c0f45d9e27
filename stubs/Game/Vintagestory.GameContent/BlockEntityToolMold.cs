// Plain stand-in for the game's tool mold block entity: the angle its mesh is turned by.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockEntityToolMold : BlockEntity
    {
        public float MeshAngle;
    }
}
