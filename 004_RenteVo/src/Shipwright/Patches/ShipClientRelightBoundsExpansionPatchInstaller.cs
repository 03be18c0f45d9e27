/*
 * Installs and removes the client relight bounds-expansion patch under its own Harmony id,
 * patching only that one class. The static Harmony instance doubles as the installed flag, so
 * repeated Install calls do nothing until Uninstall clears it.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Shipwright install/uninstall lifecycle for the client-side relight
/// bounds-expansion patch. PatchAll is intentionally NOT used so the patch
/// cannot leak into vanilla if the chunky-ships companion mod is absent.
/// </summary>
public static class ShipClientRelightBoundsExpansionPatchInstaller
{
    private const string HarmonyId = "rentevo.shipwright.clientrelightbounds";
    private static Harmony? harmony;

    public static void Install(ICoreClientAPI capi)
    {
        if (harmony != null) return;

        try
        {
            // The logger is handed over before patching so the first prefix and finalizer calls
            // can already log; until then their Logger?. calls log nothing.
            ShipClientRelightBoundsExpansionPatch.SetLogger(capi.Logger);
            harmony = new Harmony(HarmonyId);
            harmony.CreateClassProcessor(typeof(ShipClientRelightBoundsExpansionPatch)).Patch();
            capi.Logger.Notification(
                "[shipwright M5.17-K install] ClientSystemRelight.ProcessLightingTask prefix+finalizer " +
                "installed. For mini-dim tasks, the client illuminator's mapsizex/y/z are temporarily " +
                "raised to int.MaxValue so the client-side BFS spreads BlockLight just like the server-side " +
                "does. Closes the in-session 'new lantern doesn't visibly emit' bug.");
        }
        catch (Exception ex)
        {
            capi.Logger.Error("[shipwright M5.17-K] install failed: {0}\n{1}", ex.Message, ex.StackTrace);
            // Clearing the instance lets a later Install retry instead of stopping at the guard
            // above.
            harmony = null;
        }
    }

    public static void Uninstall()
    {
        // Passing the id removes only patches made under it, leaving other owners' patches on the
        // same methods.
        harmony?.UnpatchAll(HarmonyId);
        harmony = null;
    }
}
