using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace RenteVo.Shipwright.Patches;

// Client-side Harmony install for ShipDoorCollisionPatches.
// Mirrors the server installer's pattern.
public static class ShipDoorCollisionPatchClientInstaller
{
    /// <summary>
    /// Distinct from the server id, so each side's UnpatchAll removes only the patches it applied.
    /// </summary>
    private const string HarmonyId = "rentevo.shipwright.doorcollision.client";

    private static Harmony harmony;

    public static void Install(ICoreClientAPI capi)
    {
        // Repeat calls are ignored while patched, so the postfixes are never stacked twice on the
        // same methods.
        if (harmony != null) return;
        try
        {
            harmony = new Harmony(HarmonyId);
            harmony.CreateClassProcessor(typeof(ShipDoorCollisionPatches)).Patch();
            // Bind the API surface so the recovery path and the
            // probe diagnostic have a non-null ICoreClientAPI.
            ShipDoorCollisionPatches.BindDiagnosticSurfaces(capi, capi.Logger);
            // ICoreClientAPI extends ICoreAPI, so capi.Logger works on client too.
            capi.Logger.Notification(
                "[shipwright] Door collision patches installed (M5.11 Sub-shard E, client-side): "
                + "door + trapdoor collision/selection/particle queries on a mini-dim deck now fall back to a mini-dim BE lookup if vanilla returns null. "
                + "Diagnostic chat-message will fire once if the recovery path actually triggers.");
        }
        catch (System.Exception ex)
        {
            capi.Logger.Error(
                "[shipwright] Door collision patches failed to install (client): {0}\n"
                + "Doors on chunky-ship decks may remain impassable. "
                + "Other Shipwright features unaffected.\n{1}",
                ex.Message, ex.StackTrace);
            // Reset so a later Install can try again.
            harmony = null;
        }
    }

    public static void Uninstall()
    {
        harmony?.UnpatchAll(HarmonyId);
        harmony = null;
    }
}
