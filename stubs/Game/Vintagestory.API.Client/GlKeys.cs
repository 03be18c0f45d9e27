// Plain stand-in for the game's key codes (only those the parts name).
namespace Vintagestory.API.Client
{
    public enum GlKeys { Unknown = 0, B = 84, C = 85, G = 89, K = 93, L = 94, PageUp = 111, PageDown = 112 }
}
