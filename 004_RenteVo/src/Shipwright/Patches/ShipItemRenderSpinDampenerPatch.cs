/*
 * Damps the spin of dropped-item models that rest on a ship. A postfix on the item renderer's
 * `LoadModelMatrix` multiplies the renderer's private `xangle`, `yangle` and `zangle` fields by
 * 0.55. It does so only outside the shadow pass, and only when the item lies within 96 blocks of a
 * nearby ship and is standing on it. The list of nearby ships comes from `ShipRenderFrameCache`,
 * which looks up ships near the local player once per distinct world time on each thread.
 * Exceptions are swallowed, counted and logged under a log budget.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using RenteVo.Util;

namespace RenteVo.Shipwright.Patches;

[HarmonyPatch(typeof(EntityItemRenderer))]
public static class ShipItemRenderSpinDampenerPatches
{
    /// <summary>
    /// Applied each time the postfix fires on a ship, so an angle of 1.0 becomes 0.55 and then
    /// about 0.30 over two calls if nothing else changes it.
    /// </summary>
    private const float DampenFactor = 0.55f;

    public static long Diag_DampenFireCount;
    public static long Diag_SuppressedExceptionCount;

    public static void ResetDiagnostics()
    {
        Diag_DampenFireCount = 0;
        Diag_SuppressedExceptionCount = 0;
        // Also resets the log budget, so warnings can be emitted again after a diagnostics reset.
        FaultBudget.Reset();
    }

    // Budgeted rate-limiting of suppressed-exception warnings.
    private static readonly LogBudget FaultBudget = new LogBudget(4, 60_000L);

    /// <summary>
    /// A missing field throws during the type's initialisation instead of leaving a null that would
    /// fail later in `GetValue`.
    /// </summary>
    private static readonly FieldInfo XAngleField = AccessTools.Field(typeof(EntityItemRenderer), "xangle")
        ?? throw new InvalidOperationException("EntityItemRenderer.xangle field not found via reflection -- VS API may have changed");
    private static readonly FieldInfo YAngleField = AccessTools.Field(typeof(EntityItemRenderer), "yangle")
        ?? throw new InvalidOperationException("EntityItemRenderer.yangle field not found via reflection -- VS API may have changed");
    private static readonly FieldInfo ZAngleField = AccessTools.Field(typeof(EntityItemRenderer), "zangle")
        ?? throw new InvalidOperationException("EntityItemRenderer.zangle field not found via reflection -- VS API may have changed");

    // `__instance` here is Harmony's convention for patching an instance method; SA1313 false-positive.
#pragma warning disable SA1313
    [HarmonyPatch("LoadModelMatrix")]
    [HarmonyPostfix]
    public static void LoadModelMatrixPostfix(EntityItemRenderer __instance, bool isShadowPass)
#pragma warning restore SA1313
    {
        try
        {
            TryDampen(__instance, isShadowPass);
        }
        catch (Exception ex)
        {
            Diag_SuppressedExceptionCount++;
            var capi0 = __instance?.capi;
            ILogger logger = capi0?.Logger;
            // `Emit` logs the exception; `Announce` logs that further warnings are withheld; any
            // other verdict stays silent while the counter keeps rising.
            switch (FaultBudget.Next())
            {
                case LogVerdict.Emit:
                    logger?.Warning(
                        "[RenteVo] Ship item-spin dampener suppressed an exception. This is cosmetic-only -- the item's spin is " +
                        "undampened for this frame and nothing else is affected. Suppressed so far this session: {0}. Exception: {1}",
                        Diag_SuppressedExceptionCount, ex);
                    break;
                case LogVerdict.Announce:
                    logger?.Warning(
                        "[RenteVo] Ship item-spin dampener: further suppressed-exception warnings withheld for the rest of this " +
                        "session (log budget reached). The running total is still tracked in Diag_SuppressedExceptionCount.");
                    break;
                default:
                    break;
            }
        }
    }

    private static void TryDampen(EntityItemRenderer instance, bool isShadowPass)
    {
        // The shadow pass skips damping, so the angles are scaled only in the other pass.
        if (isShadowPass) return;

        Entity itemEntity = instance.entity;
        if (itemEntity == null) return;

        ICoreClientAPI capi = instance.capi;
        if (capi?.World == null) return;

        List<EntityChunkyShip> ships = ShipRenderFrameCache.GetShipsThisFrame(capi);
        if (ships == null) return;

        double itemX = itemEntity.Pos.X;
        double itemZ = itemEntity.Pos.Z;
        bool onShip = false;
        // A squared 96-block radius is a cheap distance filter that runs before the costlier
        // `IsStandingOn` check.
        const double detectionRadiusSq = 96.0 * 96.0;
        for (int i = 0; i < ships.Count; i++)
        {
            EntityChunkyShip ship = ships[i];
            if (ship?.Dimension == null) continue;
            double dxToShip = ship.Pos.X - itemX;
            double dzToShip = ship.Pos.Z - itemZ;
            if (dxToShip * dxToShip + dzToShip * dzToShip > detectionRadiusSq) continue;
            if (!ShipwrightProximity.IsStandingOn(itemEntity, ship)) continue;
            onShip = true;
            break;
        }
        if (!onShip) return;

        // L10: GetValue on declared-float field returns System.Single per .NET reflection convention;
        // explicit cast documents intent and fails loudly if VS ever changes the field type.
        float xangle = (float) XAngleField.GetValue(instance);
        float yangle = (float) YAngleField.GetValue(instance);
        float zangle = (float) ZAngleField.GetValue(instance);

        XAngleField.SetValue(instance, xangle * DampenFactor);
        YAngleField.SetValue(instance, yangle * DampenFactor);
        ZAngleField.SetValue(instance, zangle * DampenFactor);

        Diag_DampenFireCount++;
    }
}

/// <summary>
/// Shares one ship lookup among all item renderers drawn at the same world time on a thread.
/// </summary>
internal static class ShipRenderFrameCache
{
    /// <summary>
    /// `[ThreadStatic]` gives each thread its own cached list and stamp.
    /// </summary>
    [ThreadStatic] private static List<EntityChunkyShip> _cached;
    [ThreadStatic] private static long _cachedAtMs;

    public static List<EntityChunkyShip> GetShipsThisFrame(ICoreClientAPI capi)
    {
        long now = capi.World.ElapsedMilliseconds;
        // A matching stamp returns the cached value, which may be null when no player entity was
        // found.
        if (_cachedAtMs == now) return _cached;

        IPlayer player = capi.World.Player;
        Entity playerEntity = player?.Entity;
        // The null result is cached too, so further calls at the same time do not retry.
        if (playerEntity == null)
        {
            _cached = null;
            _cachedAtMs = now;
            return null;
        }

        _cached = ShipwrightProximity.FindNearbyShipsThreadSafe(
            capi.World, playerEntity.Pos.X, playerEntity.Pos.Z);
        _cachedAtMs = now;
        return _cached;
    }

    /// <summary>
    /// Resets only the calling thread's cache; -1 forces the next call on that thread to look up
    /// again.
    /// </summary>
    public static void Clear()
    {
        _cached = null;
        _cachedAtMs = -1L;
    }
}

public static class ShipItemRenderSpinDampenerPatchInstaller
{
    private const string HarmonyId = "rentevo.shipwright.itemrender.spindampener";
    private static Harmony harmony;

    public static void Install(ICoreClientAPI capi)
    {
        if (harmony != null) return;
        harmony = new Harmony(HarmonyId);
        harmony.CreateClassProcessor(typeof(ShipItemRenderSpinDampenerPatches)).Patch();
    }

    public static void Uninstall()
    {
        harmony?.UnpatchAll(HarmonyId);
        harmony = null;
        // Clears the render cache as well, but only for the thread that calls `Uninstall`.
        ShipRenderFrameCache.Clear();
    }
}
