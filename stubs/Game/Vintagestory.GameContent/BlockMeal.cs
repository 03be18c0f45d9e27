// Plain stand-in for the game's meal block. Its Consume is empty: the game's own body (warmth from
// the meal, capped with GameMath.Clamp) is not reproduced.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockMeal : Block
    {
        protected virtual void Consume(IWorldAccessor world, IPlayer eatingPlayer, ItemSlot inSlot) { }
    }
}
