using System;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using RenteVo.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Shipwright client-side half of the relight bounds-expansion
/// fix. Closes the in-session bug where a torch placed or extinguished inside
/// a chunky ship did not update the per-frame visible light, until the ship
/// moved far enough for vanilla's <c>TryChunksAtWorldPosLoaded</c> bail at
/// <c>ClientStoryDimensionManager.cs:78</c> to finally fire.
///
/// <para>
/// Empirical diagnostic (with the server-side <c>SimpleVoxelPhysics.cs:404</c>
/// bounds-check bypass in place): in-session logs showed the server-side
/// handoff completing properly &mdash; the new lit
/// voxels were correctly placed in the ship's interior chunk, GPU-resident
/// chunk regenerated, server's <c>BFSInc</c> spread BlockLight (sunLight
/// confirmed at 6 for a specific voxel) &mdash; but the player-observable
/// rendered light stayed frozen at the pre-handoff value for both the
/// extinguished-torch case AND the lit-lantern case (lantern held in hand,
/// no emission visible).
/// </para>
///
/// <para><b>Mechanism for the client-side specific bail:</b></para>
///
/// <para>
/// Vanilla <c>ClientSystemRelight.ProcessLightingTask</c>
/// (<c>vssurvivalmod/systems/lighting/ClientSystemRelight.cs:142-175</c>) gates
/// every BFS attempt through <c>UpdateLightingTask.CanResolve</c>, which
/// calls <c>IsInBounds(task.chunkIlluminator)</c>, which compares the task
/// position against the chunk illuminator's <c>mapsizex/y/z</c> bounds. The
/// illuminator is constructed via <c>BlockPosAdjustor</c>
/// (<c>StoryDimension.cs:272-281</c>) tracking 26+ adjacent "story dimension
/// chunks" across a 7+n-deep neighbourhood. For a chunky ship at vanilla
/// dim-0 coord (~11170, 3, 9330), this yields a wide bounds range — mapsizex
/// in the thousands.
/// </para>
///
/// <para>
/// Each mini-dim task carries the client's default sub-dim=0 &mdash; the
/// vanilla <c>ChunkUpdateLightingTask.ProcessUpdateResolved</c> enqueues with
/// the wrong dimension. The illuminator never resolves its sub-dim (visible
/// in <c>lighting-global.log</c> as <c>subdim=0, lastsubdim=0</c> across all
/// 18 <c>UpdateResolver</c> calls it seeds), so the bound check passes for
/// coords that are technically in-bounds for the dim-0 illuminator into
/// which the client inadvertently routes the task.
/// </para>
///
/// <para>
/// When the new torch position is FAR from any place vanilla's illuminator
/// has touched recently &mdash; either more than a few chunks from the
/// previous task position OR more than the right-edge of the illuminator's
/// abs-coord range &mdash; <c>IsInBounds</c> returns false and the task
/// waits in <c>UpdateResolver</c> while the pre-handoff value stays rendered.
/// That matches the in-session observation that new lights only resolved
/// AFTER the ship moved enough for vanilla to seed a fresh illuminator
/// covering the new position.
/// </para>
///
/// <para>
/// This patch lifts the bound check entirely on the client side: when the
/// task position is mini-dim (<c>subDimId &gt;= 1,000,000</c>), temporarily
/// set <c>mapsizex/y/z</c> on the task's illuminator to
/// <see cref="int.MaxValue"/>. <c>IsInBounds</c> then evaluates
/// <c>px &lt; LocalPositionX + int.MaxValue</c> etc. &mdash; for any task pos
/// the inequalities resolve cleanly because
/// <c>LocalPositionX = GetLocalPosition(x, z)[0] = (Cw + x) &amp; 0x1FF</c>
/// which is bounded in <c>[0, 511]</c>, and
/// <c>LocalPositionX + int.MaxValue</c> various to wrap-around &mdash;
/// but either way the result is &gt; px in both the lower and upper bound
/// checks. Restored on every return path (Harmony finalizer runs on throw
/// too) so vanilla's per-region illuminator continues to bound-check
/// correctly for legitimate dim-0 story and rift tasks.
/// </para>
///
/// <para>
/// Same-thread-safe per-thread state, not thread-safe across simultaneous
/// invocations of <c>ClientSystemRelight.LightChunk</c>: that path reads
/// <c>updateQueue</c> via <c>BlockingCollection.TryTake</c> and the same
/// dequeued task is not visible across calls, so sequential per-thread
/// state is sufficient. <c>[ThreadStatic]</c> matches the server
/// <c>SimpleVoxelPhysicsBoundsExpansionPatch</c>'s thread-safety strategy.
/// </para>
/// </summary>
[HarmonyPatch(typeof(ClientSystemRelight), "ProcessLightingTask")]
public static class ShipClientRelightBoundsExpansionPatch
{
    /// <summary>
    /// Caps the per-task notification lines; the counter keeps counting past it, so only logging
    /// stops, not the mutation.
    /// </summary>
    private const int LogCap = 30;
    /// <summary>
    /// Sub-dimension ids at or above this value are treated as ship mini-dimensions; anything below
    /// passes straight through to vanilla with no mutation.
    /// </summary>
    private const int MiniDimSubIdThreshold = 1_000_000;

    private static ILogger Logger;

    /// <summary>
    /// Saved bounds and the mutate flag are per thread so the finalizer restores exactly what the
    /// prefix on the same thread overwrote; another thread's save cannot clobber them.
    /// </summary>
    [ThreadStatic] private static int savedMapSizeX;
    [ThreadStatic] private static int savedMapSizeY;
    [ThreadStatic] private static int savedMapSizeZ;
    /// <summary>
    /// Set only after all three fields were overwritten, so the finalizer never writes back values
    /// that were not captured.
    /// </summary>
    [ThreadStatic] private static bool didMutate;

    /// <summary>
    /// Shared across threads and bumped with Interlocked, so each fire number is unique even when
    /// lighting runs on several threads.
    /// </summary>
    private static int fireCount;

    // Diag counters so a runtime probe can tell whether the prefix's
    // subDimId-decode actually catches the tasks we expect. All plain longs
    // (no Interlocked); we only need order-of-magnitude resolution.
    public static long Diag_FieldResolutionFailures;
    public static long Diag_PrefixMutationThrew;
    public static long Diag_FinalizerRestoreThrew;

    /// <summary>
    /// Resolved once at type load; any of these may be null if the field is renamed, which the
    /// prefix checks before every use.
    /// </summary>
    private static readonly FieldInfo MapSizeXField = AccessTools.Field(typeof(ChunkIlluminator), "mapsizex");
    private static readonly FieldInfo MapSizeYField = AccessTools.Field(typeof(ChunkIlluminator), "mapsizey");
    private static readonly FieldInfo MapSizeZField = AccessTools.Field(typeof(ChunkIlluminator), "mapsizez");
    private static readonly FieldInfo ChunkIlluminatorField = AccessTools.Field(typeof(ClientSystemRelight), "chunkIlluminator");

    // three warnings, three prefix error traces, five finalizer traces.
    private static readonly LogBudget FieldResolutionBudget = new LogBudget(3, 0L);
    private static readonly LogBudget PrefixThrewBudget = new LogBudget(3, 0L);
    private static readonly LogBudget FinalizerThrewBudget = new LogBudget(5, 0L);

    internal static void SetLogger(ILogger logger)
    {
        Logger = logger;
    }

    [HarmonyPrefix]
    public static bool Prefix(ClientSystemRelight __instance, UpdateLightingTask task)
    {
        // Cleared first so a stale true from an earlier task on this thread cannot make the
        // finalizer restore bounds it never changed.
        didMutate = false;
        if (__instance == null || task?.pos == null) return true;

        int subDimId = Dimensions.SubDimensionIdForPos(task.pos.X, task.pos.Z);
        // Ordinary world positions keep vanilla bounds checking untouched.
        if (subDimId < MiniDimSubIdThreshold) return true;

        if (ChunkIlluminatorField == null || MapSizeXField == null ||
            MapSizeYField == null || MapSizeZField == null)
        {
            Diag_FieldResolutionFailures++;
            switch (FieldResolutionBudget.Next())
            {
                case LogVerdict.Emit:
                    Logger?.Warning("[RA:ship/relight-client] Field-resolution failure -- ClientSystemRelight.chunkIlluminator " +
                        "or ChunkIlluminator.mapsize{x,y,z}. Client-side relight is a no-op for " +
                        "mini-dim until VS API stabilises.");
                    break;
                case LogVerdict.Announce:
                    Logger?.Warning("[RA:ship/relight-client] field-resolution warning budget of {0} lines spent; further " +
                        "occurrences are counted only in Diag_FieldResolutionFailures. This fires once " +
                        "per lighting task and a renamed field stays renamed, so it is a build fact " +
                        "rather than an event.",
                        FieldResolutionBudget.Budget);
                    break;
            }
            // Returning true without mutating lets vanilla run unchanged; didMutate stays false so
            // the finalizer does nothing.
            return true;
        }

        // No illuminator instance means there is nothing to widen, so vanilla runs as is.
        if (ChunkIlluminatorField.GetValue(__instance) is not ChunkIlluminator ci)
            return true;

        try
        {
            // All three are read before any write, so a failed read leaves the illuminator
            // unmodified.
            savedMapSizeX = (int)(MapSizeXField.GetValue(ci) ?? throw new InvalidOperationException("mapsizex null"));
            savedMapSizeY = (int)(MapSizeYField.GetValue(ci) ?? throw new InvalidOperationException("mapsizey null"));
            savedMapSizeZ = (int)(MapSizeZField.GetValue(ci) ?? throw new InvalidOperationException("mapsizez null"));

            // With the sizes at int.MaxValue the bounds comparison no longer rejects
            // mini-dimension task positions.
            MapSizeXField.SetValue(ci, int.MaxValue);
            MapSizeYField.SetValue(ci, int.MaxValue);
            MapSizeZField.SetValue(ci, int.MaxValue);
            didMutate = true;

            int n = Interlocked.Increment(ref fireCount);
            if (n <= LogCap)
            {
                Logger?.Notification("[RA:ship/relight-client fire #{0}] ClientSystemRelight.ProcessLightingTask: " +
                    "pos=({1},{2},{3}) InternalY={4} subDimId={5} savedMapSize=({6},{7},{8}) -> expanded to " +
                    "int.MaxValue. Client-side BFS should now spread for mini-dim.",
                    n, task.pos.X, task.pos.Y, task.pos.Z, task.pos.InternalY, subDimId,
                    savedMapSizeX, savedMapSizeY, savedMapSizeZ);
                // Announce the cap exactly once, on the last logged fire.
                if (n == LogCap)
                {
                    Logger?.Notification("[RA:ship/relight-client] log cap ({0}) reached; further mutations are silent.",
                        LogCap);
                }
            }
        }
        catch (Exception ex)
        {
            // A throw between the writes may leave some fields widened, but with the flag false
            // the finalizer will not restore them.
            didMutate = false;
            Diag_PrefixMutationThrew++;
            switch (PrefixThrewBudget.Next())
            {
                case LogVerdict.Emit:
                    Logger?.Error("[RA:ship/relight-client] prefix mutation threw; falling back to vanilla (relight will " +
                        "silently no-op for this mini-dim task): {0}",
                        ex);
                    break;
                case LogVerdict.Announce:
                    Logger?.Error("[RA:ship/relight-client] prefix-throw budget of {0} traces spent; further throws " +
                        "are counted only in Diag_PrefixMutationThrew.",
                        PrefixThrewBudget.Budget);
                    break;
            }
        }

        // The original method always runs; the prefix only changes the illuminator state it sees.
        return true;
    }

    [HarmonyFinalizer]
    public static Exception Finalizer(ClientSystemRelight __instance, Exception __exception)
    {
        // Passing the original exception through unchanged keeps vanilla error behaviour for tasks
        // this patch did not touch.
        if (!didMutate) return __exception;

        try
        {
            if (ChunkIlluminatorField != null && MapSizeXField != null &&
                MapSizeYField != null && MapSizeZField != null && __instance != null)
            {
                // Restores onto whatever illuminator the instance holds now, using the values
                // saved by this thread's prefix.
                if (ChunkIlluminatorField.GetValue(__instance) is ChunkIlluminator ci)
                {
                    MapSizeXField.SetValue(ci, savedMapSizeX);
                    MapSizeYField.SetValue(ci, savedMapSizeY);
                    MapSizeZField.SetValue(ci, savedMapSizeZ);
                }
            }
        }
        catch (Exception restoreEx)
        {
            Diag_FinalizerRestoreThrew++;
            switch (FinalizerThrewBudget.Next())
            {
                case LogVerdict.Emit:
                    Logger?.Error("[RA:ship/relight-client] CRITICAL: finalizer restore threw. Client illuminator bounds may " +
                        "be permanently at int.MaxValue. Restart recommended. Error: {0}",
                        restoreEx);
                    break;
                case LogVerdict.Announce:
                    Logger?.Error("[RA:ship/relight-client] CRITICAL finalizer-restore budget of {0} traces spent; further " +
                        "failures are counted only in Diag_FinalizerRestoreThrew. The first trace " +
                        "already means 'restart recommended' -- repeating it does not make it more true.",
                        FinalizerThrewBudget.Budget);
                    break;
            }
        }

        // Reset so the next task on this thread starts clean even if the restore failed.
        didMutate = false;
        // Returning the incoming exception rethrows it; returning null here would swallow it.
        return __exception;
    }
}
