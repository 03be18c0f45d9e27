// Plain stand-in for the game's berry bush block entity: it checks now and then whether to grow (growth is not simulated).
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockEntityBerryBush : BlockEntity
    {
        protected void CheckGrow(float dt) { }
    }
}
