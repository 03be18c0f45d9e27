// Plain stand-in for a loaded sound: remembers whether it was started and plays nothing.
namespace Vintagestory.API.Client
{
    public class SilentSound : ILoadedSound
    {
        public bool IsPlaying { get; private set; }
        public void Start() => IsPlaying = true;
        public void Stop() => IsPlaying = false;
        public void SetVolume(float val) { }
        public void Dispose() => IsPlaying = false;
    }
}
