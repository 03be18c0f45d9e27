using System;
using System.Collections.Generic;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace RenteVo.Compat
{
    /// <summary>
    /// Stamps a "crafterUid" attribute on every wearable crafted on the
    /// server, using the server's `onitemcrafted` event-bus event. The
    /// crafter is resolved from the event's "byentityid" argument, the
    /// crafted code is recorded in the player's mod data, and the matching
    /// stack in the player's inventories is stamped.
    /// </summary>
    public static class ClothingCraftStampPatch
    {
        public const string CRAFTER_UID_ATTR = "crafterUid";
        private const string MODDATA_KEY = "ra-shipwright-craftedCodes";

        private static ICoreServerAPI boundApi;
        // Per-player crafted-codes cache (keyed by PlayerUID). Loads lazily
        // on first query via GetModdata, persisted on every RecordCraftedCode
        // add.
        private static readonly Dictionary<string, HashSet<string>> craftedCodesByPlayer
            = new Dictionary<string, HashSet<string>>();

        // Per-player lookup: query whether the player has ever crafted this
        // piece's code. Loads from GetModdata on first access via
        // GetOrLoadSet; subsequent queries hit the cache.
        public static bool HasCraftedCode(string playerUid, string codePath)
        {
            // Null or empty arguments report false without touching the cache.
            if (string.IsNullOrEmpty(playerUid) || string.IsNullOrEmpty(codePath)) return false;
            HashSet<string> set = GetOrLoadSet(playerUid);
            return set != null && set.Contains(codePath);
        }

        private static HashSet<string> GetOrLoadSet(string playerUid)
        {
            HashSet<string> cached;
            if (craftedCodesByPlayer.TryGetValue(playerUid, out cached)) return cached;
            // Before Install, or for an offline player, this returns null without caching, so a
            // later query retries the load.
            if (boundApi == null) return null;
            IServerPlayer player = boundApi.World.PlayerByUid(playerUid) as IServerPlayer;
            if (player == null) return null;
            HashSet<string> loaded = LoadFromModData(player);
            // Once loaded, the set is cached even when empty, and later queries skip GetModdata.
            craftedCodesByPlayer[playerUid] = loaded;
            return loaded;
        }

        private static void RecordCraftedCode(IServerPlayer player, string codePath)
        {
            if (player == null || string.IsNullOrEmpty(codePath)) return;
            string playerUid = player.PlayerUID;
            HashSet<string> set;
            if (!craftedCodesByPlayer.TryGetValue(playerUid, out set))
            {
                set = LoadFromModData(player);
                craftedCodesByPlayer[playerUid] = set;
            }
            // Add returns false for a code already recorded, so duplicates never trigger a save.
            if (set.Add(codePath))
            {
                SaveToModData(player, set);
            }
        }

        private static HashSet<string> LoadFromModData(IServerPlayer player)
        {
            byte[] blob;
            // A read or deserialize failure yields an empty set. The next save then writes only
            // what is in memory.
            try { blob = player.GetModdata(MODDATA_KEY); }
            catch (Exception) { return new HashSet<string>(); }
            if (blob == null || blob.Length == 0) return new HashSet<string>();
            try
            {
                List<string> list = SerializerUtil.Deserialize<List<string>>(blob);
                return list != null ? new HashSet<string>(list) : new HashSet<string>();
            }
            catch (Exception)
            {
                return new HashSet<string>();
            }
        }

        private static void SaveToModData(IServerPlayer player, HashSet<string> set)
        {
            try
            {
                // The set is copied into a List for serialization, and LoadFromModData reads it
                // back as a List.
                byte[] blob = SerializerUtil.Serialize(new List<string>(set));
                player.SetModdata(MODDATA_KEY, blob);
            }
            catch (Exception e)
            {
                boundApi?.Logger?.Warning("[RenteVo] Failed to persist crafted-codes for "
                    + player?.PlayerName + ": " + e.Message);
            }
        }

        // Raised after a crafted wearable has been stamped, with the crafting
        // player and the stamped stack. Subscriber exceptions are swallowed.
        public static event Action<IServerPlayer, ItemStack> OnClothingCrafted;

        public static void Install(ICoreServerAPI sapi)
        {
            // A non-null boundApi marks the listener as registered, so it is never registered
            // twice.
            if (boundApi != null) return; // already installed
            boundApi = sapi;

            // Register at priority 1.0.
            sapi.Event.RegisterEventBusListener(OnVanillaItemCrafted, 1.0, "onitemcrafted");
        }

        public static void Uninstall()
        {
            // Note: registered event-bus listeners are not removed at unload,
            // but the static boundApi reference goes null so further events
            // are no-ops.
            boundApi = null;
        }

        private static void OnVanillaItemCrafted(string eventName, ref EnumHandling handling, IAttribute data)
        {
            // After Uninstall the listener stays registered, but this check turns every event into
            // a no-op.
            if (boundApi == null) return;
            ITreeAttribute tree = data as ITreeAttribute;
            if (tree == null) return;

            ItemstackAttribute stackAttr = tree["itemstack"] as ItemstackAttribute;
            if (stackAttr?.value == null) return;
            ItemStack stack = stackAttr.value;
            if (stack.Collectible == null) return;
            // Only wearable collectibles are stamped. All other crafts are ignored.
            if (!stack.Collectible.HasBehavior<CollectibleBehaviorWearable>(false)) return;

            // Resolve the crafter from the event's entity id.
            long crafterEntityId = tree.GetLong("byentityid", 0L);
            // A missing byentityid defaults to 0, and the event is then dropped.
            if (crafterEntityId == 0L) return;

            IServerPlayer player = ResolvePlayer(boundApi, crafterEntityId);
            if (player == null) return;

            // The short-string code is the key that HasCraftedCode is queried with.
            string stackPath = stack.Collectible?.Code?.ToShortString();
            if (stackPath != null) RecordCraftedCode(player, stackPath);
            ItemStack stamped = StampInInventory(player, stack);

            // Notify subscribers. The try/catch keeps a thrown subscriber
            // from breaking the stamping flow.
            try
            {
                OnClothingCrafted?.Invoke(player, stamped);
            }
            catch (Exception)
            {
                // Stamping must remain unaffected by subscriber failures.
            }
        }

        private static IServerPlayer ResolvePlayer(ICoreServerAPI sapi, long entityId)
        {
            foreach (IPlayer p in sapi.World.AllOnlinePlayers)
            {
                if (p == null) continue;
                // Only online players are matched, so a crafter who is no longer online is
                // skipped.
                if (p.Entity?.EntityId == entityId) return p as IServerPlayer;
            }
            return null;
        }

        // Search the hotbar, backpack and character inventories (in that
        // order) for the first not-yet-stamped stack with the crafted code,
        // stamp crafterUid on that stack's own attributes and mark its slot
        // dirty so the change syncs to the client. Falls back to stamping the
        // crafted stack when no inventory entry matches.
        private static ItemStack StampInInventory(IServerPlayer player, ItemStack template)
        {
            IInventory hotbar = player.InventoryManager.GetHotbarInventory();
            IInventory backpack = player.InventoryManager.GetOwnInventory("backpack");
            IInventory charInv = player.InventoryManager.GetOwnInventory("character");

            // Reassigned inside ResolveInSlots, so the log line below reports where the match was
            // found.
            string matchedIn = "none";
            ItemStack stamped =
                  ResolveInSlots(hotbar, "hotbar")
                ?? ResolveInSlots(backpack, "backpack")
                ?? ResolveInSlots(charInv, "characterInv")
                ?? template;
            if (stamped == template) template.Attributes.SetString(CRAFTER_UID_ATTR, player.PlayerUID);

            string stampedPath = template.Collectible?.Code?.ToShortString() ?? "<null>";
            string hfNull = hotbar != null ? "exists" : "null";
            string bpNull = backpack != null ? "exists" : "null";
            string cNull = charInv != null ? "exists" : "null";
            boundApi?.Logger?.Notification(
                "[RenteVo] ClothingCraftStamp: player=" + player.PlayerName
                + " craftCode=" + stampedPath
                + " matchedIn=" + matchedIn
                + " (hotbar=" + hfNull + ", backpack=" + bpNull + ", characterInv=" + cNull + ")");

            return stamped;

            ItemStack ResolveInSlots(IInventory inv, string invName)
            {
                if (inv == null) return null;
                foreach (ItemSlot slot in inv)
                {
                    if (slot == null) continue;
                    ItemStack s = slot.Itemstack;
                    if (s == null) continue;
                    // The first not-yet-stamped stack with the same collectible code is stamped,
                    // even if that stack was already in the inventory before this craft.
                    if (s.Collectible?.Code != template.Collectible?.Code) continue; // identity by collectible code
                    if (s.Attributes.HasAttribute(ClothingCraftStampPatch.CRAFTER_UID_ATTR)) continue;
                    s.Attributes.SetString(
                        ClothingCraftStampPatch.CRAFTER_UID_ATTR,
                        player.PlayerUID);
                    // MarkDirty is needed so the attribute change syncs to the client.
                    slot.MarkDirty();
                    matchedIn = invName;
                    return s;
                }
                return null;
            }
        }
    }

    /// <summary>
    /// Install hook for the server-side clothing craft stamping.
    /// </summary>
    public static class ClothingCraftStampInstaller
    {
        public static void Install(ICoreServerAPI sapi)
        {
            ClothingCraftStampPatch.Install(sapi);
        }

        public static void Uninstall()
        {
            ClothingCraftStampPatch.Uninstall();
        }
    }
}
