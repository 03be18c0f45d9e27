// Plain stand-in for the game's loaded sounds: nothing is heard.
using System;
using Vintagestory.API.Common;

namespace Vintagestory.Client.NoObf
{
    public class LoadedSound : ILoadedSound
    {
        public bool IsPlaying { get; private set; }
        public void Start() => IsPlaying = true;
        public void Stop() => IsPlaying = false;
        public void SetVolume(float val) { }
        /// <summary>
        /// Stops and calls back at once; the game fades over seconds.
        /// </summary>
        public void FadeOut(float seconds, Action<ILoadedSound> onFadedOut) { IsPlaying = false; onFadedOut?.Invoke(this); }
        public void Dispose() { IsPlaying = false; IsDisposed = true; }
        public bool IsDisposed { get; private set; }
        public void FadeOutAndStop(float seconds) => IsPlaying = false;
    }
}
