/*
 * Applies the patch classes ShipSignPlacementPatches and ShipAttachableBlockPatches under one
 * shared Harmony id, so a single UnpatchAll removes both. A successful install is logged as a
 * notification. Any exception is logged as an error and clears the field, which lets a later
 * Install try again.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Patches;

// Bootstrap installer. Wall-sign / freestanding-sign placement on a
// chunky-ship cell.
public static class ShipSignPlacementPatchInstaller
{
    private const string HarmonyId = "rentevo.shipwright.signplacement";
    private static Harmony harmony;

    public static void Install(ICoreServerAPI sapi)
    {
        if (harmony != null) { return; }
        try
        {
            harmony = new Harmony(HarmonyId);
            harmony.CreateClassProcessor(typeof(ShipSignPlacementPatches)).Patch();
            // Runs after the sign patches. An exception here skips the notification and goes to
            // the catch.
            harmony.CreateClassProcessor(typeof(ShipAttachableBlockPatches)).Patch();
            sapi.Logger.Notification("[shipwright] BlockSign placement patch installed (M5.11-B): wall-sign + freestanding-sign placement on a chunky-ship deck now routes reads/writes through the host ship's IMiniDimension so signs land in the deck cell instead of vanishing into dim-0 at the +8 km offset coord.");
        }
        catch (Exception ex)
        {
            sapi.Logger.Error(
                "[shipwright] BlockSign placement patch failed to install: {0}\nWall + freestanding sign placement on chunky-ship decks will continue to silently fail (item consumed but no sign visible). Other Shipwright features unaffected.\n{1}",
                ex.Message, ex.StackTrace);
            harmony = null;
        }
    }

    public static void Uninstall()
    {
        // Without a prior Install the field is null, and only the reset runs.
        harmony?.UnpatchAll(HarmonyId);
        harmony = null;
    }
}
