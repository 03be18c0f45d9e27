// Plain stand-in for the game's client camera.
namespace Vintagestory.Client.NoObf
{
    public class PlayerCamera
    {
        public double ZFar = 1500;
    }
}
