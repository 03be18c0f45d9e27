/*
 * Block type of the dummies that fill a formed multiblock. Name, info text and interactions are
 * looked up through the dummy's block entity and handed to the core block. When the core block
 * cannot be found, or is itself a dummy, the plain dummy behaviour is used instead. On a
 * MetalOutput slot, a shift-right-click with a hammer goes to the reverberatory furnace's tap
 * instead. Breaking a dummy on the server asks the core's MultiblockBehavior to dismantle the
 * rest. Drops come from the block that the dummy replaced.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace IndustrialStory
{
    // ===========================================================================
    // BlockMultiblockDummy
    //
    // PURPOSE:
    // Block type for the blocks that occupy a formed multiblock structure.
    // Player interactions and the block name/info are delegated to the core block.
    //
    // KEY FEATURES:
    // - Delegates OnBlockInteractStart to the core block at the core position
    // - Shift + right click with a hammer on a metal output taps molten metal
    // - Breaking a dummy on the server dismantles the whole structure
    // - IO-type parsed from dummy block JSON attributes at load time
    //
    // ARCHITECTURE:
    // Each formed structure gets N dummy blocks, one per occupied offset, placed
    // by MultiblockBehavior.FormMultiblock. Each dummy stores its offset to the
    // core.
    // ===========================================================================
    public class BlockMultiblockDummy : Block
    {
        /// <summary>
        /// Help entries built once per API through ObjectCacheUtil, so every dummy block type
        /// shares the same array.
        /// </summary>
        private WorldInteraction[] tapInteractions;

        public EnumMultiblockIO IOType { get; private set; }

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);

            // The attribute is parsed case-insensitively; a missing or unparsable value leaves
            // IOType at its default.
            if (Attributes != null && Attributes["ioType"].Exists &&
                Enum.TryParse(Attributes["ioType"].AsString("None"), true, out EnumMultiblockIO parsedType))
            {
                IOType = parsedType;
            }

            // Lists every loaded collectible whose tool type is Hammer, so the help tooltip can
            // cycle through all valid tapping tools.
            tapInteractions = ObjectCacheUtil.GetOrCreate(api, "reverbTapInteractions", delegate
            {
                List<ItemStack> toolStacks = new List<ItemStack>();
                foreach (CollectibleObject collectible in api.World.Collectibles)
                {
                    if (collectible.Tool == EnumTool.Hammer)
                    {
                        toolStacks.Add(new ItemStack(collectible));
                    }
                }
                return new WorldInteraction[]
                {
                    new WorldInteraction
                    {
                        ActionLangCode = "industrialstory:blockhelp-reverb-tap",
                        HotKeyCode = "shift",
                        MouseButton = EnumMouseButton.Right,
                        Itemstacks = toolStacks.ToArray()
                    }
                };
            });
        }

        // --- Interactions: core first ----------------------------------------

        private Block GetCoreBlock(IWorldAccessor world, BlockPos pos, out BlockPos corePos)
        {
            // Returns null when the entity is missing, or when CorePos holds another dummy, e.g. a
            // zero offset that points back at this same block.
            corePos = null;
            BEMultiblockDummy dummy = world.BlockAccessor.GetBlockEntity(pos) as BEMultiblockDummy;
            if (dummy == null) return null;
            corePos = dummy.CorePos;
            Block core = world.BlockAccessor.GetBlock(corePos);
            if (core == null || core is BlockMultiblockDummy) return null;
            return core;
        }

        public override string GetPlacedBlockName(IWorldAccessor world, BlockPos pos)
        {
            Block core = GetCoreBlock(world, pos, out BlockPos corePos);
            // Falls back to the dummy's own name when no core is reachable.
            return core != null ? core.GetPlacedBlockName(world, corePos) : base.GetPlacedBlockName(world, pos);
        }

        public override string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
        {
            Block core = GetCoreBlock(world, pos, out BlockPos corePos);
            return core != null ? core.GetPlacedBlockInfo(world, corePos, forPlayer) : base.GetPlacedBlockInfo(world, pos, forPlayer);
        }

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            // The tap check comes before core delegation, so a shift+hammer click on a metal
            // output never reaches the core's own handler. It returns true even when the core
            // entity is not a furnace.
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BEMultiblockDummy dummy &&
                (dummy.IOType & EnumMultiblockIO.MetalOutput) != 0 &&
                byPlayer.WorldData.EntityControls.ShiftKey &&
                byPlayer.InventoryManager.ActiveHotbarSlot?.Itemstack?.Collectible?.Tool == EnumTool.Hammer)
            {
                (dummy.GetCoreEntity() as BlockEntityReverberatoryFurnace)?.TryTapMoltenMetal(blockSel.Position, byPlayer);
                return true;
            }

            Block core = GetCoreBlock(world, blockSel.Position, out BlockPos corePos);
            if (core != null)
            {
                // Rebuilt with the core's position but the original face and hit point, so the
                // core handles the click as if it were aimed at itself.
                BlockSelection coreSel = new BlockSelection
                {
                    Position = corePos,
                    Face = blockSel.Face,
                    HitPosition = blockSel.HitPosition,
                    SelectionBoxIndex = blockSel.SelectionBoxIndex
                };
                return core.OnBlockInteractStart(world, byPlayer, coreSel);
            }
            return base.OnBlockInteractStart(world, byPlayer, blockSel);
        }

        public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
        {
            if (world.BlockAccessor.GetBlockEntity(selection.Position) is BEMultiblockDummy dummy && (dummy.IOType & EnumMultiblockIO.MetalOutput) != 0)
            {
                // The tap hint is listed before the default help entries.
                return tapInteractions.Append(base.GetPlacedBlockInteractionHelp(world, selection, forPlayer));
            }
            return base.GetPlacedBlockInteractionHelp(world, selection, forPlayer);
        }

        public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            // On the server, breaking a dummy dismantles the whole structure; the
            // broken dummy itself is left to the regular break flow.
            if (world.BlockAccessor.GetBlockEntity(pos) is BEMultiblockDummy dummy && world.Side == EnumAppSide.Server)
            {
                // The core block is looked up fresh; if it has no MultiblockBehavior, nothing else
                // is dismantled.
                BlockPos corePos = dummy.CorePos;
                Block core = world.BlockAccessor.GetBlock(corePos);
                core?.GetBehavior<MultiblockBehavior>()?.DismantleMultiblock(world, corePos, pos);
            }
            base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
        }

        public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            // Only a recorded, still-resolvable original block yields drops, evaluated at the
            // dummy's position.
            if (world.BlockAccessor.GetBlockEntity(pos) is BEMultiblockDummy dummy && dummy.OriginalBlockId != 0 &&
                world.GetBlock(dummy.OriginalBlockId) is { } originalBlock)
            {
                return originalBlock.GetDrops(world, pos, byPlayer, dropQuantityMultiplier);
            }
            // A dummy that replaced nothing (id 0) or an unknown block drops nothing.
            return new ItemStack[0];
        }
    }
}
