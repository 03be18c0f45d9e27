using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IndustrialStory
{
    /// <summary>What a structure slot does besides holding a block; a slot may be both.</summary>
    [Flags]
    public enum EnumMultiblockIO
    {
        None = 0,
        AirInput = 1,
        MetalOutput = 2
    }

    /// <summary>The block entity at a multiblock's core, told when its structure forms or falls apart.</summary>
    public interface IMultiblockCore
    {
        bool IsFormed { get; }
        void OnMultiblockFormed();
        void OnMultiblockDismantled();
    }

    /// <summary>A block entity that takes the air a bellows blows into it.</summary>
    public interface IBellowsAirReceiver
    {
        void BlowAirInto(IWorldAccessor world, BlockPos pos, float amount, BlockFacing direction);
    }
}
