using RenteVo.Idol;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Fixtures;

/// <summary>
/// <c>RA:shipyard/awaken-items</c> outcome. Two sweeps:
/// (a) walk a completed ship's interior and convert dormant shipwright blocks into their
///     awakened variants, and activate dormant chiseled anchors;
/// (b) walk a player's inventories and convert any remaining <c>shipwright-dormant-*</c>
///     item stacks into their awakened block stacks.
/// </summary>
public static class AwakenItemsOutcome
{
    /// <summary>
    /// Walk <paramref name="dim"/>'s interior for the multi-cell bounding box and convert every
    /// dormant shipwright block-cell to its awakened equivalent.
    ///
    /// <para>Dormant chiseled anchors (idol structure build) are marked awakened through
    /// <see cref="BEBehaviorDormantMultiblockMember.MarkAwakened"/>, and their fixture behavior
    /// is activated.</para>
    ///
    /// <para>Companion cells on chiseled structures are marked awakened as well but are not
    /// counted; only anchors count.</para>
    ///
    /// <para>Returns the count swapped (both block types combined).</para>
    /// </summary>
    public static int AwakenPlacedDormants(ICoreServerAPI sapi, IMiniDimension dim, Cuboidi localBoundingBox)
    {
        // Any missing argument means nothing is walked and zero is reported, so callers can treat
        // the result purely as a count.
        if (sapi == null || dim == null || localBoundingBox == null) return 0;

        // Use the IMiniDimension's own accessors for the dim-bbox walk, NOT the overworld world
        // accessor.
        var swapped = 0;
        // One position object is reused across the whole walk and re-encoded per cell; anything
        // that keeps it past the iteration must take a Copy.
        var encoded = new BlockPos(0, 0, 0, 0);
        // The bounding box is inclusive on both ends, so a box from 0 to 2 visits three cells per
        // axis.
        for (var x = localBoundingBox.X1; x <= localBoundingBox.X2; x++)
        for (var y = localBoundingBox.Y1; y <= localBoundingBox.Y2; y++)
        for (var z = localBoundingBox.Z1; z <= localBoundingBox.Z2; z++)
        {
            // Set only writes X, Y and Z, so the sub-dimension shift and dimension flag below must
            // be re-applied every cell or the previous cell's encoding would be shifted again.
            encoded.Set(x, y, z);
            // Encode bbox-relative coords: AdjustPosForSubDimension shifts the position into the
            // dim's sub-dimension range, then SetDimension(1) marks it as a mini-dimension position.
            dim.AdjustPosForSubDimension(encoded);
            encoded.SetDimension(1);
            // InternalY is passed rather than Y because the encoded position carries the dimension
            // in its Y range.
            Block current = dim.GetBlockOrNull(encoded.X, encoded.InternalY, encoded.Z,
                BlockLayersAccess.Solid);
            if (current is BlockDormantShipwright)
            {
                // A copy is handed over because the loop keeps mutating the shared position.
                if (BlockDormantShipwright.TryAwakenAtPos(sapi, encoded.Copy()))
                {
                    swapped++;
                }
                else
                {
                    // A failed swap is logged and skipped rather than aborting, so one bad cell
                    // does not stop the rest of the hull from awakening.
                    sapi.Logger.Warning(
                        "[RenteVo] [RA:shipyard/awaken-sweep] Failed to awaken "
                        + current.Code?.Path + " at "
                        + $"local=({x},{y},{z}). Left dormant; "
                        + "player can break + replace the cell to retry.");
                }
                // A dormant shipwright block is never the chiseled case below, so the second check
                // is skipped.
                continue;
            }

            // A dormant CHISELED anchor (the structures the idol assembles) sits in the bbox as
            // the generic "chiseledblock" with the anchor behavior on its block entity — it is
            // never a BlockDormantShipwright, so it needs its own check: mark it awakened and
            // activate its fixture.
            if (current?.Code?.Path == "chiseledblock")
            {
                // Only members not yet awakened are processed, so running the sweep twice does not
                // re-activate or double-count an anchor.
                var anchorBehavior = dim.GetBlockEntity(encoded)?.GetBehavior<BEBehaviorDormantMultiblockMember>();
                if (anchorBehavior != null && anchorBehavior.IsMember && !anchorBehavior.IsAwakened)
                {
                    // Companions are marked awakened too, but only anchors activate a fixture and
                    // add to the count.
                    anchorBehavior.MarkAwakened();
                    if (anchorBehavior.IsAnchor)
                    {
                        // Activate the anchor's fixture; if its self-gate fails now, retry once
                        // after a short delay.
                        ActivateAnchorSteeringWithRetry(sapi, dim, encoded.Copy());
                        // Every rigged sail on the hull starts furled. No-op for non-sail chiseled structures.
                        anchorBehavior.Blockentity?
                            .GetBehavior<BEBehaviorChiseledSail>()?.ForceFurl();
                        // The count includes anchors whose fixture activation failed or was
                        // deferred, since the member itself is now awakened.
                        swapped++;
                    }
                }
            }
        }
        // Combined total of swapped dormant blocks and newly awakened chiseled anchors.
        return swapped;
    }

    /// <summary>
    /// Representative fixture front rotations (<see cref="Vintagestory.API.Common.IBlockAccessor.GetBlockEntity"/>, not renderer trackers).
    /// Used by builder flatten — do not instrument renderers.
    /// </summary>
    public static (int? WheelFront, int? SailFront, int? OarFront) ScanRepresentativeFixtureFronts(
        IMiniDimension dim, Cuboidi localBoundingBox)
    {
        // Each family keeps the rotation of the first member found in walk order; a family with no
        // member stays null.
        int? wheel = null, sail = null, oar = null;
        if (dim == null || localBoundingBox == null)
        {
            return (wheel, sail, oar);
        }

        // Same per-cell encoding as the awakening sweep; the shared position must be re-shifted
        // after every Set.
        var encoded = new BlockPos(0, 0, 0, 0);
        for (var x = localBoundingBox.X1; x <= localBoundingBox.X2; x++)
        for (var y = localBoundingBox.Y1; y <= localBoundingBox.Y2; y++)
        for (var z = localBoundingBox.Z1; z <= localBoundingBox.Z2; z++)
        {
            encoded.Set(x, y, z);
            dim.AdjustPosForSubDimension(encoded);
            encoded.SetDimension(1);
            Block b = dim.GetBlockOrNull(encoded.X, encoded.InternalY, encoded.Z, BlockLayersAccess.Solid);
            if (b?.Code?.Path != "chiseledblock")
            {
                continue;
            }

            var behavior = dim.GetBlockEntity(encoded)?.GetBehavior<BEBehaviorDormantMultiblockMember>();
            if (behavior == null || !behavior.IsMember)
            {
                continue;
            }

            var mbid = behavior.MultiblockId ?? "";
            // Only the low two bits are kept, giving a quarter-turn index from 0 to 3; for example
            // 5 becomes 1.
            var rot = behavior.PlacementRotation & 0x03;
            // The checks run in order wheel, oar, sail, so an id containing more than one keyword
            // counts only as the first that matches.
            if (mbid.Contains("wheel"))
            {
                wheel ??= rot;
            }
            else if (mbid.Contains("oar"))
            {
                oar ??= rot;
            }
            else if (mbid.Contains("sail"))
            {
                sail ??= rot;
            }

            // Stop early once every family has a rotation; later members cannot change the
            // first-found values.
            if (wheel != null && sail != null && oar != null)
            {
                return (wheel, sail, oar);
            }
        }

        return (wheel, sail, oar);
    }

    /// <summary>
    /// Same as <see cref="ScanRepresentativeFixtureFronts(IMiniDimension, Cuboidi)"/>, but scans the
    /// overworld AABB between <paramref name="min"/> and <paramref name="max"/> through the world's
    /// block accessor.
    /// </summary>
    public static (int? WheelFront, int? SailFront, int? OarFront) ScanRepresentativeFixtureFrontsInWorld(
        IWorldAccessor world,
        BlockPos min,
        BlockPos max)
    {
        int? wheel = null, sail = null, oar = null;
        // Missing world, accessor or corner returns all three as null rather than throwing.
        if (world?.BlockAccessor == null || min == null || max == null)
        {
            return (wheel, sail, oar);
        }

        var acc = world.BlockAccessor;
        var p = new BlockPos(0, 0, 0, 0);
        // The min and max corners are inclusive and assumed to be ordered per axis; a max below
        // min on any axis walks nothing.
        for (var x = min.X; x <= max.X; x++)
        {
            for (var y = min.Y; y <= max.Y; y++)
            {
                for (var z = min.Z; z <= max.Z; z++)
                {
                    p.Set(x, y, z);
                    if (acc.GetBlock(p)?.Code?.Path != "chiseledblock")
                    {
                        continue;
                    }

                    var behavior = acc.GetBlockEntity(p)
                        ?.GetBehavior<BEBehaviorDormantMultiblockMember>();
                    if (behavior == null || !behavior.IsMember)
                    {
                        continue;
                    }

                    var mbid = behavior.MultiblockId ?? "";
                    // Same two-bit quarter-turn masking as the mini-dimension scan, so both scans
                    // report fronts in the same 0 to 3 range.
                    var rot = behavior.PlacementRotation & 0x03;
                    if (mbid.Contains("wheel"))
                    {
                        wheel ??= rot;
                    }
                    else if (mbid.Contains("oar"))
                    {
                        oar ??= rot;
                    }
                    else if (mbid.Contains("sail"))
                    {
                        sail ??= rot;
                    }

                    if (wheel != null && sail != null && oar != null)
                    {
                        return (wheel, sail, oar);
                    }
                }
            }
        }

        return (wheel, sail, oar);
    }

    private static void ActivateAnchorSteeringWithRetry(ICoreServerAPI sapi, IMiniDimension dim, BlockPos anchorDimPos)
    {
        // The first attempt runs synchronously during the sweep; only a failure schedules the
        // single retry.
        if (TryActivateAnchorSteering(sapi, dim, anchorDimPos, "launch-sweep"))
        {
            return;
        }

        // One retry after 1500 ms gives the lifted block entity time to finish server
        // initialization; its result is only logged, with no further retries.
        sapi.Event.RegisterCallback(_ =>
        {
            TryActivateAnchorSteering(sapi, dim, anchorDimPos, "deferred-retry");
        }, 1500);
    }

    private static bool TryActivateAnchorSteering(
        ICoreServerAPI sapi, IMiniDimension dim, BlockPos anchorDimPos, string stage)
    {
        // The position is re-read from the dimension so the deferred retry sees the block entity
        // as it is at that moment.
        var miniBe = dim.GetBlockEntity(anchorDimPos);
        var anchorBehavior = miniBe?.GetBehavior<BEBehaviorDormantMultiblockMember>();
        if (anchorBehavior == null || !anchorBehavior.IsAnchor)
        {
            // Non-anchors and unknown families return true so they are never retried; there is
            // nothing to activate.
            return true;
        }

        var mbId = anchorBehavior.MultiblockId ?? "";
        BEBehaviorChiseledFixture? activateTarget;
        // Keyword order matches the front scan: wheel, then oar, then sail.
        if (mbId.Contains("wheel"))
        {
            activateTarget = miniBe?.GetBehavior<BEBehaviorChiseledWheelSteering>();
        }
        else if (mbId.Contains("oar"))
        {
            activateTarget = miniBe?.GetBehavior<BEBehaviorChiseledOarRowing>();
        }
        else if (mbId.Contains("sail"))
        {
            activateTarget = miniBe?.GetBehavior<BEBehaviorChiseledSail>();
        }
        else
        {
            return true;
        }

        if (activateTarget == null)
        {
            sapi.Logger.Warning(
                "[RenteVo] [RA:shipyard/awaken-sweep] ({0}) {1} anchor at {2} has "
                + "no chiseled-fixture behavior — AssetsFinalize attach missing? Fixture "
                + "will be inert.", stage, mbId, anchorDimPos);
            // A missing behavior is a configuration problem that a delay cannot fix, but false
            // still triggers the one deferred attempt.
            return false;
        }

        // Activate() is self-gated (awakened + anchor + signature family); it can no-op here
        // when the behavior's Api is not ready yet or subDimId is not resolved yet.
        activateTarget.Activate();
        // Activation success is read back from the fixture because Activate itself returns
        // nothing.
        if (activateTarget.IsActiveFixture)
        {
            return true;
        }

        // The most basic unmet precondition is reported first, so the log names why activation
        // stayed off.
        var reason = activateTarget.Api == null
            ? "behavior Api is null (lifted BE not server-initialized yet)"
            : (!anchorBehavior.IsAwakened
                ? "member not awakened"
                : "self-gate or subDimId failed (see Activate preconditions)");
        sapi.Logger.Warning(
            "[RenteVo] [RA:shipyard/awaken-sweep] ({0}) {1} anchor at {2} awakened but "
            + "its fixture behavior did NOT activate: {3}. A relog (chunk-reload Initialize) "
            + "or right-clicking the fixture retries automatically.",
            stage, mbId, anchorDimPos, reason);
        return false;
    }

    public static int AwakenInventory(ICoreServerAPI sapi, IServerPlayer player)
    {
        if (sapi == null || player?.InventoryManager == null) return 0;

        var awakened = 0;
        // Keeps the carve-only notice to a single chat message per call however many slots hold
        // such stacks.
        var rejectedCarveOnly = false;
        foreach (IInventory inv in player.InventoryManager.Inventories.Values)
        {
            // Null inventories are skipped rather than treated as an error.
            if (inv == null) continue;
            foreach (ItemSlot slot in inv)
            {
                if (slot?.Itemstack == null) continue;
                // Only the three dormant item codes are considered; every other stack is left
                // untouched.
                if (!IsDormantShipwrightStack(slot.Itemstack)) continue;

                // Carve-only dormants are refused: leave the stack dormant and say so once.
                var carveOnlyPath = slot.Itemstack.Collectible?.Code?.Path;
                // Carve-only dormants are checked before building the awakened stack so they are
                // neither converted nor logged as unresolved.
                if (BlockDormantShipwright.IsCarveOnlyDormant(carveOnlyPath))
                {
                    if (!rejectedCarveOnly)
                    {
                        rejectedCarveOnly = true;
                        player.SendMessage(
                            GlobalConstants.GeneralChatGroup,
                            "Your Dormant Oars stay dormant. An Awakened Oar must be carved from a "
                            + "Shipwright's Oar idol — a plain Oars item can no longer be awakened.",
                            EnumChatType.Notification);
                    }
                    continue;
                }

                // A null result means no awakened block could be resolved; the original stack is
                // kept and the miss is logged.
                var awakenedStack = BuildAwakenedStack(sapi, slot.Itemstack);
                if (awakenedStack == null)
                {
                    sapi.Logger.Warning(
                        "[RenteVo] Awakening: could not "
                        + "resolve awakened form for "
                        + $"'{slot.Itemstack.Collectible?.Code}'.");
                    continue;
                }

                // The slot's stack is replaced whole and the slot marked dirty so the change syncs
                // to the client.
                slot.Itemstack = awakenedStack;
                slot.MarkDirty();
                // Counts slots converted, not items; a slot of 4 sails adds 1.
                awakened++;
            }
        }
        return awakened;
    }

    private static bool IsDormantShipwrightStack(ItemStack? stack)
    {
        if (stack == null) return false;
        var code = stack.Collectible?.Code;
        if (code == null) return false;
        // Dormant forms are items only, so a block stack with a matching path is not treated as
        // dormant.
        if (stack.Class != EnumItemClass.Item) return false;
        var path = code.Path;
        return path == "shipwright-dormant-wheel"
            || path == "shipwright-dormant-sails"
            || path == "shipwright-dormant-oars";
    }

    private static ItemStack? BuildAwakenedStack(ICoreServerAPI sapi, ItemStack dormant)
    {
        if (dormant == null) return null;
        var path = dormant.Collectible?.Code?.Path;
        if (path == null) return null;

        // Dormant oars have no mapping, so they resolve to null here even if they pass the
        // carve-only check.
        string? awakenedPath = path switch
        {
            "shipwright-dormant-wheel"  => "awakenedwheel",
            "shipwright-dormant-sails"  => "awakenedsails",
            _ => null,
        };
        if (awakenedPath == null) return null;

        var block = sapi.World.GetBlock(
            new AssetLocation("rentevo", awakenedPath));
        if (block == null) return null;

        // The stack size carries over, so 3 dormant wheels become 3 awakened wheel blocks.
        return new ItemStack(block, dormant.StackSize);
    }
}
