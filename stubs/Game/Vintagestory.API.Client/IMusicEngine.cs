// Plain stand-in for the game's music engine: the track now playing, if any.
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public interface IMusicEngine
    {
        ILoadedSound CurrentTrack { get; }
    }
}
