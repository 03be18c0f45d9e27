// Plain stand-in for the game's chiseled block.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class BlockMicroBlock : Block
    {
        public override bool DisplacesLiquids(IBlockAccessor blockAccess, BlockPos pos) => base.DisplacesLiquids(blockAccess, pos);
        public override float GetResistance(IBlockAccessor blockAccessor, BlockPos pos) => base.GetResistance(blockAccessor, pos);
        public int GetLightAbsorption(IWorldChunk chunk, BlockPos pos) => (chunk?.GetLocalBlockEntityAtBlockPos(pos) as BlockEntityMicroBlock)?.GetLightAbsorption() ?? LightAbsorption;
    }
}
