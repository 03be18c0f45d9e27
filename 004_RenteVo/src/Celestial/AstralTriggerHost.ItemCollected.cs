using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace RenteVo.Celestial;

public sealed partial class AstralTriggerHost
{
    /// <summary>
    /// The "onitemcollected" event bus message (a tree with the collected "itemstack" and the
    /// collector's "byentityid"): every item-collected trigger whose item target is the collected
    /// item is tripped for the collecting player.
    /// </summary>
    private void OnEventBusEvent(string eventName, ref EnumHandling handling, IAttribute data)
    {
        if (_disposed || !RenteVoModSystem.Config.AstralTriggers.Enabled) return;
        if (data is not ITreeAttribute tree) return;
        ItemStack stack = tree.GetItemstack("itemstack");
        if (stack?.Collectible?.Code == null) return;
        if (_sapi.World.GetEntityById(tree.GetLong("byentityid")) is not EntityPlayer entity) return;
        if (_sapi.World.PlayerByUid(entity.PlayerUID) is not IServerPlayer player) return;
        foreach (LoadedTrigger trigger in _triggers)
        {
            if (trigger.Signal == SignalItemCollected && trigger.ItemTarget != null && trigger.ItemTarget.Equals(stack.Collectible.Code))
                TripTrigger(trigger, player, "signal:" + SignalItemCollected);
        }
    }
}
