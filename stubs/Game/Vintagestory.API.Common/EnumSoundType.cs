// Plain stand-in for the game's sound types.
namespace Vintagestory.API.Common
{
    public enum EnumSoundType { Sound, Music, Ambient, Weather, SoundGlitchunaffected, AmbientGlitchunaffected, MusicGlitchunaffected }
}
