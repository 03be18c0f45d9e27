// Plain stand-in for the game's firepit block entity: how long its fuel burns; lit, it is a heat source.
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class BlockEntityFirepit : BlockEntity, IHeatSource
    {
        public float fuelBurnTime, maxFuelBurnTime;
        public void setBlockState(string state) { }
        /// <summary>A firepit whose block is in its "lit" state warms with 10 (as the parts' lit cookers on a fire do), else 0.</summary>
        public float GetHeatStrength(IWorldAccessor world, BlockPos heatSourcePos, BlockPos heatReceiverPos) =>
            world.BlockAccessor.GetBlock(heatSourcePos)?.Variant.GetValueOrDefault("state") == "lit" ? 10 : 0;
    }
}
