// Plain stand-in for the game's server relighting system: it works off queued lighting tasks (light is not simulated).
using Vintagestory.API.MathTools;
using Vintagestory.Common;

namespace Vintagestory.Server
{
    public class ServerSystemRelight
    {
        public ChunkIlluminator chunkIlluminator;
        public void ProcessLightingTask(UpdateLightingTask task, BlockPos pos) { }
    }
}
