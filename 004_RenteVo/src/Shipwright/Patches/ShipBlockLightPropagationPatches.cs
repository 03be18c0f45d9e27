namespace RenteVo.Shipwright.Patches {
using System;
using System.Threading;
using HarmonyLib;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.Common;
using Vintagestory.Server;
/// <summary>
/// Dim-aware block-light propagation for chunky-ship mini-dim chunks.
///
/// Hooks both ``ServerWorldMap.UpdateLighting`` and ``ServerWorldMap.UpdateLightingAfterAbsorptionChange``
/// so that a mini-dim pos (``Dimensions.SubDimensionIdForPos(pos.X, pos.Z) >= 1,000,000``)
/// gets queued directly onto ``ServerWorldMap.LightingTasks`` and the vanilla body is skipped.
///
/// 1) ServerWorldMap.UpdateLighting(int oldblockid, int newblockid, BlockPos pos) ->
///    for mini-dim pos we enqueue an ``UpdateLightingTask`` with the block ids ourselves.
/// 2) ServerWorldMap.UpdateLightingAfterAbsorptionChange(int oldAbsorption, int newAbsorption,
///    BlockPos pos) -> same gate; we enqueue an absorption-update task.
///
/// Diagnostic logging: first 20 mini-dim + 5 world-dim firings per prefix.
///
/// If this patch's ``Uninstall()`` is called, both ``ServerWorldMap`` lighting paths revert to
/// vanilla.
/// </summary>
public static class ShipBlockLightPropagationPatches {

    /// <summary>
    /// Mini-dim sub-dim id threshold: ``1,000,000``.
    /// </summary>
    const int MiniDimSubIdThreshold = 1_000_000;

    /// <summary>
    /// The four counters cap logging separately for each entry point and dimension kind.
    /// </summary>
    static ILogger? Logger;
    static int dim1UpdateLightingLogCount;
    static int dim0UpdateLightingLogCount;
    static int dim1AbsorptionLogCount;
    static int dim0AbsorptionLogCount;

    // Cap the mini-dim hits to 20 for each of the two patched
    // entries; world-dim caps at 5 per entry. After 20/5 hits, subsequent
    // diagnostic logs for that entry are silently dropped.
    const int Dim1LogCap = 20;
    const int Dim0LogCap = 5;

    internal static void SetLogger(ILogger logger) => Logger = logger;

    /// <summary>
    /// Per-pos dim-aware check: does ``Dimensions.SubDimensionIdForPos`` classify pos as mini-dim?
    /// </summary>
    static bool IsMiniDimPos(BlockPos pos) {
        return Dimensions.SubDimensionIdForPos(pos.X, pos.Z) >= MiniDimSubIdThreshold;
    }

    /// <summary>
    /// Diagnostic fire-log with dim-id and the per-entry mini/world cap.
    /// Writes pos, InternalY, dimension, subDimId and whether the pos was enqueued.
    /// </summary>
    static void TryLog(string tag, BlockPos pos, bool isMini, bool enqueued) {
        var l = Logger;
        if (l == null) return;
        var cap = (isMini ? Dim1LogCap : Dim0LogCap);
        // The ref conditional picks which counter to bump atomically; any tag other than
        // "UpdateLighting" counts as an absorption change.
        var count = isMini
            ? Interlocked.Increment(ref (tag == "UpdateLighting"
                ? ref dim1UpdateLightingLogCount
                : ref dim1AbsorptionLogCount))
            : Interlocked.Increment(ref (tag == "UpdateLighting"
                ? ref dim0UpdateLightingLogCount
                : ref dim0AbsorptionLogCount));
        if (count > cap) return;
        l.Notification("[shipwright M5.17-A fire {0} #{1}] pos=({2},{3},{4}) InternalY={5} dim={6} subDimId={7} isMini={8} enqueued={9}",
            tag, count,
            pos.X, pos.Y, pos.Z, pos.InternalY, pos.dimension,
            Dimensions.SubDimensionIdForPos(pos.X, pos.Z),
            isMini, enqueued);
        // The cap notice fires once, exactly on the hit that reaches the cap.
        if (count == cap) l.Notification("[shipwright M5.17-A] {0} {1}-dim log cap ({2}) reached; further hits silenced.", tag, isMini ? "mini" : "world", cap);
    }

    [HarmonyPatch(typeof(ServerWorldMap), "UpdateLighting")]
    [HarmonyPrefix]
    public static bool Prefix_UpdateLighting(ServerWorldMap __instance, int oldblockid, int newblockid, BlockPos pos) {
        // Null input falls through to vanilla rather than being handled here.
        if (__instance == null || pos == (BlockPos?) null) return true;
        // The kill switch is checked on every call, so flipping Enabled takes effect without
        // reinstalling.
        if (!Enabled) return true;
        try {
            if (!IsMiniDimPos(pos)) {
                TryLog("UpdateLighting", pos, isMini: false, enqueued: false);
                return true; // normal dim-0 worldgen / edit
            }
            // Mini-dim emitter-block edit. Queue the pos ourselves; vanilla is skipped for this pos.
            lock (__instance.LightingTasksLock) {
                __instance.LightingTasks.Enqueue(new UpdateLightingTask {
                    oldBlockId = oldblockid
                    , newBlockId = newblockid
                    , pos = pos.Copy()
                });
            }
            TryLog("UpdateLighting", pos, isMini: true, enqueued: true);
            // Returning false skips vanilla UpdateLighting for this position, so the queued task
            // is its only lighting update.
            return false;
        } catch (Exception ex) {
            Logger?.Error("[shipwright M5.17-A] UpdateLighting prefix threw; falling back to vanilla: {0}", ex);
            // Any exception here hands the call back to vanilla, so a broken enqueue degrades to
            // default behaviour instead of dropping the edit.
            return true;
        }
    }

    [HarmonyPatch(typeof(ServerWorldMap), "UpdateLightingAfterAbsorptionChange")]
    [HarmonyPrefix]
    public static bool Prefix_UpdateLightingAfterAbsorptionChange(ServerWorldMap __instance,
            int oldAbsorption, int newAbsorption, BlockPos pos) {
        if (__instance == null || pos == (BlockPos?) null) return true;
        if (!Enabled) return true;
        try {
            if (!IsMiniDimPos(pos)) {
                TryLog("AbsorptionChange", pos, isMini: false, enqueued: false);
                return true; // dim-0 worldgen / edit
            }
            // Mini-dim absorption change. Same enqueue path, flagged as an absorption update.
            lock (__instance.LightingTasksLock) {
                // Block ids are zero and absorbUpdate is set so the task is treated as an
                // absorption change, not a block swap.
                __instance.LightingTasks.Enqueue(new UpdateLightingTask {
                    oldBlockId = 0
                    , newBlockId = 0
                    , oldAbsorb = (byte) oldAbsorption
                    , newAbsorb = (byte) newAbsorption
                    , pos = pos.Copy()
                    , absorbUpdate = true
                });
            }
            TryLog("AbsorptionChange", pos, isMini: true, enqueued: true);
            return false;
        } catch (Exception ex) {
            Logger?.Error("[shipwright M5.17-A] AbsorptionChange prefix threw; falling back to vanilla: {0}", ex);
            return true;
        }
    }

    /// <summary>
    /// Kill-switch. Default <c>true</c>. While <c>false</c>, both prefixes early-return
    /// to vanilla.
    /// </summary>
    public static bool Enabled = true;
}
/// <summary>
/// Standalone installer. Idempotent.
/// </summary>
public static class ShipBlockLightPropagationPatchesInstaller {
    const string HarmonyId = "rentevo.shipwright.blocklightpropagation";
    static Harmony? harmony;
    public static void Install(ICoreServerAPI sapi) {
        // Idempotent: patching happens only when no Harmony instance is held.
        if (harmony != null) return;
        try {
            ShipBlockLightPropagationPatches.SetLogger(sapi.Logger);
            harmony = new Harmony(HarmonyId);
            harmony.CreateClassProcessor(typeof(ShipBlockLightPropagationPatches)).Patch();
            sapi.Logger.Notification(
                "[shipwright M5.17-A install] ServerWorldMap.UpdateLighting"
                + " + UpdateLightingAfterAbsorptionChange prefixes installed. "
                + "Kill-switch ShipBlockLightPropagationPatches.Enabled = {0}. When false, "
                + "both prefixes early-return to vanilla (silent dim-1 no-op resumes, "
                + "pre-M5.17-A behaviour). When true, mini-dim emitter blocks propagate "
                + "block-light into their host ship's dim-1 chunks. Diagnostic logging "
                + "gated to first 20 dim-1 + 5 dim-0 hits per prefix (no-ops when "
                + "Enabled = false).",
                ShipBlockLightPropagationPatches.Enabled);
        } catch (Exception ex) {
            sapi.Logger.Error("[shipwright M5.17-A] light propagation patch failed to install: {0}\nPlaced torches/lanterns/candles on chunky-ship decks will continue to be dark.\nOther Shipwright features unaffected.\n{1}",
                ex.Message, ex.StackTrace);
            // Clearing harmony allows a retry on the next Install.
            harmony = null;
        }
    }
    public static void Uninstall() {
        harmony?.UnpatchAll(HarmonyId);
        harmony = null;
    }
}
}
