// Plain stand-in for the game's metal plate item.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class ItemMetalPlate : Item { }
}
