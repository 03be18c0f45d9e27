// Plain stand-in for the game's sound settings.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public class SoundParams
    {
        public AssetLocation Location;
        public bool ShouldLoop;
        public Vec3f Position;
        public bool DisposeOnFinish = true;
        public float Volume = 1;
        public float Range = 32;
    }
}
