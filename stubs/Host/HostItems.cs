// The host's lines for held items: the tooltip, picking up, crafting by a grid recipe and wear (see README).
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace ModsHost
{
    public partial class HostSession
    {
        /// <summary>The held item's name, tooltip and interaction help, as the client shows them.</summary>
        void Tooltip()
        {
            var held = PlayerState.Inventory.ActiveHotbarSlot;
            if (held.Empty) { Out("Holding nothing"); return; }
            var stack = new ItemStack(Capi.client.GetCollectibleObject(held.Itemstack.Collectible.Code), held.StackSize) { Attributes = held.Itemstack.Attributes.Clone() };
            var slot = new DummySlot(stack);
            Out(stack.GetName());
            var sb = new StringBuilder();
            stack.Collectible.GetHeldItemInfo(slot, sb, Capi.client, false);
            Out(sb.ToString().TrimEnd());
            foreach (var wi in stack.Collectible.GetHeldInteractionHelp(slot))
                Out($"[{(wi.HotKeyCode != null ? wi.HotKeyCode + " + " : "")}{wi.MouseButton} click] {Lang.Get(wi.ActionLangCode)}");
        }

        /// <summary>The player picks up a dropped stack (one lying near, else a fresh one): it goes into the inventory, then the collectible's OnCollected runs.</summary>
        void Pickup(string code, int count)
        {
            var c = Find(Sapi.server, code);
            if (c == null) { Out("No such collectible: " + code); return; }
            // A dropped stack of that code lying near the player is taken whole (attributes and all), else a fresh one.
            var dropped = Sapi.server.GetNearestEntity(ServerPlayer.Entity.Pos.XYZ, 8, 8, e => e is EntityItem { Alive: true } d && d.Itemstack?.Collectible.Code == c.Code) as EntityItem;
            var stack = dropped?.Itemstack.Clone() ?? new ItemStack(c, count);
            if (!ServerPlayer.Entity.TryGiveItemStack(stack.Clone())) { Out("No room for " + stack); return; }
            if (dropped != null) Sapi.server.DespawnEntity(dropped, new Vintagestory.API.Common.Entities.EntityDespawnData { Reason = EnumDespawnReason.PickedUp });
            c.OnCollected(stack, ServerPlayer.Entity);
            PushItemEvent("onitemcollected", stack);
            Out("Picked up " + stack);
        }

        /// <summary>The server's event bus tells its listeners which stack the player collected or crafted.</summary>
        void PushItemEvent(string eventName, ItemStack stack)
        {
            var data = new Vintagestory.API.Datastructures.TreeAttribute();
            data.SetItemstack("itemstack", stack.Clone());
            data.SetLong("byentityid", ServerPlayer.Entity.EntityId);
            Sapi.server.Events.PushEvent(eventName, data);
        }

        /// <summary>Crafts a grid recipe (recipes/grid/&lt;name&gt;.json) from the hotbar and backpack; the server's event bus then sends `onitemcrafted`.</summary>
        void Craft(string name)
        {
            var asset = Sapi.AssetManager.GetMany("recipes/grid/").FirstOrDefault(x => x.Location.Path == "recipes/grid/" + name + ".json");
            if (asset == null) { Out("No such recipe: " + name); return; }
            var recipe = asset.ToObject<GridRecipe>();
            recipe.Name = asset.Location;
            var inv = PlayerState.Inventory;
            var inputs = new Dictionary<string, ItemSlot>();
            foreach (var (key, ing) in recipe.Ingredients)
            {
                var slot = inv.Hotbar.Concat(inv.Backpack).FirstOrDefault(s => !s.Empty && !inputs.ContainsValue(s) && ing.Code.WildCardMatch(s.Itemstack.Collectible.Code) && s.StackSize >= ing.Quantity);
                if (slot == null) { Out("Missing ingredient: " + ing.Code); return; }
                inputs[key] = slot;
            }
            var output = new ItemSlot(null) { Itemstack = new ItemStack(Find(Sapi.server, recipe.Output.Code), recipe.Output.Quantity) };
            if (recipe.CopyAttributesFrom != null) output.Itemstack.Attributes = inputs[recipe.CopyAttributesFrom].Itemstack.Attributes.Clone();
            output.Itemstack.Collectible.OnCreatedByCrafting(inputs.Values.ToArray(), output, recipe);
            foreach (var (key, slot) in inputs) { slot.TakeOut(recipe.Ingredients[key].Quantity); slot.MarkDirty(); }
            ServerPlayer.Entity.TryGiveItemStack(output.Itemstack.Clone());
            PushItemEvent("onitemcrafted", output.Itemstack);
            Out("Crafted " + output.Itemstack);
        }

        /// <summary>Wears the held item down by the given amount, as use or damage taken would.</summary>
        void Damage(int amount)
        {
            var slot = PlayerState.Inventory.ActiveHotbarSlot;
            if (slot.Empty) { Out("Holding nothing"); return; }
            var c = slot.Itemstack.Collectible;
            c.DamageItem(Sapi.server, ServerPlayer.Entity, slot, amount);
            Out(slot.Empty ? c.Code + " broke" : $"Durability of {c.Code}: {c.GetRemainingDurability(slot.Itemstack)} / {c.GetMaxDurability(slot.Itemstack)}");
        }
    }
}
