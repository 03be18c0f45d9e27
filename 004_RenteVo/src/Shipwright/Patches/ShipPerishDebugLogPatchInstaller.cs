/*
 * Writes a diagnostic line for each server-side transition update of a stack whose inventory sits
 * at a ship sub-dimension position, and installs that postfix under its own Harmony id. The
 * postfix runs after vanilla has computed the states and only reads them, leaving the result
 * unchanged.
 */
using System;
using System.Globalization;
using HarmonyLib;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Diagnostic file log beside the firepit ones: each server-side transition update of a stack held in
/// an inventory on a chunky-ship deck writes one line (stack, slot, transition levels) to
/// ModData/rentevo/perish-debug.log.
/// </summary>
[HarmonyPatch(typeof(CollectibleObject), nameof(CollectibleObject.UpdateAndGetTransitionStates))]
public static class ShipPerishDebugLogPatch
{
    private static readonly DiagFileLog DiagLog = new("perish-debug.log", 200000);

    [HarmonyPostfix]
    public static void Postfix(IWorldAccessor world, ItemSlot inSlot, TransitionState[] __result)
    {
        // Client calls, a null result, inventories without a position and sub-dimension ids below
        // 1,000,000 all return before any formatting work.
        if (world?.Side != EnumAppSide.Server || __result == null) return;
        var pos = inSlot?.Inventory?.Pos;
        if (pos == null || Dimensions.SubDimensionIdForPos(pos.X, pos.Z) < 1_000_000) return;
        // Any exception while formatting or appending is swallowed, so logging cannot break the
        // transition update it observes.
        try
        {
            // Each state becomes Type=level with three decimals and a null state becomes -, so two
            // states, the second null, read for example Perish=0.125,-.
            string levels = string.Join(",", Array.ConvertAll(__result, s => s == null ? "-" : s.Props.Type + "=" + s.TransitionLevel.ToString("F3", CultureInfo.InvariantCulture)));
            DiagLog.Append(world.Api, string.Format(CultureInfo.InvariantCulture,
                "{0:yyyy-MM-dd HH:mm:ss.fff} | invPos=({1},{2},{3}) | inv={4} slot={5} | stack={6} x{7} | {8}",
                DateTime.UtcNow, pos.X, pos.Y, pos.Z, inSlot!.Inventory.InventoryID, inSlot.Inventory.GetSlotId(inSlot),
                inSlot.Itemstack?.Collectible?.Code?.ToString() ?? "<empty>", inSlot.Itemstack?.StackSize ?? 0, levels));
        }
        catch (Exception)
        {
        }
    }
}

public static class ShipPerishDebugLogPatchInstaller
{
    private const string HarmonyId = "rentevo.shipwright.perishdebug";
    private static Harmony? harmony;

    public static void Install(ICoreServerAPI sapi)
    {
        if (harmony != null) return;
        try
        {
            harmony = new Harmony(HarmonyId);
            harmony.CreateClassProcessor(typeof(ShipPerishDebugLogPatch)).Patch();
            RenteVo.Util.ModLog.Debug(sapi.Logger, "[shipwright] perish-debug patch installed (diagnostic-only; writes to ModData/rentevo/perish-debug.log).");
        }
        catch (Exception ex)
        {
            sapi.Logger.Error("[shipwright] perish-debug patch failed to install: {0}\n{1}", ex.Message, ex.StackTrace);
            harmony = null;
        }
    }

    public static void Uninstall()
    {
        if (harmony == null) return;
        // Errors while unpatching are swallowed and the field is cleared either way, so a later
        // Install starts afresh.
        try { harmony.UnpatchAll(HarmonyId); } catch { }
        harmony = null;
    }
}
