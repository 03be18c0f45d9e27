// Plain stand-in for the game's client relighting system: it takes queued lighting tasks (lighting is not simulated).
using Vintagestory.Common;
namespace Vintagestory.Client.NoObf
{
    public class ClientSystemRelight : ClientSystem
    {
        private ChunkIlluminator chunkIlluminator;
        public ClientSystemRelight(ClientMain game) : base(game) { chunkIlluminator = new ChunkIlluminator(game.BlockAccessor, game.BlockAccessor.MapSizeX, game.BlockAccessor.MapSizeY, game.BlockAccessor.MapSizeZ); }
        public virtual void ProcessLightingTask(UpdateLightingTask task) { }
    }
}
