// Plain stand-in for the game's land claim access kinds.
namespace Vintagestory.API.Common
{
    public enum EnumBlockAccessFlags { None = 0, BuildOrBreak = 1, Use = 2, Traverse = 4 }
}
