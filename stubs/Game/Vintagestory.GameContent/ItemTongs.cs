// Plain stand-in for the game's tongs item.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class ItemTongs : Item
    {
    }
}
