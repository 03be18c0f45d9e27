// Plain stand-in for the game's client settings statics.
namespace Vintagestory.Client.NoObf
{
    public static class ClientSettings
    {
        public static int MaxDynamicLights = 8;
    }
}
