/*
 * A Harmony prefix on EntityBehaviorPassivePhysics.MotionAndCollision runs on the server before
 * each passive-physics step and looks up ships near the entity's X/Z. It writes the entity and the
 * lookup result into the static ShipwrightPatchState and clears that state's standing-on-ship
 * fields. Counters record how each call ended. The installer applies the prefix once, under its
 * own Harmony id.
 */
using HarmonyLib;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace RenteVo.Shipwright.Patches
{
    [HarmonyPatch(typeof(EntityBehaviorPassivePhysics), nameof(EntityBehaviorPassivePhysics.MotionAndCollision))]
    public static class PassivePhysicsMotionAndCollisionPrefix
    {
        /// <summary>
        /// Plain static counters, bumped without locking: one for server calls that found ships,
        /// one for calls where the lookup returned null, and one for client-side calls.
        /// </summary>
        public static long PassiveStashCount;
        public static long PassiveNoShipsCount;
        public static long PassiveClientSkipCount;

        public static void ResetDiagnostics()
        {
            PassiveStashCount = 0;
            PassiveNoShipsCount = 0;
            PassiveClientSkipCount = 0;
        }

        [HarmonyPrefix]
        public static void Prefix(EntityBehaviorPassivePhysics __instance, EntityPos pos, float dt)
        {
            var e = __instance.Entity;
            if (e is null) return;
            var world = e.World;
            if (world is null) return;
            // Client calls return here, so only server-side physics writes ShipwrightPatchState in
            // this prefix.
            if (world.Side != EnumAppSide.Server) { PassiveClientSkipCount++; return; }

            List<EntityChunkyShip> ships = ShipwrightProximity.FindNearbyShips(world, e.Pos.X, e.Pos.Z);
            ShipwrightPatchState.CurrentEntity = e;
            ShipwrightPatchState.NearbyShips = ships;
            // These fields are cleared on every server call, including when ships is null, so a
            // previous entity's values are never carried over. NaN marks that no deck top is
            // known.
            ShipwrightPatchState.StandingOnShip = null;
            ShipwrightPatchState.StandingOnShipPivot = null;
            ShipwrightPatchState.StandingOnDeckTopY = System.Double.NaN;

            if (ships is null) { PassiveNoShipsCount++; return; }
            PassiveStashCount++;
        }
    }

    public static class ShipPassivePhysicsCollisionPatchInstaller
    {
        private const string HarmonyId = "rentevo.shipwright.passivephysics.collisionstash";
        private static Harmony harmony;

        public static void Install()
        {
            // A second Install is a no-op until Uninstall sets harmony back to null.
            if (harmony is not null) return;
            harmony = new Harmony(HarmonyId);
            harmony.CreateClassProcessor(typeof(PassivePhysicsMotionAndCollisionPrefix)).Patch();
        }

        public static void Uninstall()
        {
            // Unpatching by id removes only the patches registered under this installer's id.
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }
    }
}
