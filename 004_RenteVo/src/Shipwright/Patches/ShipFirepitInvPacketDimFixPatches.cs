using System;
using System.Collections.Concurrent;
using System.Reflection;
using HarmonyLib;
using RenteVo.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Client-side Harmony patch that rewrites the GuiDialogBlockEntity.SendInvPacket
/// target Y from WorldY to InternalY for firepit BEs in dim 1000000+ subs.
///
/// Vanilla SendInvPacket sends the BE's raw BlockEntityPosition.Y. For firepits on ship
/// sub-dimensions that Y is a world-coordinate Y, so the packet is routed to dim 0 and silently
/// dropped. Rewriting Y to InternalY (the dim-local Y) lets the server find the BE at its local
/// position and process the packet normally.
/// </summary>
public static class ShipFirepitInvPacketDimFixPatches
{
    /// <summary>Shared `capi` reflection accessor for GuiDialogBlockEntity.capi (private base field).</summary>
    internal static readonly FieldInfo CapiField =
        AccessTools.Field(typeof(GuiDialogBlockEntity), "capi")
            ?? throw new InvalidOperationException("[shipwright] M5.16-F: GuiDialogBlockEntity.capi field not found -- vanilla rename? VS upgrade may require a patch update.");
}

/// <summary>
/// Prefix on GuiDialogBlockEntityFirepit.SendInvPacket(object).
///
/// Prefix returns FALSE (skip vanilla) for firepit-mini-dim sends, TRUE (run vanilla) otherwise.
/// On the patched path we send the packet ourselves via the captured ICoreClientAPI instance.
/// </summary>
[HarmonyPatch]
public static class ShipFirepitSendInvPacketDimFixPatch
{
    static MethodBase TargetMethod()
    {
        MethodInfo? m = AccessTools.Method(
            typeof(GuiDialogBlockEntityFirepit),
            "SendInvPacket",
            parameters: new[] { typeof(object) });
        return m ?? throw new InvalidOperationException("[shipwright] M5.16-F: GuiDialogBlockEntityFirepit.SendInvPacket(object) not found -- vanilla rename? Patch needs review.");
    }

    [HarmonyPrefix]
    public static bool Prefix(GuiDialogBlockEntityFirepit __instance, object packet)
    {
        if (__instance == null) return true;
        BlockPos? pos = __instance.BlockEntityPosition;
        if (pos == null) return true;
        // The sub-dimension id comes from X and Z alone, so this test needs no world or chunk
        // access on the client.
        int subDimId = Dimensions.SubDimensionIdForPos(pos.X, pos.Z);
        if (subDimId < 1_000_000) return true; // dim 0 vanilla path untouched

        // capi is a private base field, read through the shared reflected accessor; a failed
        // lookup throws when the class first loads, not here.
        ICoreClientAPI? capi = ShipFirepitInvPacketDimFixPatches.CapiField.GetValue(__instance) as ICoreClientAPI;
        if (capi == null) return true; // can't send without it; let vanilla try (and silently fail like before)

        try
        {
            // InternalY is the dimension-local Y, so the server resolves the block entity inside
            // the ship's sub-dimension rather than in dimension 0.
            capi.Network.SendBlockEntityPacket(pos.X, pos.InternalY, pos.Z, packet);
            // Returning false skips the vanilla body, so the packet is sent once, not twice.
            return false; // vanilla body would send to the wrong Y; we already did the right thing
        }
        catch (Exception ex)
        {
            capi.Logger?.Warning("[shipwright] M5.16-F prefix threw for firepit at {0} (subId {1}): {2}. Falling through to vanilla (which silent-drops the packet).", pos, subDimId, ex.Message);
            // On a failed send the vanilla body runs, which keeps the earlier behaviour instead of
            // dropping the user action without a trace.
            return true;
        }
    }
}

/// <summary>
/// Installer. Safe to call multiple times (idempotent guard).
/// </summary>
public static class ShipFirepitInvPacketDimFixPatchInstaller
{
    private const string HarmonyId = "rentevo.shipwright.firepitinvpacketdimfix";
    private static Harmony? harmony = null;

    public static void Install(ICoreClientAPI capi)
    {
        // The non-null guard makes repeated Install calls no-ops; the instance is cleared on
        // failure so a retry stays possible.
        if (harmony != null) return;
        try
        {
            harmony = new Harmony(HarmonyId);
            harmony.CreateClassProcessor(typeof(ShipFirepitSendInvPacketDimFixPatch)).Patch();
            capi.Logger.Notification("[shipwright] M5.16-F installed: firepit GUI cookware/cooking-slot drags on chunky-ship decks now correctly send inventory packets with InternalY (was sending raw Y -> packet routed to dim-0 -> silently dropped). Closes the cookware-path bug surfaced 2026-05-16.");
        }
        catch (Exception ex)
        {
            capi.Logger.Error("[shipwright] M5.16-F failed to install: {0}\nCookware-path on ship firepits remains broken. {1}", ex.Message, ex.StackTrace);
            harmony = null;
        }
    }

    /// <summary>Uninstall the patch installed by Install.</summary>
    public static void Uninstall()
    {
        if (harmony == null) return;
        try { harmony.UnpatchAll(HarmonyId); } catch { /* best effort */ }
        harmony = null;
    }
}
