using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Patches;

// Server-side Harmony install for ShipDoorCollisionPatches.
public static class ShipDoorCollisionPatchServerInstaller
{
    /// <summary>
    /// A separate id from the client installer, so uninstalling one side unpatches only its own
    /// methods when both run in one process.
    /// </summary>
    private const string HarmonyId = "rentevo.shipwright.doorcollision.server";

    private static Harmony harmony;

    public static void Install(ICoreServerAPI sapi)
    {
        // Makes Install idempotent; a second call while patched would otherwise apply the
        // postfixes twice.
        if (harmony != null) return;
        try
        {
            harmony = new Harmony(HarmonyId);
            // Only the logger is bound on the server, so the recovery path there always returns
            // vanilla's result and only diagnostics run.
            harmony.CreateClassProcessor(typeof(ShipDoorCollisionPatches)).Patch();
            // Bind the API surface so the diagnostic emission has
            // a logger to write through. capi is null on the server
            // for this class.
            ShipDoorCollisionPatches.BindDiagnosticSurfaces(null, sapi.Logger);
            // Vintage Story's server-side logger is `ILogger sapi.Logger`.
            sapi.Logger.Notification(
                "[shipwright] Door collision patches installed (M5.11 Sub-shard E, server-side): "
                + "door + trapdoor collision/selection/particle queries on a mini-dim deck now fall back to a mini-dim BE lookup if vanilla returns null.");
        }
        catch (System.Exception ex)
        {
            sapi.Logger.Error(
                "[shipwright] Door collision patches failed to install (server): {0}\n"
                + "Doors on chunky-ship decks may remain impassable. "
                + "Other Shipwright features unaffected.\n{1}",
                ex.Message, ex.StackTrace);
            // Clearing the field after a failed install lets a later Install call try again
            // instead of being blocked by the guard above.
            harmony = null;
        }
    }

    public static void Uninstall()
    {
        harmony?.UnpatchAll(HarmonyId);
        // Clearing the field allows Install to patch again after an uninstall.
        harmony = null;
    }
}
