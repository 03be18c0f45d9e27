using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace IndustrialStory
{
    // ===========================================================================
    // AMMultiblockStructure
    //
    // PURPOSE:
    // This class extends Vintagestory's MultiblockStructure with IO type mapping
    // and custom validation helpers. It tracks what IO type (None/AirInput/
    // MetalOutput) each block offset has, and excludes dummy blocks from incomplete
    // count checks.
    //
    // KEY FEATURES:
    // - IOTypes dictionary: Maps offset index to EnumMultiblockIO
    // - InCompleteBlockCountFormed: Validates structure integrity while ignoring dummies
    // - GetDummyPositions: Returns dummy placement data from the transformed offsets
    // - GetIOTypeAtIndex/GetIOTypeAtOffset: Query IO type for a specific offset
    // - HighlightIncompleteParts: Highlights only the mismatching blocks
    // ===========================================================================
    public class AMMultiblockStructure : MultiblockStructure
    {
        public Dictionary<int, EnumMultiblockIO> IOTypes { get; set; } = new Dictionary<int, EnumMultiblockIO>();

        // Validates the structure is complete, but treats dummy blocks as the
        // expected type instead of counting them as mismatches.
        public int InCompleteBlockCountFormed(IWorldAccessor world, BlockPos centerPos)
        {
            // The delegate runs once per mismatching slot, so a slot already holding a dummy is
            // counted once here and then taken back out of the total.
            int dummyCells = 0;
            int count = InCompleteBlockCount(world, centerPos, delegate(Block haveBlock, AssetLocation _)
            {
                if (haveBlock is BlockMultiblockDummy) dummyCells++;
            });
            // Example: 5 mismatches, 3 of which are dummies from a previous formation, gives 2.
            return count - dummyCells;
        }

        // Returns positions where dummy blocks should be placed after formation.
        // Uses TransformedOffsets directly.
        public List<(BlockPos pos, Vec3i toCore, EnumMultiblockIO ioType)> GetDummyPositions(
            BlockPos corePos,
            ICollection<int> skipBlockNumbers = null)
        {
            var result = new List<(BlockPos, Vec3i, EnumMultiblockIO)>();
            // Offsets are filled by InitForUse; before that call this yields an empty list, so
            // formation places nothing.
            if (TransformedOffsets == null) return result;

            for (int i = 0; i < TransformedOffsets.Count; i++)
            {
                BlockOffsetAndNumber offset = TransformedOffsets[i];

                // W is the block number of the slot; numbers in the skip set stay as they are and
                // get no dummy.
                if (skipBlockNumbers != null && skipBlockNumbers.Contains(offset.W)) continue;

                BlockPos pos = corePos.AddCopy(offset.X, offset.Y, offset.Z);
                // Points from the dummy back to the core, e.g. offset (2,0,-1) stores (-2,0,1).
                Vec3i toCore = new Vec3i(-offset.X, -offset.Y, -offset.Z);

                // IOTypes is keyed by index in TransformedOffsets, so the IO entries must be
                // written in the same order as the offsets list.
                EnumMultiblockIO ioType = IOTypes.TryGetValue(i, out var t) ? t : EnumMultiblockIO.None;
                result.Add((pos, toCore, ioType));
            }
            return result;
        }

        public EnumMultiblockIO GetIOTypeAtIndex(int index)
        {
            return IOTypes.TryGetValue(index, out var t) ? t : EnumMultiblockIO.None;
        }

        public EnumMultiblockIO GetIOTypeAtOffset(int x, int y, int z)
        {
            // Coordinates are compared against the rotated offsets, so the caller must pass them
            // in world orientation.
            if (TransformedOffsets == null) return EnumMultiblockIO.None;

            for (int i = 0; i < TransformedOffsets.Count; i++)
            {
                BlockOffsetAndNumber offset = TransformedOffsets[i];
                if (offset.X == x && offset.Y == y && offset.Z == z)
                {
                    return GetIOTypeAtIndex(i);
                }
            }
            return EnumMultiblockIO.None;
        }

        // Only shows the blocks that do not match the structure, instead of
        // filling the whole bounding box.
        public static void HighlightIncompletePartsSafe(
            MultiblockStructure structure,
            IWorldAccessor world,
            IPlayer player,
            BlockPos centerPos)
        {
            // Static and taking the base type so it can also run on structures that are not
            // AMMultiblockStructure.
            if (structure?.TransformedOffsets == null) return;

            // BlockNumbers maps code to number; it is inverted here so the expected code can be
            // looked up from each offset's W.
            var blocksByNumber = new Dictionary<int, AssetLocation>();
            foreach (var orig in structure.BlockNumbers)
                blocksByNumber[orig.Value] = orig.Key;

            var highlightPositions = new List<BlockPos>();
            var highlightColors = new List<int>();

            foreach (var offset in structure.TransformedOffsets)
            {
                // Offsets whose number has no code are never highlighted.
                if (!blocksByNumber.TryGetValue(offset.W, out var wanted)) continue;

                // InternalY is used with the raw accessor so the read works with the same Y the
                // engine uses internally.
                Block got = world.BlockAccessor.GetBlockRaw(
                    centerPos.X + offset.X,
                    centerPos.InternalY + offset.Y,
                    centerPos.Z + offset.Z);

                // WildcardUtil.Match argument order: pattern first, code second
                if (WildcardUtil.Match(wanted, got.Code)) continue;

                // Positions are absolute because the highlight mode below is Absolute.
                highlightPositions.Add(new BlockPos(offset.X, offset.Y, offset.Z).Add(centerPos));

                if (got.Id != 0)
                {
                    // A non-air block occupies the slot -> it is intrusive, show it red
                    highlightColors.Add(ColorUtil.ColorFromRgba(215, 94, 94, 64));
                }
                else
                {
                    // Missing part -> show it as a ghost of the expected block
                    Block[] expectedBlocks = world.SearchBlocks(wanted);
                    // Keeps the expected block's RGB and forces alpha to 0x60, so the ghost shows
                    // as translucent; when no block matches the pattern a fixed blue is used.
                    int color = expectedBlocks != null && expectedBlocks.Length > 0
                        ? expectedBlocks[0].GetColor(world.Api as ICoreClientAPI, centerPos) & 0xFFFFFF | (0x60 << 24)
                        : ColorUtil.ColorFromRgba(120, 140, 200, 96);

                    highlightColors.Add(color);
                }
            }

            world.HighlightBlocks(
                player,
                MultiblockStructure.HighlightSlotId,
                highlightPositions,
                highlightColors,
                EnumHighlightBlocksMode.Absolute);
        }

        /// <summary>
        /// Hides the base method rather than overriding it, so it only takes effect when called
        /// through an AMMultiblockStructure reference.
        /// </summary>
        public new void HighlightIncompleteParts(IWorldAccessor world, IPlayer player, BlockPos centerPos)
        {
            HighlightIncompletePartsSafe(this, world, player, centerPos);
        }
    }
}
