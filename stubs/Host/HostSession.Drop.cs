// The host's `drop` line: the player throws the held stack down where it stands, as the drop key does.
namespace ModsHost
{
    public partial class HostSession
    {
        void Drop()
        {
            var slot = PlayerState.Inventory.ActiveHotbarSlot;
            if (slot.Empty) { Out("Nothing to drop"); return; }
            var what = slot.Itemstack.ToString();
            PlayerState.Inventory.DropItem(slot, true);
            Out("Dropped " + what);
        }
    }
}
