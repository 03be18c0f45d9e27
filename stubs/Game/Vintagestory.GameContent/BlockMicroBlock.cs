// Plain stand-in for the game's chiseled block.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockMicroBlock : Block
    {
    }
}
