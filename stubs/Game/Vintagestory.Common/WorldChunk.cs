// Plain stand-in for the game's world chunk: the in-memory world is always loaded, so every position has a chunk; it shows the accessor's block entities.
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.Common
{
    public class WorldChunk : IWorldChunk
    {
        public Dictionary<BlockPos, BlockEntity> BlockEntities { get; init; }
    }
}
