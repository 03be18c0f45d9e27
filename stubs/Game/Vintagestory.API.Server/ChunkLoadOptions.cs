// Plain stand-in for the game's chunk loading options (server world manager).
namespace Vintagestory.API.Server
{
    public class ChunkLoadOptions
    {
        public bool KeepLoaded;
    }
}
