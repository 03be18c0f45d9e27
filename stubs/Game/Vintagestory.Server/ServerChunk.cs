// Plain stand-in for the game's server chunk: a chunk of the server's map that is written at save when dirty.
namespace Vintagestory.Server
{
    public class ServerChunk
    {
        public bool DirtyForSaving;
    }
}
