// Plain stand-in for the game's contract of items naming themselves on shelves.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public interface IContainedCustomName
    {
        string GetContainedInfo(ItemSlot inSlot);
        string GetContainedName(ItemSlot inSlot, int quantity);
    }
}
