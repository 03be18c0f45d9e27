// Plain stand-in for the game's coal pile: it cokes only when a closed coke oven door is beside it.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
namespace Vintagestory.GameContent
{
    public class BlockEntityCoalPile : BlockEntity
    {
        public bool TestCokable()
        {
            foreach (var face in BlockFacing.HORIZONTALS)
                if (Api.World.BlockAccessor.GetBlock(Pos.AddCopy(face)) is BlockCokeOvenDoor door && door.Variant.TryGetValue("state", out var state) && state == "closed") return true;
            return false;
        }
    }
}
