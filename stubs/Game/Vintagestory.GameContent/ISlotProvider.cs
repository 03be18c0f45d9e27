// Plain stand-in for the game's cooking slot provider (firepits and furnaces hand their cooking slots to crucibles).
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public interface ISlotProvider
    {
        ItemSlot[] Slots { get; }
    }
}
