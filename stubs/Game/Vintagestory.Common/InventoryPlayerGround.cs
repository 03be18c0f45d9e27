// Plain stand-in for the game's "ground" inventory of a player: a stack put in its slot is dropped
// at the player's feet as an item entity and the slot is emptied.
using Vintagestory.API.Common;

namespace Vintagestory.Common
{
    public class InventoryPlayerGround : InventoryGeneric
    {
        protected string playerUID;
        public InventoryPlayerGround(string playerUID, ICoreAPI api) : base(1, "ground", playerUID, api) { this.playerUID = playerUID; }
        public virtual void OnItemSlotModified(ItemSlot slot)
        {
            if (slot?.Itemstack == null) return;
            var entity = Api.World.PlayerByUid(playerUID)?.Entity;
            if (entity != null) Api.World.SpawnItemEntity(slot.Itemstack, entity.Pos.XYZ);
            slot.Itemstack = null;
        }
    }
}
