using System;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Shipwright install/uninstall lifecycle for the dialog-range anchor patch. PatchAll is
/// intentionally NOT used so the patch cannot leak into vanilla if the
/// chunky-ships companion mod is absent. Patch is a no-op for non-mini-dim
/// positions (path <c>SubDimensionIdForPos(pos) &lt; 1,000,000</c>), so the
/// install path is safe to run on every Shipwright build.
/// </summary>
public static class ShipDialogRangeAnchorPatchInstaller
{
    private const string HarmonyId = "rentevo.shipwright.dialogrange";
    private static Harmony? harmony;

    public static void Install(ICoreClientAPI capi)
    {
        // Ignored while already patched, so the prefix is never applied twice.
        if (harmony != null) return;

        try
        {
            harmony = new Harmony(HarmonyId);
            // Applies only this patch class instead of scanning the assembly.
            harmony.CreateClassProcessor(typeof(ShipDialogRangeAnchorPatch)).Patch();
            capi.Logger.Notification(
                "[shipwright] Dialog range anchor rewrite installed (M5.8.3 Sub-shard B): mini-dim BE "
                + "dialogs (chests, molds, anvils, etc.) now stay open while the player is within reach "
                + "of the rendered hull pose, instead of auto-closing on frame 1.");
        }
        catch (Exception ex)
        {
            capi.Logger.Error(
                "[shipwright] Dialog range anchor patch failed to install: {0}\n"
                + "Mini-dim BE dialogs will continue to auto-close on frame 1. Other Shipwright features unaffected.\n{1}",
                ex.Message, ex.StackTrace);
            // Reset so a later Install can retry.
            harmony = null;
        }
    }

    public static void Uninstall()
    {
        // Unpatches only this id's patches.
        harmony?.UnpatchAll(HarmonyId);
        harmony = null;
    }
}
