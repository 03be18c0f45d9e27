// Plain stand-in for the game's loaded sounds.
using System;

namespace Vintagestory.API.Common
{
    public interface ILoadedSound : IDisposable
    {
        void Start();
        void Stop();
        void FadeOut(float seconds, Action<ILoadedSound> onFadedOut);
    }
}
