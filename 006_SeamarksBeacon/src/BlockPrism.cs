using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Seamarks.Beacon;

/// <summary>
/// A glass prism that is never placed as a block of its own.
/// </summary>
public sealed class BlockPrism : Block
{
    /// <summary>
    /// Never placed as a block: the item is the only form it exists in.
    /// </summary>
    public override bool CanPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref string failureCode)
    {
        // This failure code is used to refuse placement without showing the player an error.
        failureCode = "__ignore__";
        return false;
    }
}
