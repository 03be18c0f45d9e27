// Plain stand-in for the game's animation blend modes.
namespace Vintagestory.API.Common
{
    public enum EnumAnimationBlendMode { Add, Average, AddAverage }
}
