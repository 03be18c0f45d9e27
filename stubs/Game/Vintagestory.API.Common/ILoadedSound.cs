// Plain stand-in for the game's loaded sounds: they remember whether they play; nothing is heard.
using System;

namespace Vintagestory.API.Common
{
    public interface ILoadedSound : IDisposable
    {
        bool IsPlaying { get; }
        SoundParams Params { get; }
        void Start();
        void Stop();
        void FadeOut(float seconds, Action<ILoadedSound> onFadedOut);
    }
}
