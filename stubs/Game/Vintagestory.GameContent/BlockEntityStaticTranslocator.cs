// Plain stand-in for the game's static translocator: didTeleport is called once an entity went through.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Vintagestory.GameContent
{
    public class BlockEntityStaticTranslocator : BlockEntity
    {
        protected virtual void didTeleport(Entity entity) { }
    }
}
