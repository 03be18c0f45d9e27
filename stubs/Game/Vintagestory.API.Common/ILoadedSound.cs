// Plain stand-in for the game's loaded sounds; nothing plays.
namespace Vintagestory.API.Common
{
    public interface ILoadedSound : System.IDisposable
    {
        void Start();
        void Stop();
    }
}
