// Plain stand-in for the game's loaded sounds: they play silently.
namespace Vintagestory.API.Client
{
    public interface ILoadedSound : System.IDisposable
    {
        bool IsPlaying { get; }
        void Start();
        void Stop();
        void SetVolume(float val);
    }
}
