// Plain stand-in for the game's firestarter item.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class ItemFirestarter : Item { }
}
