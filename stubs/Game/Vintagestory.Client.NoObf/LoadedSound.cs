// Plain stand-in for the game's loaded sounds: nothing is heard.
using System;
using Vintagestory.API.Common;

namespace Vintagestory.Client.NoObf
{
    public class LoadedSound : ILoadedSound
    {
        public void Start() { }
        public void Stop() { }
        public void FadeOut(float seconds, Action<ILoadedSound> onFadedOut) => onFadedOut?.Invoke(this);
        public void Dispose() { }
    }
}
