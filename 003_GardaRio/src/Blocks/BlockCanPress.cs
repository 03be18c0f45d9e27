using GardaRio.BlockEntities;
using GardaRio.Gui;
using GardaRio.Networking;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace GardaRio.Blocks;

/// <summary>
/// Can press base block.
///
/// Multi-block structure:
///   canpress base block      — owns the block entity and its inventory
///   canpresstop-{wood}-{dir} — top part placed above the base when the base is placed
///
/// Placement: TryPlaceBlock requires the block above to be free.
/// Removal: removing the base removes the top; the base breaks when its top is gone.
///
/// Interaction (via OnBlockInteractStart):
///   - holding a filled can + press input slot empty → place one can in the input slot
///   - otherwise right-click → open GUI
/// </summary>
public class BlockCanPress : Block
{
    private static bool IsPressGuiAlreadyOpen(ICoreClientAPI capi) =>
        GuiDialogGardaRioBase.IsGuiOpen<GuiDialogCanPress>(capi);

    public override void OnBlockPlaced(IWorldAccessor world, BlockPos pos, ItemStack? byItemStack = null)
    {
        base.OnBlockPlaced(world, pos, byItemStack);
        TryPlaceTop(world, pos);
    }

    public override bool TryPlaceBlock(IWorldAccessor world, IPlayer? byPlayer, ItemStack itemstack,
        BlockSelection? blockSel, ref string? failureCode)
    {
        // Without a selection, the space above cannot be checked, so placement is left entirely to
        // the base behaviour.
        if (blockSel is null)
            return base.TryPlaceBlock(world, byPlayer, itemstack, blockSel!, ref failureCode);
        var topPos = blockSel.Position.UpCopy();
        var topBlock = world.BlockAccessor.GetBlock(topPos);
        // A missing block above counts as free space.
        if (topBlock is not null && !topBlock.IsReplacableBy(this))
        {
            failureCode = "requirespaceabove";
            return false;
        }
        return base.TryPlaceBlock(world, byPlayer, itemstack, blockSel, ref failureCode);
    }

    private void TryPlaceTop(IWorldAccessor world, BlockPos basePos)
    {
        var baseBlock = world.BlockAccessor.GetBlock(basePos);
        // If there is no orientation variant, the top defaults to facing north. If there is no
        // wood variant, a top code without the wood part is used.
        string facing = baseBlock?.Variant?["horizontalorientation"] ?? "north";
        string? wood = null;
        baseBlock?.Variant?.TryGetValue("wood", out wood);

        var topAsset = wood is not null
            ? new AssetLocation(Code.Domain, $"canpresstop-{wood}-{facing}")
            : new AssetLocation(Code.Domain, $"canpresstop-{facing}");

        var topBlock = world.GetBlock(topAsset);
        // If no top block with that code exists, the base stays on its own. It is then open to the
        // break check in OnNeighbourBlockChange.
        if (topBlock is null) return;

        var topPos = basePos.UpCopy();
        var existing = world.BlockAccessor.GetBlock(topPos);
        // An occupied space above is never overwritten, even though TryPlaceBlock has already
        // checked it.
        if (!existing.IsReplacableBy(topBlock)) return;

        world.BlockAccessor.SetBlock(topBlock.BlockId, topPos);
    }

    public override void OnBlockRemoved(IWorldAccessor world, BlockPos pos)
    {
        var topPos = pos.UpCopy();
        var top = world.BlockAccessor.GetBlock(topPos);
        // Only a top from this domain is cleared, so an unrelated block above survives when the
        // base is removed.
        if (top?.Code?.Domain == Code.Domain && top.Code.Path.StartsWith("canpresstop"))
            world.BlockAccessor.SetBlock(0, topPos);
        base.OnBlockRemoved(world, pos);
    }

    public override void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos)
    {
        base.OnNeighbourBlockChange(world, pos, neibpos);

        var topPos = pos.UpCopy();
        var top = world.BlockAccessor.GetBlock(topPos);

        // When the top is gone, the base breaks with no player given. This also runs right after
        // placement if TryPlaceTop placed nothing.
        if (top == null || top.BlockId == 0 ||
            top.Code == null || top.Code.Domain != Code.Domain ||
            !top.Code.Path.StartsWith("canpresstop"))
        {
            world.BlockAccessor.BreakBlock(pos, null);
        }
    }

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (byPlayer is null || blockSel is null)
            return false;

        var be = world.BlockAccessor.GetBlockEntity(blockSel.Position) as BlockEntityCanPress;
        if (be is null) return false;

        // Place a held filled can into the press input slot when that slot is empty
        var activeSlot  = byPlayer.InventoryManager.ActiveHotbarSlot;
        var activeStack = activeSlot?.Itemstack;
        // The can is matched by code prefix in the gardario domain. Slot 1 is the press input.
        if (activeStack?.Collectible?.Code?.Domain == "gardario" &&
            activeStack.Collectible.Code.Path.StartsWith("can-filled") &&
            be.Inventory[1].Empty)
        {
            // The item move runs only on the server, and the client just returns true. Only 1 item
            // is moved per click.
            if (world.Side == EnumAppSide.Server)
            {
                var op = new ItemStackMoveOperation(world, EnumMouseButton.Left, 0, EnumMergePriority.DirectMerge, 1);
                activeSlot!.TryPutInto(be.Inventory[1], ref op);
                // Slots are marked dirty only when something actually moved, so a refused merge
                // sends no update.
                if (op.MovedQuantity > 0)
                {
                    activeSlot.MarkDirty();
                    be.Inventory[1].MarkDirty();
                }
            }
            return true;
        }

        // Normal interaction — open GUI
        if (world.Side == EnumAppSide.Client && world.Api is ICoreClientAPI capi)
        {
            if (!IsPressGuiAlreadyOpen(capi))
            {
                // The dialog opens later on the main thread, so the Open packet is sent before the
                // dialog appears.
                capi.Event.EnqueueMainThreadTask(() =>
                {
                    var dialog = new GuiDialogCanPress(
                        "Canning Press",
                        be!.Inventory,
                        blockSel.Position,
                        capi
                    );
                    dialog.TryOpen();
                }, "gardario-canpress-open");

                ModSystemCannedGoodsNetworking.ClientChannel?.SendPacket(
                    new CanPressGuiPacket { X = blockSel.Position.X, Y = blockSel.Position.Y, Z = blockSel.Position.Z, Open = true }
                );
            }
        }
        return true;
    }
}
