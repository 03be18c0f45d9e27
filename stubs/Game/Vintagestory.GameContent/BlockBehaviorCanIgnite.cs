// Plain stand-in for the game's "can ignite" block behaviour (lit torches).
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockBehaviorCanIgnite : BlockBehavior
    {
        public BlockBehaviorCanIgnite(Block block) : base(block) { }
    }
}
