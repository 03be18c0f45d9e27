using System;
using System.Collections.Generic;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Two coordinated patches against `EntityBehaviorInterpolatePosition.OnRenderFrame` to smooth observer-side stepping of chunky ships.
///
/// - A prefix raises `targetSpeed` with queue depth so queued position snapshots drain faster.
/// - A postfix nudges `entity.Pos.Y` toward the newest queued snapshot when the queue is deep and the Y divergence is large.
///
/// Both apply only when the bound entity is an `EntityChunkyShip`; other entities' interpolation is untouched.
/// </summary>
public static class ChunkyShipInterpolatorCatchupPatch
{
    private const float QueueDrainSpeedMultiplier = 0.6f;

    private const int QueueDrainTriggerDepth = 1;

    private const double SmoothSnapDivergenceThreshold = 2.5;

    private const int SmoothSnapQueueDepthThreshold = 5;

    private const double SmoothSnapMaxNudgePerFrame = 0.5;

    private const string HarmonyId = "rentevo.shipwright.chunkyshipinterpcatchup";

    private static Harmony harmony;

    /// <summary>
    /// Apply the two patches. Idempotent.
    /// </summary>
    public static void Install(ICoreClientAPI capi)
    {
        if (harmony != null) return;

        harmony = new Harmony(HarmonyId);
        harmony.CreateClassProcessor(typeof(QueueDrainAcceleratorPrefix)).Patch();
        harmony.CreateClassProcessor(typeof(DivergenceSmoothSnapPostfix)).Patch();
        // The logged numbers are literals and do not track the constants above.
        capi.Logger.Notification(
            "[shipwright] ChunkyShipInterpolatorCatchupPatch installed: queue-drain accelerator + smooth-snap safety net active for EntityChunkyShip-bound EntityBehaviorInterpolatePosition. QueueDrainSpeedMultiplier=" + 3f +
            ", SmoothSnapDivergenceThreshold=" + 1.5 +
            ", SmoothSnapMaxNudgePerFrame=" + 1.0 + ".");
    }

    /// <summary>Remove the patches.</summary>
    public static void Uninstall()
    {
        harmony?.UnpatchAll(HarmonyId);
        harmony = null;
    }
}

/// <summary>
/// Queue-drain accelerator. Fires before `OnRenderFrame` runs, so the existing `if (queueCount > 0)` block sees the warmed `targetSpeed`.
///
/// Formula is a linear ramp in `queueCount`: `queueCount * 3 + 0.8`.
/// </summary>
[HarmonyPatch(typeof(EntityBehaviorInterpolatePosition), "OnRenderFrame")]
public static class QueueDrainAcceleratorPrefix
{
    [HarmonyPrefix]
    public static void Prefix(EntityBehaviorInterpolatePosition __instance)
    {
        if (__instance.entity is not EntityChunkyShip) return;
        if (__instance.queueCount <= 0) return;
        // Smooth linear ramp with queueCount: queueCount=1 -> 3.8, queueCount=4 -> 12.8.
        __instance.targetSpeed = __instance.queueCount * 3f + 0.8f;
    }
}

/// <summary>
/// Smooth-snap safety net: nudges `entity.Pos.Y` toward the newest queued snapshot's Y only when more than 3 snapshots are queued AND the Y divergence exceeds 1.5 blocks. The per-frame nudge is capped so visible steps stay bounded.
/// </summary>
[HarmonyPatch(typeof(EntityBehaviorInterpolatePosition), "OnRenderFrame")]
public static class DivergenceSmoothSnapPostfix
{
    [HarmonyPostfix]
    public static void Postfix(EntityBehaviorInterpolatePosition __instance, float dt)
    {
        // Skip non-chunkyship entities.
        if (__instance.entity is not EntityChunkyShip) return;
        // Returns unless at least 4 snapshots are queued.
        if (__instance.queueCount <= 3) return;

        double pNY = __instance.pN.y;
        // The loop keeps the last element, so pNY ends up as the newest queued Y; an empty queue
        // leaves it at pN.y.
        foreach (PositionSnapshot snap in __instance.positionQueue)
        {
            pNY = snap.y;
        }

        double yDiverge = pNY - __instance.entity.Pos.Y;
        double absYDiverge = Math.Abs(yDiverge);
        if (absYDiverge <= 1.5) return;

        // Cap per-frame nudge magnitude at 60 blocks/sec of correction. Sign-preserving so the snap moves toward pN from either side.
        double maxNudge = 60 * dt;
        // Math.Min keeps the nudge from overshooting: a 2-block gap at a 1-block cap moves 1 block
        // now.
        double nudge = (yDiverge > 0 ? 1 : -1) * Math.Min(absYDiverge, maxNudge);
        __instance.entity.Pos.Y += nudge;
    }
}
