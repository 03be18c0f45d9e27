using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using RenteVo.Idol;
using RenteVo.Shipwright.Behaviors;

namespace RenteVo.Shipwright.Fixtures
{
    /// <summary>
    /// Dormant ship fragment. Held in hand → renders as its composed multiblock shape.
    /// Placed off-ship → dormant footprint of chiseled cells.
    /// Placed on a launched ship → placed and awakened at once.
    ///
    /// Variant via path:
    ///   shipwright-dormant-oars  → carve-only, never swap-awakened
    ///   shipwright-dormant-wheel → rentevo:awakenedwheel
    ///   shipwright-dormant-sails → rentevo:awakenedsails
    /// </summary>
    public class BlockDormantShipwright : Block, IContainedMeshSource
    {
        // Calibration knob for the multiblock footprint rotation; currently neutral.
        private const int PLACEMENT_FACING_TUNE = 0;

        internal const string PlacementDialAttrKey = "ra:oarPlaceQOffset";

        public override bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode)
        {
            // On a launched ship, an item carrying segment data becomes an awakened assembly;
            // without segment data it falls back to a single-block swap.
            if (blockSel != null && IsOnLaunchedShip(blockSel.Position))
            {
                var launchedSegments = DormantAssemblyData.TryRead(itemstack);
                if (launchedSegments != null && launchedSegments.Count > 0)
                {
                    return TryPlaceAsAwakenedAssembly(world, byPlayer, itemstack, blockSel, launchedSegments, ref failureCode);
                }
                return TryPlaceAsAwakened(world, byPlayer, itemstack, blockSel, ref failureCode);
            }

            // Multiblock fragment — place its footprint into the world as dormant chiseled cells.
            var segments = DormantAssemblyData.TryRead(itemstack);
            if (segments != null && segments.Count > 0)
            {
                return TryPlaceAsMultiblockAssembly(world, byPlayer, itemstack, blockSel, segments, ref failureCode);
            }

            return base.TryPlaceBlock(world, byPlayer, itemstack, blockSel, ref failureCode);
        }

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            // While dormant in the world, interacting only tells the player why nothing happens.
            if (world?.Side != EnumAppSide.Server || byPlayer is not IServerPlayer sp) return true;
            string name = ResolveDisplayName();
            sp.SendMessage(0,
                $"This {name} is dormant. It only awakens once the ship is launched.",
                EnumChatType.Notification);
            return true;
        }

        internal static bool IsOnLaunchedShip(BlockPos pos)
        {
            // Ground is dimension 0; launched ships live in dimensions >= 1.
            return pos != null && pos.dimension >= 1;
        }

        private bool TryPlaceAsAwakened(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode)
        {
            // Carve-only dormants (Oars) are never awakened by placement; they are placed as plain dormant blocks.
            if (IsCarveOnlyDormant(Code?.Path))
            {
                (byPlayer as IServerPlayer)?.SendMessage(0,
                    "These Oars stay dormant. An Awakened Oar must be carved from a Shipwright's Oar idol — a plain Oars block can no longer be awakened.",
                    EnumChatType.Notification);
                return base.TryPlaceBlock(world, byPlayer, itemstack, blockSel, ref failureCode);
            }

            string awakenedCode = AwakenedBlockCodeFor(Code?.Path);
            // A path that maps to no awakened block (an unknown variant) is placed as a plain
            // dormant block.
            if (awakenedCode == null) return base.TryPlaceBlock(world, byPlayer, itemstack, blockSel, ref failureCode);

            Block awakenedBlock = world.GetBlock(new AssetLocation(awakenedCode));
            if (awakenedBlock == null)
            {
                failureCode = "awakened-block-missing";
                return false;
            }

            ItemStack placementStack = new ItemStack(awakenedBlock, 1);
            // A fresh one-item stack of the awakened block is placed, so no dormant item data
            // carries over.
            return awakenedBlock.TryPlaceBlock(world, byPlayer, placementStack, blockSel, ref failureCode);
        }

        public static string AwakenedBlockCodeFor(string dormantPath) => dormantPath switch
        {
            "shipwright-dormant-wheel" => "rentevo:awakenedwheel",
            "shipwright-dormant-sails" => "rentevo:awakenedsails",
            _ => null
        };

        /// <summary>
        /// Dormants with NO standalone awakening. Oars are carve-only — an Awakened Oar is
        /// only obtained by carving it out of an oar idol.
        /// </summary>
        public static bool IsCarveOnlyDormant(string dormantPath) =>
            dormantPath == "shipwright-dormant-oars";

        private string ResolveDisplayName() => Code?.Path switch
        {
            "shipwright-dormant-oars" => "Dormant Oars",
            "shipwright-dormant-wheel" => "Dormant Wheel",
            "shipwright-dormant-sails" => "Dormant Sails",
            _ => "Dormant Shipwright fragment"
        };

        public static ItemStack GetDormantDropForAwakened(IWorldAccessor world, string awakenedPath)
        {
            var dormantPath = awakenedPath switch
            {
                "awakenedoar" => "rentevo:shipwright-dormant-oars",
                "awakenedwheel" => "rentevo:shipwright-dormant-wheel",
                "awakenedsails" => "rentevo:shipwright-dormant-sails",
                _ => null
            };
            // Unknown awakened paths drop nothing.
            if (dormantPath == null) return null;

            var herbBlock = world.GetBlock(new AssetLocation(dormantPath));
            return herbBlock == null ? null : new ItemStack(herbBlock, 1);
        }

        /// <summary>
        /// Replace the dormant block at <paramref name="pos"/> with its awakened
        /// sibling, or awaken the whole multiblock assembly the position belongs to.
        ///
        /// Returns true when a swap happened, false for any no-op (block missing,
        /// non-dormant-shipwright, carve-only dormant, awakened block code missing).
        /// No hand required, no dormant drop-back: the dormant block is simply
        /// gone and the awakened block occupies its slot.
        /// </summary>
        public static bool TryAwakenAtPos(ICoreServerAPI sapi, BlockPos pos)
        {
            if (sapi == null || pos == null) return false;

            // Multi-block path: if this position holds an assembled dormant fixture member,
            // awaken the whole assembly instead of swapping a single block.
            if (sapi.World.BlockAccessor.GetBlockEntity(pos)?.GetBehavior<BEBehaviorDormantMultiblockMember>() is { IsMember: true } earlyMember)
            {
                return AwakenMultiblockAssemblyInPlace(sapi, earlyMember);
            }

            var blockAtPos = sapi.World.BlockAccessor.GetBlock(pos);
            if (blockAtPos is not BlockDormantShipwright) return false;

            // A carve-only dormant (Oars) is never swap-awakened — only carving unlocks it.
            if (IsCarveOnlyDormant(blockAtPos.Code?.Path))
            {
                sapi.Logger.Notification(
                    "[RenteVo] [RA:shipyard/awaken-sweep] {0} at {1} is carve-only since #261 — left dormant. Only a Dormant popped from a carved Shipwright's Oar idol awakens into a working oar.",
                    blockAtPos.Code?.Path, pos);
                return false;
            }

            string awakenedCode = AwakenedBlockCodeFor(blockAtPos.Code?.Path);
            if (awakenedCode == null) return false;

            var awakenedBlock = sapi.World.GetBlock(new AssetLocation(awakenedCode));
            if (awakenedBlock == null) return false;

            var placementStack = new ItemStack(awakenedBlock, 1);
            // SetBlock alone doesn't call OnBlockPlaced, so force the call here so the
            // awakened fixture is wired up the same way a player-driven placement would.
            sapi.World.BlockAccessor.SetBlock(0, pos);
            sapi.World.BlockAccessor.SetBlock(awakenedBlock.BlockId, pos);
            try
            {
                // A throw here is logged and ignored. The block is already swapped, so the method
                // still returns true.
                awakenedBlock.OnBlockPlaced(sapi.World, pos, placementStack);
            }
            catch (Exception ex)
            {
                sapi.Logger.Warning(
                    $"[RenteVo] OnBlockPlaced for awakened {awakenedBlock.Code} at {pos} threw: {ex.Message}. " +
                    $"Block placed; post-place hook skipped — fixture may need manual re-place if its BE setup didn't run.");
            }
            return true;
        }

        internal static int PlacementRotationFromYaw(float yawRadians, int dialOffset)
        {
            // Rounds yaw to the nearest quarter turn, adds the dial and wraps into 0..3. Example:
            // yaw 3.0 rad is about 1.91 quarters, which rounds to 2; with dial 3, (2+3) mod 4 = 1.
            // GameMath.Mod keeps negative yaw or dial in range, so -1 becomes 3.
            return GameMath.Mod((int)Math.Round(yawRadians / GameMath.PIHALF) + dialOffset, 4);
        }

        internal static int PlacementRotationFor(IPlayer byPlayer, bool allowDial)
        {
            // A player with no entity always gets rotation 0.
            if (byPlayer?.Entity is not { } entity) return 0;

            int dial = 0;
            if (allowDial && entity.WatchedAttributes is TreeAttribute attrs)
                dial = attrs.GetInt(PlacementDialAttrKey, 0);
            return PlacementRotationFromYaw(entity.Pos.Yaw, dial);
        }

        internal static bool UsesPlacementDial(string dormantPath)
        {
            // Paths that are not in the registry never use the dial.
            return DormantPlacementRegistry.TryGet(dormantPath, out DormantPlacementFamily family) && family.UsesPlacementDial;
        }

        internal static BlockPos ResolvePlacementAnchor(IWorldAccessor world, BlockSelection sel, Block heldBlock)
        {
            if (world?.BlockAccessor == null || sel?.Position == null || heldBlock == null) return null;

            BlockPos anchor = sel.Position.Copy();
            Block existing = world.BlockAccessor.GetBlock(anchor);
            // A selection the game has already offset is used as it stands; offsetting again would
            // place the block one cell too far.
            if (sel.DidOffset) return anchor;

            // If the clicked block can't be replaced, placement moves to the neighbour on the
            // clicked face. With no face recorded there is no neighbour to pick, so the method
            // returns null.
            if (existing == null || !existing.IsReplacableBy(heldBlock))
            {
                if (sel.Face == null) return null;
                anchor.Offset(sel.Face);
            }
            return anchor;
        }

        internal static bool TryBuildFootprint(IWorldAccessor world, BlockPos anchorPos, IReadOnlyList<DormantSegment> segments, int q, List<BlockPos> cellPositions, out int blockedIndex)
        {
            blockedIndex = -1;
            cellPositions.Clear();
            if (world?.BlockAccessor == null || anchorPos == null || segments == null) return false;

            for (int i = 0; i < segments.Count; i++)
            {
                var seg = segments[i];
                var (rdx, rdz) = DormantAssemblyData.RotatePlacementOffset(seg.Dx, seg.Dz, q);
                BlockPos target = anchorPos.AddCopy(rdx, seg.Dy, rdz);
                cellPositions.Add(target);

                // Only the first blocked segment is recorded, but every target is still added, so
                // cellPositions always ends with one entry per segment. Callers can then index it
                // by blockedIndex.
                if (blockedIndex < 0)
                {
                    Block existing = world.BlockAccessor.GetBlock(target);
                    // A missing block, or a block with Replaceable at zero or below, counts as
                    // occupied.
                    if (existing == null || existing.Replaceable <= 0) blockedIndex = i;
                }
            }
            return blockedIndex < 0;
        }

        private bool TryPlaceAsMultiblockAssembly(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, List<DormantSegment> segments, ref string failureCode, bool awakenImmediately = false)
        {
            if (blockSel?.Position == null)
            {
                failureCode = "noposition";
                return false;
            }

            Block chiselBlock = world.GetBlock(new AssetLocation("game", "chiseledblock"));
            if (chiselBlock == null)
            {
                failureCode = "nochiseledblock";
                return false;
            }

            BlockPos anchorPos = blockSel.Position.Copy();
            int rotationQ = PlacementRotationFor(byPlayer, UsesPlacementDial(Code?.Path));
            var cellPositions = new List<BlockPos>(segments.Count);

            if (!TryBuildFootprint(world, anchorPos, segments, rotationQ, cellPositions, out int blockedIndex))
            {
                failureCode = "multiblockcellobstructed";
                // Bounds are checked because an early return on null input leaves blockedIndex at
                // -1 and the list empty. In that case the anchor is reported instead.
                string blockedCell = blockedIndex >= 0 && blockedIndex < cellPositions.Count
                    ? cellPositions[blockedIndex].ToString()
                    : anchorPos.ToString();
                (byPlayer as IServerPlayer)?.SendMessage(
                    0,
                    $"Can't place the {ResolveDisplayName()} — the cell at {blockedCell} is occupied. Clear the full footprint first.",
                    EnumChatType.Notification);
                return false;
            }

            // The footprint is checked on both sides, but cells are only written on the server.
            // The client returns true so its prediction agrees with the server.
            if (world.Side != EnumAppSide.Server) return true;

            // A missing template id becomes "", which is then used as the display-name lookup key.
            string multiblockId = itemstack.Attributes.GetString("multiblockTemplateId", "") ?? "";
            string displayName = ResolveAssemblyDisplayName(multiblockId);

            var marker = PlaceAssemblyCells(world, chiselBlock.BlockId, segments, cellPositions, anchorPos, rotationQ, multiblockId, displayName, awakenImmediately);
            // awakenImmediately is true only when the call comes from TryPlaceAsAwakenedAssembly.
            if (awakenImmediately)
            {
                // Only the launched-ship path activates the fixture; the dormant path must not.
                BEBehaviorChiseledFixture.ActivateAllOn(marker?.Blockentity);
            }
            return true;
        }

        internal static string ResolveAssemblyDisplayName(string multiblockId)
        {
            var manifest = RenteVoModSystem.MultiblockManifests?.Get(multiblockId);
            // Falls back to the raw id when there is no manifest, and to the manifest id when its
            // language key is missing.
            return manifest == null
                ? multiblockId
                : Lang.GetIfExists(manifest.DisplayNameLangKey) ?? manifest.MultiblockId;
        }

        /// <summary>
        /// Materialise the footprint cells as dormant multiblock members. Split out of
        /// <see cref="TryPlaceAsMultiblockAssembly"/> so other callers that reconstruct an
        /// assembly from its <see cref="DormantSegment"/>s produce the same piece as one
        /// placed from the item.
        /// Returns the anchor member, or null when the marker behavior failed to attach.
        /// </summary>
        internal static BEBehaviorDormantMultiblockMember PlaceAssemblyCells(
            IWorldAccessor world, int chiselBlockId, IReadOnlyList<DormantSegment> segments,
            IReadOnlyList<BlockPos> cellPositions, BlockPos anchorPos, int q,
            string multiblockId, string displayName, bool awakenImmediately)
        {
            BEBehaviorDormantMultiblockMember marker = null;
            for (int i = 0; i < segments.Count; i++)
            {
                var seg = segments[i];
                BlockPos target = cellPositions[i];
                // The anchor is the segment at offset (0,0,0). If no segment has that offset,
                // marker stays null and member positions are never recorded.
                bool isAnchor = seg.Dx == 0 && seg.Dy == 0 && seg.Dz == 0;

                world.BlockAccessor.SetBlock(chiselBlockId, target);
                Vintagestory.API.Common.BlockEntity be = world.BlockAccessor.GetBlockEntity(target);
                if (be is BlockEntityMicroBlock mbe)
                {
                    // When q is 0 the segment's own cuboid array is used without rotating it.
                    uint[] rotated = q == 0 ? seg.Cuboids : IdolValidator.RotateCuboidsY(seg.Cuboids, q);
                    mbe.VoxelCuboids.Clear();
                    foreach (uint cub in rotated) mbe.VoxelCuboids.Add(cub);
                    mbe.BlockIds = ResolveMaterialIds(world, seg.MaterialCodes);
                    mbe.BlockName = "Dormant " + displayName;
                    mbe.MarkDirty(true);
                }

                var member = be?.GetBehavior<BEBehaviorDormantMultiblockMember>();
                if (member != null)
                {
                    member.MultiblockId = multiblockId;
                    member.SubcomponentId = seg.SubcomponentId;
                    member.IsAnchor = isAnchor;
                    member.IsAwakened = false;
                    member.PlacementRotation = q;
                    member.AnchorPos = anchorPos.Copy();
                    // IsAwakened is reset to false first, so a rebuilt cell never keeps a stale
                    // flag. Only the awakenImmediately path sets it again.
                    if (awakenImmediately) member.MarkAwakened();
                    be.MarkDirty(true);
                    if (isAnchor) marker = member;
                }
            }

            // The list is reused if it already is a List; otherwise it is copied.
            marker?.SetMemberPositions(cellPositions is List<BlockPos> l ? l : new List<BlockPos>(cellPositions));
            return marker;
        }

        /// <summary>
        /// Rigidly rotate a PLACED assembly one step and leave it placed.
        ///
        /// <para>Works in the DORMANT state and, for oars / wheel / sails, in the AWAKENED
        /// state too.</para>
        ///
        /// <para>The footprint is re-emitted about the ANCHOR (see
        /// <see cref="DormantAssemblyData.ResolveAssemblyValidated"/>) and the step is added to
        /// the piece's current rotation. The anchor keeps its world coordinates; only the
        /// pattern turns.</para>
        /// </summary>
        /// <returns>true once the rotated footprint is in the world.</returns>
        internal static bool TryRotatePlacedAssembly(
            IWorldAccessor world, BEBehaviorDormantMultiblockMember member, int direction, IPlayer byPlayer)
        {
            if (world == null || member == null || !member.IsMember) return false;
            // Only single steps are allowed; other direction values are refused without changing
            // anything.
            if (direction != 1 && direction != -1) return false;

            var anchor = DormantAssemblyData.ResolveAssemblyValidated(world, member);
            var anchorPos = anchor?.Blockentity?.Pos;
            if (anchor == null || anchorPos == null)
                return RefuseRotate(byPlayer, "its cells don't currently agree on which assembly they belong to. Break one cell and re-place it to rebuild the link.");

            // Either flag is enough to treat the piece as awakened. That covers the fallback in
            // AwakenMultiblockAssemblyInPlace, which may mark only the single member.
            bool awakened = anchor.IsAwakened || member.IsAwakened;
            if (awakened && !IsRotatableWhileAwakened(anchor.MultiblockId))
            {
                (byPlayer as IServerPlayer)?.SendMessage(0,
                    $"The awakened {ResolveAssemblyDisplayName(anchor.MultiblockId)} " +
                    $"is fixed in place — break it and place it again to face " +
                    $"it a new way.", EnumChatType.Notification);
                return false;
            }

            // An awakened part can carry a rider or belong to a ship that is recovering —
            // refuse rather than rotate under either. Refused = unchanged.
            if (awakened && !AwakenedRotationPreconditionsMet(anchor, byPlayer)) return false;

            var oldCells = anchor.GetMemberPositions();
            if (oldCells == null || oldCells.Count == 0)
                return RefuseRotate(byPlayer, "its anchor has no record of which cells belong to it.");

            // Read the pattern — and its material mapping — OUT of the world first, so a
            // refusal can't leave the assembly half torn-down.
            var segments = DormantAssemblyData.ReadAssemblyCanonical(world, anchor, anchorPos, oldCells);
            if (segments == null || segments.Count == 0)
                return RefuseRotate(byPlayer, "its carved cells could not be read back — one of them is missing or is no longer a chiseled block.");

            // Masking with & 3 keeps a stored rotation outside 0..3 from escaping the range before
            // the step is added. Example: stored 3 with direction +1 wraps to 0, and stored 0 with
            // direction -1 wraps to 3.
            int newQ = GameMath.Mod((anchor.PlacementRotation & 3) + direction, 4);

            // Check the new footprint's LANDING spots, tolerating any cell already within the
            // old footprint (those were ours a tick ago).
            var mine = new HashSet<BlockPos>(oldCells);
            var newCells = new List<BlockPos>(segments.Count);
            foreach (var seg in segments)
            {
                var (rdx, rdz) = DormantAssemblyData.RotatePlacementOffset(seg.Dx, seg.Dz, newQ);
                var target = anchorPos.AddCopy(rdx, seg.Dy, rdz);
                if (!mine.Contains(target))
                {
                    var tb = world.BlockAccessor.GetBlock(target);
                    if (tb == null || tb.Replaceable <= 0)
                    {
                        (byPlayer as IServerPlayer)?.SendMessage(0,
                            $"No room to turn the {ResolveAssemblyDisplayName(anchor.MultiblockId)} — " +
                            $"the cell at {target} is blocked.", EnumChatType.Notification);
                        return false;
                    }
                }
                newCells.Add(target);
            }

            string multiblockId = anchor.MultiblockId;
            var chiselBlock = world.GetBlock(new AssetLocation("game", "chiseledblock"));
            if (chiselBlock == null)
                return RefuseRotate(byPlayer, "game:chiseledblock did not resolve — that is an install problem, not something you did.");
            var origin = anchorPos.Copy();

            // For an AWAKENED part, capture the fixture's rotation state before tearing down,
            // so it can be restored onto the rebuilt assembly.
            var chiselHere = awakened ? BEBehaviorChiseledFixture.CaptureRotationStateFrom(anchor.Blockentity) : null;

            // The old cells are cleared first so the new footprint can reuse positions that
            // overlap the old one. The anchor keeps its world coordinates through origin.
            DormantAssemblyData.TearDownAssembly(world, anchor, null);
            var newAnchor = PlaceAssemblyCells(world, chiselBlock.BlockId, segments, newCells, origin, newQ, multiblockId,
                ResolveAssemblyDisplayName(multiblockId), awakened);
            if (awakened)
            {
                BEBehaviorChiseledFixture.ActivateAllOn(newAnchor?.Blockentity);
                BEBehaviorChiseledFixture.RestoreRotationStateOnto(newAnchor?.Blockentity, chiselHere);
            }
            return true;
        }

        // Only oars, wheels and sails stay rotatable once awakened; every other piece is fixed.
        internal static bool IsRotatableWhileAwakened(string multiblockId)
        {
            // This is a substring test that ignores case, so any id containing "oar", "wheel" or
            // "sail" qualifies.
            return multiblockId != null
                && (multiblockId.Contains("oar", StringComparison.OrdinalIgnoreCase) ||
                    multiblockId.Contains("wheel", StringComparison.OrdinalIgnoreCase) ||
                    multiblockId.Contains("sail", StringComparison.OrdinalIgnoreCase));
        }

        private static bool RefuseRotate(IPlayer byPlayer, string why)
        {
            (byPlayer as IServerPlayer)?.SendMessage(0, "Can't turn that assembly — " + why, EnumChatType.Notification);
            return false;
        }

        /// <summary>An awakened part must not turn under a seated rider or on a ship that is
        /// recovering from terrain collision.</summary>
        private static bool AwakenedRotationPreconditionsMet(BEBehaviorDormantMultiblockMember anchor, IPlayer byPlayer)
        {
            var be = anchor.Blockentity;
            if (BEBehaviorChiseledFixture.HasSeatedRider(be))
            {
                (byPlayer as IServerPlayer)?.SendMessage(0,
                    Lang.Get("rentevo:oar-rotate-occupied"), EnumChatType.Notification);
                return false;
            }
            var ship = BEBehaviorChiseledFixture.HostShipOf(be);
            // Only an IsRecovering value of exactly true blocks the turn; a missing ship or
            // behavior lets it go ahead.
            if (ship?.GetBehavior<EntityBehaviorShipTerrainCollision>()?.IsRecovering == true)
            {
                (byPlayer as IServerPlayer)?.SendMessage(0,
                    Lang.Get("rentevo:oar-rotate-recovering"), EnumChatType.Notification);
                return false;
            }
            return true;
        }

        private bool TryPlaceAsAwakenedAssembly(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, List<DormantSegment> segments, ref string failureCode)
        {
            // Fixture limit: refuse the placement before any cell is written.
            FixtureLimitChecker.FixtureType? fixtureType = FixtureTypeForDormantPath(Code?.Path);
            // The limit is only checked when the path maps to a fixture type and a position
            // exists; otherwise placement goes ahead unchecked.
            if (fixtureType.HasValue && blockSel?.Position != null &&
                !FixtureLimitChecker.CanPlace(world, byPlayer, blockSel.Position, fixtureType.Value))
            {
                failureCode = "shipfixturelimit";
                return false;
            }

            return TryPlaceAsMultiblockAssembly(world, byPlayer, itemstack, blockSel, segments, ref failureCode, awakenImmediately: true);
        }

        private static FixtureLimitChecker.FixtureType? FixtureTypeForDormantPath(string path) => path switch
        {
            "shipwright-dormant-wheel" => FixtureLimitChecker.FixtureType.Wheel,
            "shipwright-dormant-sails" => FixtureLimitChecker.FixtureType.Sails,
            "shipwright-dormant-oars" => FixtureLimitChecker.FixtureType.Oar,
            _ => null
        };

        /// <summary>
        /// Activate ALL cells of an assembled dormant fixture in place,
        /// keyed by <paramref name="member"/>.
        ///
        /// Mirrors <see cref="TryAwakenAtPos"/> for the multiblock case:
        /// marks every member awakened, activates the bound fixture and
        /// furls a sail.
        ///
        /// Returns false only for null arguments; an unresolvable assembly
        /// falls back to marking the single member awakened.
        /// </summary>
        public static bool AwakenMultiblockAssemblyInPlace(
            ICoreServerAPI sapi,
            BEBehaviorDormantMultiblockMember member)
        {
            if (sapi == null || member == null) return false;
            var anchor = DormantAssemblyData.ResolveAssemblyValidated(sapi.World, member);
            // Returns true even on this fallback path. Only null arguments yield false.
            if (anchor == null)
            {
                // Couldn't resolve — fall back to single-cell mark.
                member.MarkAwakened();
                return true;
            }

            var positions = anchor.GetMemberPositions();
            if (positions == null || positions.Count == 0)
            {
                anchor.MarkAwakened();
                return true;
            }

            foreach (var pos in positions)
            {
                var be = sapi.World.BlockAccessor.GetBlockEntity(pos);
                var behavior = be?.GetBehavior<BEBehaviorDormantMultiblockMember>();
                // Positions whose block entity is gone or lacks the member behavior are skipped
                // silently.
                behavior?.MarkAwakened();
            }

            BEBehaviorChiseledFixture.ActivateAllOn(anchor.Blockentity);

            // Furl a sail after awakening; a no-op for fixtures without a sail behavior.
            anchor.Blockentity?.GetBehavior<BEBehaviorChiseledSail>()?.ForceFurl();
            return true;
        }

        /// <summary>
        /// Codes → runtime block ids. Unresolvable codes fall back to granite so the
        /// micro block mesh never gets a dangling id.
        /// </summary>
        internal static int[] ResolveMaterialIds(IWorldAccessor world, string[] codes)
        {
            // If granite itself doesn't resolve, the fallback id is 0. Empty or null codes yield a
            // one-element array, so BlockIds is never empty.
            int fallback = world.GetBlock(new AssetLocation("game", "rock-granite"))?.BlockId ?? 0;
            if (codes == null || codes.Length == 0) return new[] { fallback };
            var ids = new int[codes.Length];
            for (int i = 0; i < codes.Length; i++)
                ids[i] = world.GetBlock(new AssetLocation(codes[i]))?.BlockId ?? fallback;
            return ids;
        }

        // ---------------------------------------------------------------------
        // In-hand model swap to the composed assembly mesh
        // ---------------------------------------------------------------------

        // Composed-mesh cache keyed by a hash of (geometry + material codes)
        // across all segments. Per-assembly so each distinct fragment gets its
        // own cached mesh.
        private readonly Dictionary<string, MultiTextureMeshRef> _composedMeshCache = new();

        public override void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack, EnumItemRenderTarget target, ref ItemRenderInfo renderinfo)
        {
            var segments = DormantAssemblyData.TryRead(itemstack);
            if (segments == null || segments.Count == 0)
            {
                base.OnBeforeRender(capi, itemstack, target, ref renderinfo);
                return;
            }

            string cacheKey = ComposeCacheKey(segments);
            // A cached null reference is treated as missing and rebuilt.
            if (!_composedMeshCache.TryGetValue(cacheKey, out var composedRef) || composedRef == null)
            {
                MeshData composedMesh = BuildComposedMesh(capi, segments);
                if (composedMesh == null)
                {
                    base.OnBeforeRender(capi, itemstack, target, ref renderinfo);
                    return;
                }

                // Uploaded references are owned by this cache and released in OnUnloaded.
                composedRef = capi.Render.UploadMultiTextureMesh(composedMesh);
                _composedMeshCache[cacheKey] = composedRef;
            }

            renderinfo.ModelRef = composedRef;
            // Transform is left untouched — the composed mesh is already normalized inside
            // BuildComposedMesh.
        }

        /// <summary>
        /// IContainedMeshSource — exposes the same composed mesh used by OnBeforeRender
        /// so contained and in-hand renders match.
        /// </summary>
        public MeshData GenMesh(ItemSlot slot, ITextureAtlasAPI targetAtlas, BlockPos atBlockPos)
        {
            var capi = api as ICoreClientAPI;
            var segments = DormantAssemblyData.TryRead(slot?.Itemstack);
            if (capi == null || segments == null || segments.Count == 0)
                return new MeshData(4, 6, false, true, true, true);

            return BuildComposedMesh(capi, segments) ?? new MeshData(4, 6, false, true, true, true);
        }

        public string GetMeshCacheKey(ItemSlot slot)
        {
            var segments = DormantAssemblyData.TryRead(slot?.Itemstack);
            if (segments == null || segments.Count == 0)
                return Code?.ToShortString() ?? "dormant-shipwright";
            return ComposeCacheKey(segments);
        }

        private MeshData BuildComposedMesh(ICoreClientAPI capi, List<DormantSegment> segments)
        {
            int granite = capi.World.GetBlock(new AssetLocation("game", "rock-granite"))?.BlockId ?? 0;

            // Compute combined AABB across all segments so the composed mesh can be
            // normalized into a single [0,1] cell instead of rendering at full size.
            int minX = int.MaxValue, minY = int.MaxValue, minZ = int.MaxValue;
            int maxX = int.MinValue, maxY = int.MinValue, maxZ = int.MinValue;
            foreach (var seg in segments)
            {
                // Bounds come only from the offsets; each segment spans exactly one cell.
                if (seg.Dx < minX) minX = seg.Dx; if (seg.Dy < minY) minY = seg.Dy; if (seg.Dz < minZ) minZ = seg.Dz;
                if (seg.Dx > maxX) maxX = seg.Dx; if (seg.Dy > maxY) maxY = seg.Dy; if (seg.Dz > maxZ) maxZ = seg.Dz;
            }
            // Example: offsets from x=-1 to x=1 give spanX 3. With spanY 1 and spanZ 2, span is 3.
            int spanX = (maxX - minX) + 1;
            int spanY = (maxY - minY) + 1;
            int spanZ = (maxZ - minZ) + 1;
            int span = Math.Max(spanX, Math.Max(spanY, spanZ));
            // This only triggers with no segments, when the min and max values are still at their
            // extremes. Callers already return early on an empty list.
            if (span <= 0) return null;

            MeshData combined = null;
            foreach (var seg in segments)
            {
                // Segments with no cuboids are skipped, but they still count toward the bounds, so
                // they still affect scale and centering.
                if (seg.Cuboids == null || seg.Cuboids.Length == 0) continue;
                int[] matIds = new int[seg.MaterialCodes.Length];
                for (int i = 0; i < matIds.Length; i++)
                {
                    var mb = capi.World.GetBlock(new AssetLocation(seg.MaterialCodes[i]));
                    matIds[i] = mb?.BlockId ?? granite;
                }
                var segMesh = BlockEntityMicroBlock.CreateMesh(
                    capi, new List<uint>(seg.Cuboids), matIds, null, null);
                if (segMesh == null) continue;
                // Translate each segment's mesh by its (dx, dy, dz) footprint offset
                // relative to the AABB minimum.
                segMesh.Translate(seg.Dx - minX, seg.Dy - minY, seg.Dz - minZ);
                if (combined == null) combined = segMesh;
                else combined.AddMeshData(segMesh);
            }

            if (combined == null) return null;

            // Normalize the composed mesh into a [0,1] cell:
            // 1. Scale uniformly by 1/span
            // 2. Translate so the scaled AABB is centered in the cell.
            float scaleInv = 1f / span;
            combined.Scale(new Vec3f(0f, 0f, 0f), scaleInv, scaleInv, scaleInv);
            // Centres the smaller axes. Example: with span 3 and spanY 1, Y is offset by (1 - 1/3)
            // * 0.5 ≈ 0.333.
            combined.Translate(
                (1f - (spanX * scaleInv)) * 0.5f,
                (1f - (spanY * scaleInv)) * 0.5f,
                (1f - (spanZ * scaleInv)) * 0.5f);

            // Fill every color byte with 255 so the mesh renders opaque in every render path.
            byte[] rgba = combined.Rgba;
            // Assumes Rgba is non-null on the combined mesh.
            rgba.AsSpan().Fill(255);
            return combined;
        }

        private static string ComposeCacheKey(List<DormantSegment> segments)
        {
            unchecked
            {
                // Overflow wraps on purpose inside unchecked. A collision between two different
                // assemblies would make them share one cached mesh. string.GetHashCode differs
                // between processes, so keys are only stable within a session.
                int hash = segments.Count;
                foreach (var seg in segments)
                {
                    hash = hash * 31 + seg.Dx;
                    hash = hash * 31 + seg.Dy;
                    hash = hash * 31 + seg.Dz;
                    if (seg.Cuboids != null)
                        foreach (uint cub in seg.Cuboids) hash = hash * 31 + (int)cub;
                    if (seg.MaterialCodes != null)
                        foreach (string m in seg.MaterialCodes) hash = hash * 31 + (m?.GetHashCode() ?? 0);
                }
                return "raDormantMb-" + hash;
            }
        }

        public override void OnUnloaded(ICoreAPI api)
        {
            foreach (var kvp in _composedMeshCache)
            {
                // Frees the GPU meshes uploaded in OnBeforeRender before the cache is emptied.
                kvp.Value?.Dispose();
            }
            _composedMeshCache.Clear();
            base.OnUnloaded(api);
        }
    }
}
