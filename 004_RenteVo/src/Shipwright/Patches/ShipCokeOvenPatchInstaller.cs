using System;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Install/uninstall lifecycle for the coke-oven
/// TestCokable mini-dim rewrite. Mirrors the client relight bounds-expansion installer:
/// PatchAll is intentionally NOT used so the patch cannot leak into
/// vanilla if the chunky-ships companion mod is absent.
/// </summary>
public static class ShipCokeOvenPatchInstaller
{
    private const string HarmonyId = "rentevo.shipwright.cokeoven";
    private static Harmony? harmony;

    public static void Install(ICoreServerAPI sapi)
    {
        // A second Install while patched is a no-op.
        if (harmony != null) return;

        try
        {
            harmony = new Harmony(HarmonyId);
            // Patches only the coal-pile prefix class, not the whole assembly.
            harmony.CreateClassProcessor(typeof(ShipCokeOvenPatches)).Patch();
            sapi.Logger.Notification(
                "[shipwright] CokeOven TestCokable mini-dim rewrite installed (M5.10-C): "
                + "coal piles parked inside a brick enclosure on a chunky-ship deck now "
                + "detect their cokeOvenViable neighbors via the host ship's mini-dim "
                + "accessor instead of querying dim-0 blocks at the +8 km offset coord.");
        }
        catch (Exception ex)
        {
            sapi.Logger.Error(
                "[shipwright] CokeOven TestCokable patch failed to install: {0}\n"
                + "Coal piles inside brick enclosures on chunky-ship decks will continue "
                + "to burn down without converting to coke (status quo). Other Shipwright "
                + "features unaffected.\n{1}",
                ex.Message, ex.StackTrace);
            // Reset so a later install attempt is possible after a failure.
            harmony = null;
        }
    }

    public static void Uninstall()
    {
        // Removes only patches made under this id.
        harmony?.UnpatchAll(HarmonyId);
        harmony = null;
    }
}
