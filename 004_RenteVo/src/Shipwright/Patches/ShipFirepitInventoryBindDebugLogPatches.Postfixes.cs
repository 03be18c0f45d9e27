using System;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using RenteVo.Util;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Diagnostic patches kept in Shipwright as a safety net against firepit inventory-binding
/// regressions.
///
/// Two read-only Harmony patches installed by ShipFirepitInventoryBindDebugLogPatchInstaller.
/// Together they let us see (a) every ItemSlot.MarkDirty fire and (b) every server-side
/// PlayerInventoryManager.OpenInventory for inventories in mini-dimensions (subId >= 1_000_000),
/// all written to ModData/rentevo/firepit-invbind-debug.log.
/// </summary>

// =============================================================================================
// Patch A: ItemSlot.MarkDirty postfix -- fires on any client slot dirty event that could feed a
// server slot write, for inventories whose id resolves to a mini-dim.
// =============================================================================================
[HarmonyPatch(typeof(ItemSlot), nameof(ItemSlot.MarkDirty))]
public static class ShipItemSlotMarkDirtyDebugLogPatch
{
    [HarmonyPostfix]
    public static void Postfix(ItemSlot __instance)
    {
        // Side-guard: MarkDirty is called on every side. We only care about client-side fires.
        if (__instance?.Inventory == null) return;
        ICoreAPI? api = __instance.Inventory.Api;
        if (api == null || api.Side != EnumAppSide.Client) return;

        // Only inventory ids of the "name-X/Y/Z" shape yield a sub-dimension id; any other id is
        // skipped without logging.
        if (!ShipFirepitInventoryBindDebugLogPatches.TryParseSubDimFromInventoryId(__instance.Inventory.InventoryID, out int subId))
        {
            return;
        }
        // Mini-dim only (>= 1_000_000). Sub 0 (dim 0 firepits) vanilla flow is fine.
        if (subId < 1_000_000) return;

        ShipFirepitInventoryBindDebugLogPatches.EnsureLogFilePath(__instance.Inventory.Api);
        // The pattern match both rejects a null path and binds it, so nothing is written when no
        // log path could be resolved.
        if (ShipFirepitInventoryBindDebugLogPatches.LogFilePath is not string path) return;

        try
        {
            // Runs inside the try because slot lookup and stack reads on a half-built inventory
            // may throw, and a throw here would escape into MarkDirty callers.
            int slotId = __instance.Inventory.GetSlotId(__instance);
            string slotType = __instance.GetType().Name;
            string code = __instance.Itemstack?.Collectible?.Code?.ToString() ?? "<empty>";
            int size = __instance.Itemstack?.StackSize ?? 0;

            string line = string.Format(
                CultureInfo.InvariantCulture,
                "{0:yyyy-MM-dd HH:mm:ss.fff} | PATCH=D_MarkDirty | inv={1} | subId={2} | slotId={3} slotType={4} | code={5} x{6}",
                DateTime.UtcNow,
                __instance.Inventory.InventoryID,
                subId,
                slotId,
                slotType,
                code,
                size);
            ShipFirepitInventoryBindDebugLogPatches.AppendLine(line);
        }
        catch (Exception)
        {
            // swallow; never let a debug patch break vanilla slot dirty flow
        }
    }
}

// =============================================================================================
// Patch B: PlayerInventoryManager.OpenInventory postfix -- fires every time the server-side
// manager registers an inventory for a player.
// =============================================================================================
[HarmonyPatch]
public static class ShipPlayerInventoryManagerOpenInventoryDebugLogPatch
{
    static MethodBase TargetMethod()
    {
        // The manager type is resolved by name through reflection, so a missing type throws here
        // and the class processor fails at install time rather than at run time.
        Type managerType = AccessTools.TypeByName("Vintagestory.Common.PlayerInventoryManager")
            ?? throw new InvalidOperationException("[shipwright] PlayerInventoryManager type not found -- vanilla rename?");
        MethodInfo? m = AccessTools.Method(managerType, "OpenInventory", new[] { typeof(IInventory) });
        return m ?? throw new InvalidOperationException("[shipwright] PlayerInventoryManager.OpenInventory(IInventory) not found -- vanilla rename?");
    }

    [HarmonyPostfix]
    public static void Postfix(object __instance, IInventory inventory)
    {
        // Only InventoryBase exposes Api, so any other IInventory has no side to check and is
        // skipped.
        ICoreAPI? api = (inventory as InventoryBase)?.Api;
        if (api == null || api.Side != EnumAppSide.Server) return;

        if (!ShipFirepitInventoryBindDebugLogPatches.TryParseSubDimFromInventoryId(inventory.InventoryID, out int subId))
        {
            return;
        }
        if (subId < 1_000_000) return;

        ShipFirepitInventoryBindDebugLogPatches.EnsureLogFilePath(api);
        if (ShipFirepitInventoryBindDebugLogPatches.LogFilePath == null) return;

        try
        {
            string invId = inventory.InventoryID;
            string invType = inventory.GetType().Name;
            // Identity hashes ignore any GetHashCode override, so the same object always logs the
            // same value and repeated opens of one instance can be matched up.
            int invHash = System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(inventory);
            int managerHash = System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(__instance);

            // Read player name via reflection on the manager's `player` field. Best-effort; we
            // already log manager hash so post-hoc cross-ref is possible.
            string playerName = "<unknown>";
            try
            {
                // The field lookup is by name, so it yields null rather than throwing if the field
                // is absent, leaving the name as "<unknown>".
                FieldInfo? playerField = AccessTools.Field(__instance.GetType(), "player");
                if (playerField != null)
                {
                    object? p = playerField.GetValue(__instance);
                    playerName = (p as IPlayer)?.PlayerName ?? "<null>";
                }
            }
            catch { /* ignore reflection probe errors */ }

            string line = string.Format(
                CultureInfo.InvariantCulture,
                "{0:yyyy-MM-dd HH:mm:ss.fff} | PATCH=E_OpenInventory | player={1} | inv={2} invType={3} invHash=0x{4:X8} managerHash=0x{5:X8} | subId={6}",
                DateTime.UtcNow,
                playerName,
                invId,
                invType,
                invHash,
                managerHash,
                subId);
            ShipFirepitInventoryBindDebugLogPatches.AppendLine(line);
        }
        catch (Exception)
        {
            // swallow; never let a debug patch break vanilla server inventory registration flow
        }
    }
}

public static class ShipFirepitInventoryBindDebugLogPatchInstaller
{
    private const string HarmonyId = "rentevo.shipwright.firepitinvbinddebug";
    private static Harmony? harmony = null;

    /// <summary>Install the inventory-bind diagnostic patches. Safe to call multiple times.</summary>
    public static void Install(ICoreServerAPI sapi)
    {
        // A non-null Harmony instance means the patches are already applied; returning here keeps
        // repeated calls from patching twice.
        if (harmony != null) return;
        try
        {
            harmony = new Harmony(HarmonyId);
            harmony.CreateClassProcessor(typeof(ShipItemSlotMarkDirtyDebugLogPatch)).Patch();
            harmony.CreateClassProcessor(typeof(ShipPlayerInventoryManagerOpenInventoryDebugLogPatch)).Patch();
            ModLog.Debug(sapi.Logger, "[shipwright] firepit-invbind-debug patches installed (diagnostic-only; writes to ModData/rentevo/firepit-invbind-debug.log; intended long-term until Shipwright deploy per #164).");
        }
        catch (Exception ex)
        {
            sapi.Logger.Error("[shipwright] firepit-invbind-debug patches failed to install: {0}\n{1}", ex.Message, ex.StackTrace);
            // Clearing the instance after a failed install lets a later Install call try again.
            harmony = null;
        }
    }

    /// <summary>Uninstall the patches installed by Install.</summary>
    public static void Uninstall()
    {
        if (harmony == null) return;
        // UnpatchAll with this id removes only patches made under this Harmony id, leaving other
        // mods' patches in place.
        try { harmony.UnpatchAll(HarmonyId); } catch { /* best effort */ }
        harmony = null;
    }
}
