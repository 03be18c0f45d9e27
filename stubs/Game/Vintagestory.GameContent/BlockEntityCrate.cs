// Plain stand-in for the game's crate block entity: its crate type and the angle its mesh is turned by.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockEntityCrate : BlockEntity
    {
        public string type = "wood-aged";
        public float MeshAngle;
    }
}
