// Plain stand-in for the game's character inventory slot of one dress type.
namespace Vintagestory.API.Common
{
    public class ItemSlotCharacter : ItemSlot
    {
        public EnumCharacterDressType Type;
        public ItemSlotCharacter(EnumCharacterDressType type, InventoryBase inventory) : base(inventory) { Type = type; }
    }
}
