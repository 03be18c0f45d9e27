// Plain stand-in for the game's loaded sounds.
using System;

namespace Vintagestory.API.Common
{
    public interface ILoadedSound : IDisposable
    {
        bool IsPlaying { get; }
        void Start();
        void Stop();
        void SetVolume(float val);
        void FadeOut(float seconds, Action<ILoadedSound> onFadedOut);
        bool IsDisposed { get; }
        void FadeOutAndStop(float seconds);
    }
}
