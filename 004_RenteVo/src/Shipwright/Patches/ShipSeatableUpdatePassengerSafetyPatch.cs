using System;
using System.Reflection;
using HarmonyLib;
using RenteVo.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches;

// Prefix on EntityBehaviorSeatable.UpdatePassenger.
//
// When the entity's "seatdata" TreeAttribute holds a different number of
// entries than the behavior's Seats array, the seats are re-parsed from the
// tree via the private seatsFromAttr method before vanilla runs. Vanilla
// UpdatePassenger always runs afterwards.
//
// Matching count is the normal idle path: the patch falls through without
// doing anything.
[HarmonyPatch(typeof(EntityBehaviorSeatable), nameof(EntityBehaviorSeatable.UpdatePassenger))]
public static class ShipSeatableUpdatePassengerSafetyPatch
{
    /// <summary>
    /// A single instance serves both sides, so Install on server and client in one process patches
    /// only once.
    /// </summary>
    private static Harmony _harmony;
    private const string HarmonyId = "ra.shipwright.seatable.updatepassenger.safety";

    // Throttled-warn budget: a few lines per failure class, then one
    // "budget spent" line; the Diag_ counters keep counting regardless.
    private static readonly LogBudget _resolveFailBudget = new LogBudget(3, 0L);
    private static readonly LogBudget _invokeFailBudget = new LogBudget(3, 0L);

    public static void Install(ICoreServerAPI sapi)
    {
        InstallShared();
    }

    /// <summary>
    /// Both overloads only choose the side; the API argument is not used.
    /// </summary>
    public static void Install(ICoreClientAPI capi)
    {
        InstallShared();
    }

    private static void InstallShared()
    {
        if (_harmony != null) { return; }
        _harmony = new Harmony(HarmonyId);
        _harmony.CreateClassProcessor(typeof(ShipSeatableUpdatePassengerSafetyPatch)).Patch();
    }

    public static void Uninstall()
    {
        _harmony?.UnpatchAll(HarmonyId);
        _harmony = null;
    }

    // Cache the resolved MethodInfo so the hot-path prefix does not reflect
    // on every call. Resolved lazily under a lock (not in a static
    // constructor).
    private static readonly object _cacheLock = new object();
    private static MethodInfo _seatsFromAttrCache;  // null until first successful resolve

    public static long Diag_SeatsFromAttrUnresolved;  // bumped when reflection target is missing
    public static long Diag_SeatsFromAttrThrew;       // bumped when cached MethodInfo.Invoke throws

    // Thread-safe lazy resolve. Short critical section; steady-state cost is
    // just a field read (no lock).
    private static MethodInfo ResolveSeatsFromAttr()
    {
        // Unsynchronised fast path. A null here just falls into the lock, where the check is
        // repeated before resolving.
        if (_seatsFromAttrCache != null) { return _seatsFromAttrCache; }
        lock (_cacheLock)
        {
            if (_seatsFromAttrCache != null) { return _seatsFromAttrCache; }
            // A failed resolve stores null, so every later call retries the reflection under the
            // lock rather than caching the miss.
            _seatsFromAttrCache = typeof(EntityBehaviorSeatable).GetMethod(
                "seatsFromAttr",
                BindingFlags.NonPublic | BindingFlags.Instance);
            return _seatsFromAttrCache;
        }
    }

    // Only re-parse when (a) the tree exists and (b) the count diverges from
    // the parsed array. If seatsFromAttr is unresolved (vanilla rename) or
    // throws, the failure is counted and logged (throttled). Vanilla always
    // runs afterwards.
    [HarmonyPrefix]
    public static bool Prefix(EntityBehaviorSeatable __instance)
    {
        // A missing or non-tree "seatdata" attribute means there is nothing to reconcile, so
        // vanilla runs untouched.
        TreeAttribute tree = __instance.entity?.WatchedAttributes["seatdata"] as TreeAttribute;
        if (tree == null) { return true; }

        var seats = __instance.Seats;
        // Normal path: counts match, vanilla reconcile is safe to run.
        if (seats != null && seats.Length == tree.Count) { return true; }

        var method = ResolveSeatsFromAttr();
        // Vanilla still runs after an unresolved method, with the counts still mismatched; the
        // prefix only records the case.
        if (method == null)
        {
            Diag_SeatsFromAttrUnresolved++;
            var logger = __instance.entity?.World?.Logger;
            if (logger != null)
            {
                switch (_resolveFailBudget.Next())
                {
                    case LogVerdict.Emit:
                        logger.Warning(
                            "[RA:ship/seatable-safety] Could not resolve EntityBehaviorSeatable.seatsFromAttr via reflection. Vanilla UpdatePassenger about to crash on entity {0} (Seats.Length={1}, tree.Count={2}).",
                            __instance.entity?.EntityId,
                            seats?.Length ?? -1,
                            tree.Count);
                        break;
                    case LogVerdict.Announce:
                        logger.Warning(
                            "[RA:ship/seatable-safety] reflection-failure budget of {0} lines spent; further failures are counted only in Diag_SeatsFromAttrUnresolved. A missing private method is a build-level fact -- it will not resolve on the next tick either, and this prefix runs per tick per seatable entity.",
                            _resolveFailBudget.Budget);
                        break;
                }
            }
            // The prefix never skips vanilla, on any path.
            return true;
        }

        try
        {
            // Re-parses Seats from the tree so the array length matches before vanilla
            // UpdatePassenger reads it.
            method.Invoke(__instance, null);
        }
        catch (Exception ex)
        {
            // Throws are counted even when no logger exists or the budget is spent.
            Diag_SeatsFromAttrThrew++;
            // Log the first throws so the cause is preserved; throttled thereafter.
            var logger = __instance.entity?.World?.Logger;
            if (logger != null)
            {
                switch (_invokeFailBudget.Next())
                {
                    case LogVerdict.Emit:
                        logger.Warning("[RA:ship/seatable-safety] seatsFromAttr threw: {0}", ex);
                        break;
                    case LogVerdict.Announce:
                        logger.Warning(
                            "[RA:ship/seatable-safety] invoke-failure budget of {0} traces spent; further throws are counted only in Diag_SeatsFromAttrThrew.",
                            _invokeFailBudget.Budget);
                        break;
                }
            }
        }
        return true;
    }
}
