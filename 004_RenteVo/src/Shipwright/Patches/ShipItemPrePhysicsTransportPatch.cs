/*
 * Moves non-player entities that use passive physics (such as dropped items) along with a nearby
 * ship before the physics tick runs. It does this on the server only, and only when the moved spot
 * still has ship deck beneath it. The prefix takes the first ship that has a dimension and a deck
 * under the candidate spot. It adds that ship's horizontal delta, rotates the result about the
 * ship's centre of mass by its angular velocity, refuses moves that push the entity further into
 * the ship's blocks, and caps the step length. Every move or refusal is stamped in
 * `PreTransportRecord`, so a repeat within 50 ms is skipped and other code can ask
 * `WasPreTransportedFor`. The installer applies the single prefix under its own Harmony id.
 */
using System;
using System.Collections.Concurrent;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Patches;

[HarmonyPatch(typeof(EntityBehaviorPassivePhysics), "OnPhysicsTick")]
public static class PassivePhysicsOnPhysicsTickPreTransportPrefix
{
    private const long DedupToleranceMs = 50;
    private const float YawEpsilonRadians = 1e-6f;

    /// <summary>
    /// Maps an entity id to the ship that last handled it and the world time of that decision. It
    /// holds one entry per entity, so a stamp for one ship replaces a stamp for another.
    /// </summary>
    internal static readonly ConcurrentDictionary<long, (long ShipId, long BaseElapsedMs)> PreTransportRecord
        = new ConcurrentDictionary<long, (long, long)>();

    /// <summary>
    /// Counters read by diagnostics; each one counts a distinct exit path of `Prefix`.
    /// </summary>
    public static long Diag_PreTransportApplyCount;
    public static long Diag_PreTransportNoHostCount;
    public static long Diag_PreTransportNoShipsCount;
    public static long Diag_PreTransportClientSkipCount;
    public static long Diag_PreTransportWallGuardRefused;
    public static long Diag_PreTransportDoubleTickSkipped;

    public static void ResetDiagnostics()
    {
        Diag_PreTransportApplyCount = 0;
        Diag_PreTransportNoHostCount = 0;
        Diag_PreTransportNoShipsCount = 0;
        Diag_PreTransportClientSkipCount = 0;
        Diag_PreTransportWallGuardRefused = 0;
        Diag_PreTransportDoubleTickSkipped = 0;
    }

    /// <summary>
    /// Returns true only when the entity's latest stamp is for this ship and is 0 to 49 ms old; a
    /// negative delta (the clock is earlier than the stamp) counts as not transported.
    /// </summary>
    public static bool WasPreTransportedFor(long entityId, EntityChunkyShip ship, long currentElapsedMs)
    {
        if (!PreTransportRecord.TryGetValue(entityId, out var rec)) return false;
        if (rec.ShipId != ship.EntityId) return false;
        long delta = currentElapsedMs - rec.BaseElapsedMs;
        return delta >= 0 && delta < DedupToleranceMs;
    }

    [HarmonyPrefix]
    public static void Prefix(EntityBehaviorPassivePhysics __instance, float dt)
    {
        Entity entity = __instance.Entity;
        if (entity == null) return;
        IWorldAccessor world = entity.World;
        if (world == null) return;
        // Client-side ticks are skipped, so only the server changes positions here.
        if (world.Side != EnumAppSide.Server) { Diag_PreTransportClientSkipCount++; return; }
        if (!entity.Alive) return;
        // Players are never moved by this prefix.
        if (entity is EntityPlayer) return;

        var ships = ShipwrightProximity.FindNearbyShips(world, entity.Pos.X, entity.Pos.Z);
        if (ships == null) { Diag_PreTransportNoShipsCount++; return; }

        long elapsedMs = world.ElapsedMilliseconds;

        // The loop ends at the first ship that either moves the entity or refuses it; ships
        // without a dimension or without deck under the candidate are passed over.
        foreach (EntityChunkyShip ship in ships)
        {
            if (ship.Dimension == null) continue;

            // L11: cross-tick double-stamp dedup.
            if (PreTransportRecord.TryGetValue(entity.EntityId, out var rec)
                && rec.ShipId == ship.EntityId
                && (elapsedMs - rec.BaseElapsedMs) >= 0
                && (elapsedMs - rec.BaseElapsedMs) < DedupToleranceMs)
            {
                // A recent stamp for this ship ends the whole prefix, not just this ship's
                // iteration.
                Diag_PreTransportDoubleTickSkipped++;
                return;
            }

            double dHX = ship.HorizontalDeltaX;
            double dHZ = ship.HorizontalDeltaZ;
            float yaw = ship.AngularVelocityY;

            double candidateX = entity.Pos.X + dHX;
            double candidateZ = entity.Pos.Z + dHZ;

            // The ship's angular velocity is used directly as the rotation angle for this tick,
            // and tiny values skip the trigonometry.
            if (Math.Abs(yaw) > YawEpsilonRadians)
            {
                EntityPos shipPos = ship.Pos;
                Vec3d com = ship.GetBehavior<RenteVo.Shipwright.Behaviors.EntityBehaviorShipPhysics>()?.LastCenterOfMass;
                // When the physics behaviour or its centre of mass is missing, the rotation is
                // about the ship's position itself.
                double rotCX = shipPos.X + (com?.X ?? 0.0);
                double rotCZ = shipPos.Z + (com?.Z ?? 0.0);
                double relX = candidateX - rotCX;
                double relZ = candidateZ - rotCZ;
                double cosY = Math.Cos(yaw);
                double sinY = Math.Sin(yaw);
                // Rotates the offset from the pivot by the yaw. For example, with yaw = π/2 the
                // offset (1, 0) becomes (0, −1).
                candidateX = rotCX + cosY * relX + sinY * relZ;
                candidateZ = rotCZ - sinY * relX + cosY * relZ;
            }

            double deckTop = ShipwrightProximity.GetDeckTopUnderAt(candidateX, entity.Pos.Y, candidateZ, entity.SelectionBox, ship);
            // NaN means no deck under the candidate for this ship, so the next ship is tried.
            if (double.IsNaN(deckTop)) continue;

            // L12: wall-guard. If candidate has strictly more inside-ship corners than base, refuse the
            // whole bundle.
            int baseCorners = ShipwrightProximity.CountAabbCornersOverlappingShip(entity, ship, entity.Pos.X, entity.Pos.Z);
            int candidateCorners = ShipwrightProximity.CountAabbCornersOverlappingShip(entity, ship, candidateX, candidateZ);
            if (candidateCorners > baseCorners)
            {
                // A refusal is still stamped, so the same entity is not re-evaluated against this
                // ship for the next 50 ms.
                PreTransportRecord[entity.EntityId] = (ship.EntityId, elapsedMs);
                Diag_PreTransportWallGuardRefused++;
                return;
            }

            double applyDX = candidateX - entity.Pos.X;
            double applyDZ = candidateZ - entity.Pos.Z;
            double mag2 = applyDX * applyDX + applyDZ * applyDZ;
            double maxStep = 2.0;
            // Caps the horizontal move at 2 blocks per tick: a delta of (3, 4) has length 5 and is
            // scaled by 0.4 to (1.2, 1.6).
            if (mag2 > maxStep * maxStep)
            {
                double scale = maxStep / Math.Sqrt(mag2);
                applyDX *= scale;
                applyDZ *= scale;
            }

            entity.Pos.X += applyDX;
            entity.Pos.Z += applyDZ;
            PreTransportRecord[entity.EntityId] = (ship.EntityId, elapsedMs);
            Diag_PreTransportApplyCount++;
            return;
        }

        // Reached only when no ship accepted or refused the entity.
        Diag_PreTransportNoHostCount++;
    }
}

/// <summary>
/// Applies the pre-transport prefix once; calling `Install` again has no effect until `Uninstall`
/// runs.
/// </summary>
public static class ShipItemPrePhysicsTransportPatchInstaller
{
    private const string HarmonyId = "rentevo.shipwright.passivephysics.pretransport";
    private static Harmony harmony;

    public static void Install()
    {
        if (harmony != null) return;
        harmony = new Harmony(HarmonyId);
        harmony.CreateClassProcessor(typeof(PassivePhysicsOnPhysicsTickPreTransportPrefix)).Patch();
    }

    public static void Uninstall() { harmony?.UnpatchAll(HarmonyId); harmony = null; }
}
