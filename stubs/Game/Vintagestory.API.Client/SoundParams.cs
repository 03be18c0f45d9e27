// Plain stand-in for the game's sound settings.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
namespace Vintagestory.API.Client
{
    public class SoundParams
    {
        public AssetLocation Location;
        public bool ShouldLoop, DisposeOnFinish = true, RelativePosition;
        public Vec3f Position;
        public float Volume = 1, Range = 32, Pitch = 1;
        public EnumSoundType SoundType;
    }
    public enum EnumSoundType { Sound, Music, Ambient, Weather }
}
