// Plain stand-in for the game's multiblock structures: block codes (wildcards) by number, and the
// offsets around a centre where each number must stand, turned about Y by InitForUse.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace Vintagestory.API.Common
{
    public class MultiblockStructure
    {
        public static int HighlightSlotId = 23;
        public Dictionary<AssetLocation, int> BlockNumbers = new Dictionary<AssetLocation, int>();
        public List<BlockOffsetAndNumber> Offsets = new List<BlockOffsetAndNumber>();
        public List<BlockOffsetAndNumber> TransformedOffsets;

        /// <summary>Turns the offsets: 90 maps (x, z) to (z, -x), 180 to (-x, -z), 270 to (-z, x).</summary>
        public void InitForUse(float rotateYDeg)
        {
            int r = ((int)rotateYDeg % 360 + 360) % 360;
            TransformedOffsets = Offsets.Select(o => r switch
            {
                90 => new BlockOffsetAndNumber(o.Z, o.Y, -o.X, o.W),
                180 => new BlockOffsetAndNumber(-o.X, o.Y, -o.Z, o.W),
                270 => new BlockOffsetAndNumber(-o.Z, o.Y, o.X, o.W),
                _ => new BlockOffsetAndNumber(o.X, o.Y, o.Z, o.W)
            }).ToList();
        }

        AssetLocation CodeOf(int number) => BlockNumbers.FirstOrDefault(kv => kv.Value == number).Key;

        /// <summary>How many offsets hold a block that does not match; each mismatch is also handed to onMismatch.</summary>
        public int InCompleteBlockCount(IWorldAccessor world, BlockPos centerPos, Action<Block, AssetLocation> onMismatch = null)
        {
            int count = 0;
            foreach (var o in TransformedOffsets)
            {
                var wanted = CodeOf(o.W);
                var have = world.BlockAccessor.GetBlock(centerPos.AddCopy(o.X, o.Y, o.Z));
                if (wanted != null && WildcardUtil.Match(wanted, have.Code)) continue;
                count++;
                onMismatch?.Invoke(have, wanted);
            }
            return count;
        }

        public void HighlightIncompleteParts(IWorldAccessor world, IPlayer player, BlockPos centerPos)
        {
            var positions = new List<BlockPos>();
            InCompleteBlockCount(world, centerPos);
            foreach (var o in TransformedOffsets) positions.Add(centerPos.AddCopy(o.X, o.Y, o.Z));
            world.HighlightBlocks(player, HighlightSlotId, positions, positions.Select(_ => ColorUtil.ColorFromRgba(215, 94, 94, 64)).ToList());
        }

        public void ClearHighlights(IWorldAccessor world, IPlayer player) =>
            world.HighlightBlocks(player, HighlightSlotId, new List<BlockPos>(), new List<int>());
    }
}
