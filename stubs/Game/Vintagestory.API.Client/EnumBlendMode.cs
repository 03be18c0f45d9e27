// Plain stand-in for the game's blend modes.
namespace Vintagestory.API.Client
{
    public enum EnumBlendMode { Standard, PremultipliedAlpha }
}
