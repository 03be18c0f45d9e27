// Plain stand-in for the game's client camera.
namespace Vintagestory.Client.NoObf
{
    public class PlayerCamera : Camera
    {
        public double ZFar = 1500;
    }
}
