/*
 * Forwards everything done to the upper half of the two-block press to the BlockEntityCanPress
 * stored at the position directly below it. Breaking hands off to the base block's own break
 * handling, and picking the block yields the base. Sneak-interacting runs an automatic press. A
 * normal hold runs a start, then steps, then a stop, and the server drives each of these on the
 * block entity. The top also replaces itself with air as soon as the block below stops being a can
 * press block.
 */
using GardaRio.BlockEntities;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace GardaRio.Blocks;

/// <summary>
/// Top part of the can press, placed above its base. Breaking, picking and interaction
/// are forwarded to the base block below, which owns the block entity.
/// </summary>
public class BlockCanPressTop : Block
{
    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
    {
        var lowerPos    = pos.DownCopy();
        var lowerBlock  = world.BlockAccessor.GetBlock(lowerPos);
        // When the block below is a BlockCanPress, its OnBlockBroken runs at the lower position,
        // so the base handles the drops. Otherwise the top breaks as an ordinary block.
        if (lowerBlock is BlockCanPress canPress)
            canPress.OnBlockBroken(world, lowerPos, byPlayer, dropQuantityMultiplier);
        else
            base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
    }

    public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos)
    {
        var baseBlock = world.BlockAccessor.GetBlock(pos.DownCopy());
        // Picking the top gives one of whatever block sits below, so the player gets the base item
        // rather than the top.
        return new ItemStack(baseBlock, 1);
    }

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (blockSel is null)
            return false;

        var lowerPos = blockSel.Position.DownCopy();
        // With no press entity below, the top behaves like a plain block.
        if (world.BlockAccessor.GetBlockEntity(lowerPos) is not BlockEntityCanPress be)
            return base.OnBlockInteractStart(world, byPlayer, blockSel);

        if (world.Side == EnumAppSide.Server)
        {
            // Sneak skips the CanStartPress check and runs the automatic press instead.
            if (byPlayer.Entity.Controls.Sneak)
            {
                be.OnHandleAutoPress();
                return true;
            }

            // A refused start still returns true, so the click counts as handled and default
            // handling does not run.
            if (!be.CanStartPress(byPlayer))
                return true;

            be.OnHandleInteractStart(byPlayer);
        }

        return true;
    }

    public override bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (blockSel is null)
            return false;

        var lowerPos = blockSel.Position.DownCopy();
        if (world.BlockAccessor.GetBlockEntity(lowerPos) is not BlockEntityCanPress be)
            return base.OnBlockInteractStep(secondsUsed, world, byPlayer, blockSel);

        // The client always returns true and keeps stepping. On the server, the entity's step
        // result decides whether the hold continues, and false ends it.
        return world.Side != EnumAppSide.Server || be.OnHandleInteractStep(secondsUsed);
    }

    public override void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (blockSel is null)
            return;

        var lowerPos = blockSel.Position.DownCopy();
        // Stop reaches the entity only on the server, but the base stop always runs.
        if (world.BlockAccessor.GetBlockEntity(lowerPos) is BlockEntityCanPress be && world.Side == EnumAppSide.Server)
            be.OnHandleInteractStop(secondsUsed);

        base.OnBlockInteractStop(secondsUsed, world, byPlayer, blockSel);
    }

    public override void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos)
    {
        base.OnNeighbourBlockChange(world, pos, neibpos);

        var lower = world.BlockAccessor.GetBlock(pos.DownCopy());

        // The lower block must be in the same domain with a path starting with "canpress". Air (id
        // 0) or any other block fails this check.
        if (lower == null || lower.BlockId == 0 ||
            lower.Code == null || lower.Code.Domain != Code.Domain ||
            !lower.Code.Path.StartsWith("canpress"))
        {
            // Setting id 0 replaces the top with air directly instead of breaking it.
            world.BlockAccessor.SetBlock(0, pos);
        }
    }
}
