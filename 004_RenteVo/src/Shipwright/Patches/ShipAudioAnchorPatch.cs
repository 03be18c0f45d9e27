using System;
using HarmonyLib;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Audio anchor rewrite. Without the patch, sounds emitted
/// at mini-dim coords through <c>ClientMain.PlaySoundAtInternal</c> are
/// positioned at the offset coord, far from where the hull is drawn.
///
/// The patch installs at the top of <c>PlaySoundAtInternal</c> (Prefix),
/// checks whether (x, y, z) decomposes to a sub-dim id via
/// <c>Dimensions.SubDimensionIdForPos</c> that the client view has a
/// mini-dimension for, and rewrites (x, y, z) in place to the
/// matching world position via <c>MiniDimCoords.OffsetToWorld</c>. The
/// original method then runs unchanged.
/// </summary>
public static class ShipAudioAnchorPatchInstaller
{
    private const string HarmonyId = "rentevo.shipwright.audioanchor";
    private static Harmony? harmony;

    /// <summary>
    /// Install the audio anchor patch. Idempotent: subsequent calls
    /// after a successful install are no-ops; after a fail-soft install
    /// failure, <see cref="harmony"/> is reset to null so a future install
    /// attempt can retry.
    /// </summary>
    public static void Install(ICoreClientAPI capi)
    {
        if (harmony != null) return;

        try
        {
            harmony = new Harmony(HarmonyId);
            harmony.CreateClassProcessor(typeof(ShipAudioAnchorPlaySoundAtInternalPatch)).Patch();

            capi.Logger.Notification(
                "[shipwright] Audio anchor rewrite installed (M5.8 Shard A): mini-dim sounds now play at the rendered hull's pose, not the offset coord.");
        }
        catch (Exception ex)
        {
            capi.Logger.Error(
                "[shipwright] Audio anchor patch failed to install: {0}\n" +
                "Mini-dim sounds will continue to play at the offset coord (inaudible). " +
                "Other Shipwright features unaffected.\n{1}",
                ex.Message,
                ex.StackTrace);
            harmony = null;
        }
    }

    public static void Uninstall()
    {
        harmony?.UnpatchAll(HarmonyId);
        harmony = null;
    }
}

/// <summary>
/// Patch on <c>ClientMain.PlaySoundAtInternal</c>, the engine-internal
/// sound-emit chokepoint.
/// </summary>
[HarmonyPatch]
public static class ShipAudioAnchorPlaySoundAtInternalPatch
{
    [HarmonyTargetMethod]
    public static System.Reflection.MethodBase TargetMethod()
    {
        var method = AccessTools.Method(
            typeof(ClientMain),
            nameof(ClientMain.PlaySoundAtInternal));

        if (method == null)
        {
            // Defensive: if the engine ever renames/removes this method,
            // we want a clear startup fail rather than a silent install
            // failure.
            throw new InvalidOperationException(
                "[shipwright] ClientMain.PlaySoundAtInternal not found -- VS API drift. " +
                "Audio anchor rewrite cannot install. " +
                "Re-survey the audio chokepoint per M5.8 Shard A spec.");
        }

        return method;
    }

    /// <summary>
    /// Rewrite (x, y, z) in place when the position decomposes to a sub-dim
    /// id with a loaded mini-dimension client-side. Original method runs
    /// unchanged after this returns.
    /// </summary>
    [HarmonyPrefix]
    public static void Prefix(ref double x, ref double y, ref double z, ClientMain __instance)
    {
        // Harmony binds x, y and z by name and writes them back through ref. Math.Floor is needed
        // because a cast truncates toward zero: -0.5 would give 0 instead of -1.
        int subId = Dimensions.SubDimensionIdForPos((int)Math.Floor(x), (int)Math.Floor(z));
        // World coords return here before any dictionary lookup.
        if (subId < ShipBedRespawnConstants.MiniDimSubIdThreshold) return;

        // Sub-dim ids with no mini-dimension loaded client-side leave the position unchanged.
        if (!__instance.MiniDimensions.TryGetValue(subId, out var miniDim)) return;
        if (miniDim == null) return;

        // Only the mini-dimension's own pose is used here; no ship smoothing is applied to sounds.
        var world2 = MiniDimCoords.OffsetToWorld(x, y, z, miniDim);
        x = world2.X;
        y = world2.Y;
        z = world2.Z;
    }
}
