// Plain stand-in for the game's fire-starter block behaviour.
using Vintagestory.API.Common;
namespace Vintagestory.GameContent
{
    public class BlockBehaviorCanIgnite : BlockBehavior
    {
        public BlockBehaviorCanIgnite(Block block) : base(block) { }
    }
}
