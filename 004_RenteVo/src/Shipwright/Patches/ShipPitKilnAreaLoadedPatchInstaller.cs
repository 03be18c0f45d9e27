using System;
using HarmonyLib;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Installs the Harmony patch that lets pit kilns parked on a
/// chunky-ship deck at the +8 km offset coord answer "area loaded" from the
/// host ship's lifecycle instead of querying world chunks.
/// </summary>
public static class ShipPitKilnAreaLoadedPatchInstaller
{
    /// <summary>
    /// Unpatching removes only the patches filed under this id, so it must stay distinct from every
    /// other Shipwright installer's id.
    /// </summary>
    private const string HarmonyId = "rentevo.shipwright.pitkilnarealoaded";
    private static Harmony? harmony;

    /// <summary>
    /// Install the patch once. Idempotent: subsequent calls are no-ops.
    /// Installation failures are logged but not fatal.
    /// </summary>
    public static void Install(ICoreServerAPI sapi)
    {
        // A non-null instance means a previous Install succeeded; failed attempts reset it to
        // null, so a later call retries.
        if (harmony is not null) return;
        try
        {
            harmony = new Harmony(HarmonyId);
            harmony.CreateClassProcessor(typeof(ShipPitKilnAreaLoadedPatches)).Patch();
            sapi.Logger.Notification(
                "[shipwright] PitKiln IsAreaLoaded mini-dim rewrite installed (M5.10-A): " +
                "pit kilns parked on a chunky-ship deck now answer 'area loaded' " +
                "from the host ship's lifecycle instead of querying world chunks " +
                "at the +8 km offset coord.");
        }
        catch (Exception ex)
        {
            sapi.Logger.Error(
                "[shipwright] PitKiln IsAreaLoaded patch failed to install: {0}\n" +
                "Pit kilns on chunky-ship decks will continue to report " +
                "area-not-loaded forever (status quo). Other Shipwright features " +
                "unaffected.\n{1}",
                ex.Message, ex.StackTrace);
            // Reset so a failed install leaves no half-initialised instance and Uninstall does
            // nothing.
            harmony = null;
        }
    }

    public static void Uninstall()
    {
        // Safe to call before Install or after a failed one: the null-conditional skips
        // unpatching.
        harmony?.UnpatchAll(HarmonyId);
        harmony = null;
    }
}

/// <summary>
/// Postfix on the pit kiln's area check: a kiln whose cell is in a mini-dimension is loaded while
/// the ship that hosts it is loaded.
/// </summary>
[HarmonyPatch(typeof(BlockEntityPitKiln), "IsAreaLoaded")]
public static class ShipPitKilnAreaLoadedPatches
{
    [HarmonyPostfix]
    public static void Postfix(BlockEntityPitKiln __instance, ref bool __result)
    {
        if (__result || __instance?.Pos == null || __instance.Api == null) return;
        int subDimId = Dimensions.SubDimensionIdForPos(__instance.Pos.X, __instance.Pos.Z);
        if (subDimId < 1_000_000) return;
        __result = BlockPosShipResolver.TryGetShipBySubDimId(__instance.Api.World, subDimId, out var ship) && ship != null;
    }
}
