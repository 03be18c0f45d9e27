using HarmonyLib;
using System;
using System.Reflection;
using System.Threading;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Common;
using Vintagestory.Server;
using RenteVo.Util;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Expands the relight bounds for mini-dimension lighting tasks. For a task
/// whose position lies in a mini-dimension (subDimId &ge; 1_000_000), the
/// prefix saves <c>ChunkIlluminator.mapsizex/mapsizey/mapsizez</c> of
/// <c>ServerSystemRelight.chunkIlluminator</c>, sets all three to
/// <c>int.MaxValue</c> and lets vanilla run; the finalizer restores the
/// saved values. Other tasks are left untouched.
///
/// <para>mapsizey is expanded alongside the other two so that the
/// <c>ny % 32768 &lt; mapsizey</c> check passes for mini-dim positions.</para>
/// </summary>
[HarmonyPatch(typeof(ServerSystemRelight), "ProcessLightingTask")]
public static class ShipMiniDimRelightBoundsExpansionPatch
{
    private const int MiniDimSubIdThreshold = 1_000_000;
    private static ILogger? Logger;

    // ThreadStatic: each chunk-task thread gets its own saved snapshot.
    // Multiple threads can be in this prefix concurrently servicing
    // different tasks; a shared static for the saved values would be a
    // data race.
    [ThreadStatic]
    private static int savedMapSizeX;
    [ThreadStatic]
    private static int savedMapSizeY;
    [ThreadStatic]
    private static int savedMapSizeZ;
    [ThreadStatic]
    private static bool didMutate;

    // Held from the prefix's save until the finalizer's restore, so mini-dim tasks never
    // save bounds that another task has already expanded.
    private static readonly object BoundsLock = new();

    private static readonly FieldInfo? MapSizeXField =
        AccessTools.Field(typeof(ChunkIlluminator), "mapsizex");
    private static readonly FieldInfo? MapSizeYField =
        AccessTools.Field(typeof(ChunkIlluminator), "mapsizey");
    private static readonly FieldInfo? MapSizeZField =
        AccessTools.Field(typeof(ChunkIlluminator), "mapsizez");
    private static readonly FieldInfo? ChunkIlluminatorField =
        AccessTools.Field(typeof(ServerSystemRelight), "chunkIlluminator");

    private static readonly LogBudget FieldResolutionBudget = new(3);
    private static readonly LogBudget PrefixThrewBudget = new(3);
    private static readonly LogBudget FinalizerThrewBudget = new(5);

    private static int dim1FireCount;
    private const int Dim1LogCap = 20;

    public static long Diag_FieldResolutionFailures;
    public static long Diag_PrefixMutationThrew;
    public static long Diag_FinalizerRestoreThrew;

    internal static void SetLogger(ILogger? logger) => Logger = logger;

    [HarmonyPrefix]
    public static bool Prefix(
        ServerSystemRelight __instance,
        UpdateLightingTask task,
        BlockPos pos)
    {
        // Per-thread "did we touch the fields" flag, consumed by the finalizer.
        didMutate = false;

        if (__instance is null || task?.pos is null)
        {
            return true;
        }

        // Only X and Z pick the sub-dimension; Y plays no part in this filter.
        int subDimId = Dimensions.SubDimensionIdForPos(task.pos.X, task.pos.Z);
        if (subDimId < MiniDimSubIdThreshold)
        {
            return true; // vanilla dim 0 (worldgen) — not our business
        }

        // Reflection field resolution failed: the patch is a no-op.
        if (ChunkIlluminatorField is null
            || MapSizeXField is null || MapSizeYField is null || MapSizeZField is null)
        {
            Diag_FieldResolutionFailures++;
            switch (FieldResolutionBudget.Next())
            {
                case LogVerdict.Emit:
                    Logger?.Warning(
                        "[RA:ship/relight-server] Field-resolution failure -- ChunkIlluminator.mapsizex/" +
                        "mapsizez/ServerSystemRelight.chunkIlluminator. Patch is a no-op " +
                        "until VS API surface stabilises.");
                    break;
                case LogVerdict.Announce:
                    Logger?.Warning(
                        "[RA:ship/relight-server] field-resolution warning budget of {0} lines spent; further " +
                        "occurrences are counted only in Diag_FieldResolutionFailures.",
                        FieldResolutionBudget.Budget);
                    break;
            }
            return true;
        }

        // Thread-static saves alone do not guard the shared ChunkIlluminator, so mini-dim tasks
        // hold BoundsLock until restore; dim-0 tasks on other threads still see int.MaxValue meanwhile.
        ChunkIlluminator? illum = ChunkIlluminatorField.GetValue(__instance) as ChunkIlluminator;
        if (illum is null)
        {
            return true; // nothing to mutate; vanilla will work as before
        }

        Monitor.Enter(BoundsLock);
        try
        {
            // All three are saved before any is written, so a throw during the reads leaves the
            // illuminator untouched.
            savedMapSizeX = (int)(MapSizeXField.GetValue(illum) ?? throw new InvalidOperationException("mapsizex value was null"));
            savedMapSizeY = (int)(MapSizeYField.GetValue(illum) ?? throw new InvalidOperationException("mapsizey value was null"));
            savedMapSizeZ = (int)(MapSizeZField.GetValue(illum) ?? throw new InvalidOperationException("mapsizez value was null"));
            // int.MaxValue makes any non-negative coordinate pass a less-than bound check,
            // including mini-dim positions far beyond the map.
            MapSizeXField.SetValue(illum, int.MaxValue);
            MapSizeYField.SetValue(illum, int.MaxValue);
            MapSizeZField.SetValue(illum, int.MaxValue);
            // didMutate is set only after all three writes; if a write throws, the catch leaves
            // the flag false and no restore runs.
            didMutate = true;

            // The log cap is shared across threads through Interlocked, while each thread keeps
            // its own saved values.
            int fireCount = Interlocked.Increment(ref dim1FireCount);
            if (fireCount <= Dim1LogCap)
            {
                Logger?.Notification(
                    "[RA:ship/relight-server fire #{0}] pos=({1},{2},{3}) InternalY={4} subDimId={5} savedMapSizeX={6} " +
                    "savedMapSizeY={7} savedMapSizeZ={8} -> all three bounds expanded " +
                    "to int.MaxValue for this task (iter-2: mapsizey now included to fix the " +
                    "ny%32768<mapsizey check at CollectLightValuesForLightSource:983).",
                    fireCount, task.pos.X, task.pos.Y, task.pos.Z, task.pos.InternalY,
                    subDimId, savedMapSizeX, savedMapSizeY, savedMapSizeZ);
                if (fireCount == Dim1LogCap)
                {
                    Logger?.Notification(
                        "[RA:ship/relight-server] log cap ({0}) reached; further mini-dim relight " +
                        "tasks silenced.",
                        Dim1LogCap);
                }
            }
        }
        catch (Exception e)
        {
            // A throw between writes can leave some fields already at int.MaxValue, and with the
            // flag false the finalizer does not restore them.
            didMutate = false;
            Monitor.Exit(BoundsLock);
            Diag_PrefixMutationThrew++;
            switch (PrefixThrewBudget.Next())
            {
                case LogVerdict.Emit:
                    Logger?.Error(
                        "[RA:ship/relight-server] prefix mutation threw; delegating to vanilla (relight will silently " +
                        "no-op for this mini-dim task): {0}",
                        e);
                    break;
                case LogVerdict.Announce:
                    Logger?.Error(
                        "[RA:ship/relight-server] prefix-throw budget of {0} traces spent; further throws are " +
                        "counted only in Diag_PrefixMutationThrew.",
                        PrefixThrewBudget.Budget);
                    break;
            }
        }
        // The prefix always returns true, so vanilla always runs and the finalizer always follows
        // it.
        return true; // always delegate to vanilla — we only mutate the bounds
    }

    [HarmonyFinalizer]
    [System.Diagnostics.CodeAnalysis.SuppressMessage(
        "Style",
        "IDE0060:Remove unused parameter",
        Justification = "Harmony finalizer must declare the instance + exception slots; " +
                       "the instance is used for the field restore.")]
    public static Exception? Finalizer(ServerSystemRelight __instance, Exception? __exception)
    {
        // A false flag means the bounds were never written for this call, so restoring would write
        // stale thread-static values.
        if (!didMutate)
        {
            return __exception; // prefix neither ran nor mutated
        }

        // Restore the values saved by THIS chunk-task thread's prefix.
        try
        {
            if (ChunkIlluminatorField is not null
                && MapSizeXField is not null && MapSizeYField is not null && MapSizeZField is not null
                && __instance is not null)
            {
                // The illuminator is read again rather than kept, so the restore goes to whatever
                // instance the system holds now.
                ChunkIlluminator? illum = ChunkIlluminatorField.GetValue(__instance) as ChunkIlluminator;
                if (illum is not null)
                {
                    MapSizeXField.SetValue(illum, savedMapSizeX);
                    MapSizeYField.SetValue(illum, savedMapSizeY);
                    MapSizeZField.SetValue(illum, savedMapSizeZ);
                }
            }
        }
        catch (Exception finalizerEx)
        {
            Diag_FinalizerRestoreThrew++;
            switch (FinalizerThrewBudget.Next())
            {
                case LogVerdict.Emit:
                    Logger?.Error(
                        "[RA:ship/relight-server] CRITICAL: finalizer restore threw. ChunkIlluminator bounds " +
                        "may now be permanently at int.MaxValue. This will not crash the " +
                        "server, but dim-0 worldgen relight may now accept out-of-bounds " +
                        "positions. Restart recommended. Restoration error: {0}",
                        finalizerEx);
                    break;
                case LogVerdict.Announce:
                    Logger?.Error(
                        "[RA:ship/relight-server] CRITICAL finalizer-restore budget of {0} traces spent; further " +
                        "failures are counted only in Diag_FinalizerRestoreThrew.",
                        FinalizerThrewBudget.Budget);
                    break;
            }
        }
        finally
        {
            // Clearing the flag keeps a later call on this thread from restoring with these values;
            // the lock is released even when the logging above throws.
            didMutate = false;
            Monitor.Exit(BoundsLock);
        }

        // The original exception is passed on unchanged, so the restore never swallows vanilla's
        // errors.
        return __exception;
    }
}
