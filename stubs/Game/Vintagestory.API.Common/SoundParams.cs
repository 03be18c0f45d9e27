// Plain stand-in for the game's sound parameters.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public class SoundParams
    {
        public AssetLocation Location;
        public bool ShouldLoop, DisposeOnFinish = true;
        public Vec3f Position;
        public EnumSoundType SoundType;
        public float Range = 32, Volume = 1;
        public bool RelativePosition;
        public SoundParams() { }
        public SoundParams(AssetLocation location) { Location = location; }
    }
}
