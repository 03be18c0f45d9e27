/*
 * Adds a postfix to EntityChunky.Die that writes a despawn record to the ship lifecycle log when
 * the log is active and the dying entity is an EntityChunkyShip. An installer applies and removes
 * this single patch under its own Harmony ID.
 */
using System;
using HarmonyLib;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Emits <see cref="ShipLifecycleLog.EmitShipDespawn"/> every time an
    /// <see cref="EntityChunkyShip"/> entity dies, while the lifecycle log is active.
    /// </summary>
    [HarmonyPatch(typeof(EntityChunky), nameof(EntityChunky.Die),
        new Type[] { typeof(EnumDespawnReason), typeof(DamageSource) })]
    public static class EntityChunkyShipDiePostfix
    {
        [HarmonyPostfix]
        public static void Postfix(
            EntityChunky __instance,
            EnumDespawnReason reason,
            DamageSource damageSourceForDeath)
        {
            if (!ShipLifecycleLog.IsActive) return;
            var ship = __instance as EntityChunkyShip;
            // Other chunky entities pass through without a log entry.
            if (ship == null) return;
            try
            {
                ShipLifecycleLog.EmitShipDespawn(ship, reason, damageSourceForDeath);
            }
            catch
            {
                // Logging must never break entity removal.
            }
        }
    }

    public static class EntityChunkyShipDiePatchInstaller
    {
        private const string HarmonyId = "rentevo.shipwright.entitychunkyship.die";

        private static Harmony harmony;

        public static void Install()
        {
            // Repeated Install calls do nothing until Uninstall clears the instance.
            if (harmony != null) return;
            harmony = new Harmony(HarmonyId);
            harmony.CreateClassProcessor(typeof(EntityChunkyShipDiePostfix)).Patch();
        }

        public static void Uninstall()
        {
            // Removes only the patches registered under this ID, so patches from other IDs on Die
            // stay in place.
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }
    }
}
