/*
 * Block behavior on a multiblock core that checks the surrounding layout on right-click and, on
 * the server, swaps each structure slot for a dummy block. The AMMultiblockStructure and its
 * rotation come from the behavior's JSON properties and the block's side variant. InitForUse is
 * called again before each validation or dismantle, so its transformed offsets match the current
 * rotation. Forming records each replaced block's id in the dummy entity and then notifies the
 * core entity. Dismantling reads those ids back to restore the blocks and notifies the core again.
 * The client side only highlights problems and shows chat messages.
 */
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace IndustrialStory
{
    // ===========================================================================
    // BlockBehaviorMultiBlock
    //
    // PURPOSE:
    // Block behavior that enables multiblock structure formation when a player
    // right-clicks the core block. Validates the structure based on the core's
    // horizontal orientation, then replaces non-core structure blocks with
    // dummy blocks.
    //
    // KEY FEATURES:
    // Validation and placement both rotate the structure by the core orientation
    // (0/90/180/270 degrees).
    // ===========================================================================
    public class MultiblockBehavior : BlockBehavior
    {
        /// <summary>
        /// One instance per block type, shared by every placed core of that block, which is why
        /// InitForUse is repeated before use.
        /// </summary>
        public AMMultiblockStructure Structure { get; private set; }
        public AssetLocation DummyBlockCode { get; private set; }
        /// <summary>
        /// Block numbers whose slots are checked but never replaced by dummies; null means every
        /// slot is replaced.
        /// </summary>
        public HashSet<int> ValidateOnlyBlockNumbers { get; private set; }

        public MultiblockBehavior(Block block) : base(block) { }

        public override void Initialize(JsonObject properties)
        {
            base.Initialize(properties);

            JsonObject structureJson = properties["multiblockStructure"];
            if (structureJson.Exists)
            {
                // Without a multiblockStructure entry, an empty structure is used.
                Structure = structureJson.AsObject<AMMultiblockStructure>(null);
            }
            else
            {
                Structure = new AMMultiblockStructure();
            }

            string dummyCode = properties["dummyBlockCode"].AsString("industrialstory:multiblock-dummy");
            DummyBlockCode = new AssetLocation(dummyCode);

            int[] onlyNumbers = properties["validateOnlyBlockNumbers"].AsArray<int>(null);
            ValidateOnlyBlockNumbers = onlyNumbers != null ? new HashSet<int>(onlyNumbers) : null;

            Structure.InitForUse(RotationY);
        }

        // Yaw the structure by the core block's horizontal orientation.
        public int RotationY
        {
            get
            {
                // Missing variants count as north. E.g. side "south" yields 180, and "east" yields
                // 270.
                string side = block.Variant["side"] ?? block.Variant["horizontalorientation"] ?? "north";
                switch (side)
                {
                    case "east": return 270;
                    case "south": return 180;
                    case "west": return 90;
                    default: return 0;
                }
            }
        }

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling)
        {
            IMultiblockCore core = world.BlockAccessor.GetBlockEntity(blockSel.Position) as IMultiblockCore;

            // A formed core passes the click on to its regular handling. An unformed core stops
            // the default and tries to form instead.
            if (core != null && core.IsFormed)
            {
                handling = EnumHandling.PassThrough;
                return false;
            }

            handling = EnumHandling.PreventDefault;
            return TryFormMultiblock(world, byPlayer, blockSel.Position);
        }

        public bool TryFormMultiblock(IWorldAccessor world, IPlayer byPlayer, BlockPos corePos)
        {
            // Runs on both sides with the same check. The client only shows feedback, and the
            // server alone changes the world.
            Structure.InitForUse(RotationY);
            world.Api.Logger.Debug($"[Multiblock] Validating structure at {corePos}, rotation {RotationY} deg");
            world.Api.Logger.Debug($"[Multiblock] Structure has {Structure.BlockNumbers?.Count ?? 0} block types, {Structure.Offsets?.Count ?? 0} offsets");
            // The result is the number of slots that do not hold their expected block; zero means
            // the layout is complete.
            int incompleteCount = Structure.InCompleteBlockCount(world, corePos);
            world.Api.Logger.Debug($"[Multiblock] Incomplete count: {incompleteCount}");

            if (incompleteCount == 0)
            {
                if (world.Side == EnumAppSide.Client)
                {
                    Structure.ClearHighlights(world, byPlayer);
                    (world.Api as ICoreClientAPI)?.ShowChatMessage(Lang.Get("industrialstory:multiblock-formed"));
                }

                if (world.Side == EnumAppSide.Server)
                {
                    FormMultiblock(world, corePos);
                }
                return true;
            }

            if (world.Side == EnumAppSide.Client)
            {
                Structure.HighlightIncompleteParts(world, byPlayer, corePos);
                (world.Api as ICoreClientAPI)?.ShowChatMessage(Lang.Get("industrialstory:multiblock-incomplete", incompleteCount));
            }
            return false;
        }

        private void FormMultiblock(IWorldAccessor world, BlockPos corePos)
        {
            // If the dummy block code cannot be resolved, the method returns before any block is
            // changed.
            Block dummyBlock = world.GetBlock(DummyBlockCode);
            if (dummyBlock == null)
            {
                world.Api.Logger.Error($"[Multiblock] Dummy block not found: {DummyBlockCode}");
                return;
            }

            foreach ((BlockPos pos, Vec3i toCore, EnumMultiblockIO ioType) in Structure.GetDummyPositions(corePos, ValidateOnlyBlockNumbers))
            {
                // The id has to be read before SetBlock, which overwrites the slot and creates the
                // dummy's block entity.
                int originalBlockId = world.BlockAccessor.GetBlock(pos).Id;
                world.BlockAccessor.SetBlock(dummyBlock.Id, pos);
                if (world.BlockAccessor.GetBlockEntity(pos) is BEMultiblockDummy dummyEntity)
                {
                    dummyEntity.SetOffset(toCore, ioType, originalBlockId);
                }
            }

            // The core is told only after every dummy has been placed.
            if (world.BlockAccessor.GetBlockEntity(corePos) is IMultiblockCore coreEntity)
            {
                coreEntity.OnMultiblockFormed();
            }
        }

        // Turns all dummies back into the blocks they replaced; called by a dummy's
        // own OnBlockBroken on the server.
        // skipPos is the dummy being broken, which the vanilla break flow handles itself.
        public void DismantleMultiblock(IWorldAccessor world, BlockPos corePos, BlockPos skipPos = null)
        {
            if (world.Side != EnumAppSide.Server) return;

            // Offsets are recomputed so the same positions as at formation are visited.
            Structure.InitForUse(RotationY);

            foreach ((BlockPos pos, Vec3i _, EnumMultiblockIO _) in Structure.GetDummyPositions(corePos, ValidateOnlyBlockNumbers))
            {
                if (skipPos != null && pos.Equals(skipPos)) continue;
                // Slots no longer holding a dummy are left as they are.
                if (world.BlockAccessor.GetBlock(pos) is BlockMultiblockDummy)
                {
                    // Without a readable entity, the id falls back to 0, which clears the slot to
                    // air.
                    int originalId = (world.BlockAccessor.GetBlockEntity(pos) as BEMultiblockDummy)?.OriginalBlockId ?? 0;
                    world.BlockAccessor.SetBlock(originalId, pos);
                }
            }

            if (world.BlockAccessor.GetBlockEntity(corePos) is IMultiblockCore coreEntity)
            {
                coreEntity.OnMultiblockDismantled();
            }
        }

        public override void OnBlockRemoved(IWorldAccessor world, BlockPos pos, ref EnumHandling handling)
        {
            base.OnBlockRemoved(world, pos, ref handling);

            if (world.Side == EnumAppSide.Client)
            {
                ICoreClientAPI capi = world.Api as ICoreClientAPI;
                if (capi != null)
                {
                    // Clears the local player's structure highlights when a core is removed on the
                    // client.
                    Structure?.ClearHighlights(world, capi.World.Player);
                }
            }
        }

        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
            // Adds the formation hint to the held core block's tooltip.
            dsc.AppendLine(Lang.Get("industrialstory:multiblock-core-hint"));
        }
    }
}
