// Plain stand-in for the game's sapling block.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockSapling : Block { }
}
