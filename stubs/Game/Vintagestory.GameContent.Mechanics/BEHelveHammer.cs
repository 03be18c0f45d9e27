// Plain stand-in for the game's helve hammer: before it swings it looks up the anvil it strikes.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent.Mechanics
{
    public class BEHelveHammer : BlockEntity
    {
        protected BlockEntityAnvil targetAnvil;
        protected BlockPos anvilPos;
        protected bool CheckValidToggleAndNotObstructed()
        {
            targetAnvil = anvilPos == null ? null : Api.World.BlockAccessor.GetBlockEntity(anvilPos) as BlockEntityAnvil;
            return targetAnvil != null;
        }
    }
}
