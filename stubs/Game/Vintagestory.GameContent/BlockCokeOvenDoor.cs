// Plain stand-in for the game's coke oven door block (variant state open or closed).
using Vintagestory.API.Common;
namespace Vintagestory.GameContent
{
    public class BlockCokeOvenDoor : Block { }
}
