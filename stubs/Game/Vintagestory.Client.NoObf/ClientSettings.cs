// Plain stand-in for the game's client settings statics.
namespace Vintagestory.Client.NoObf
{
    public static class ClientSettings
    {
        public static bool SelectedBlockOutline = true;
        public static float Wireframethickness = 1;
        public static int MaxDynamicLights = 8;
    }
}
