namespace RenteVo.Compat
{
    using System;
    using HarmonyLib;
    using RenteVo.Util;
    using Vintagestory.API.Common;
    using Vintagestory.API.Common.Entities;
    using Vintagestory.API.MathTools;
    using Vintagestory.API.Server;
    using Vintagestory.GameContent;

    /// <summary>
    /// Harmony Postfix patch for EntityBehaviorTemporalStabilityAffected.OnGameTick.
    /// Adds extra stability drain on top of vanilla time-based stability for
    /// players with a drain rate supplied by the registered resolver.
    ///
    /// Server side: applies the additional drain to vanilla OwnStability.
    /// Client side: counter-acts the keep-alive-scaled gear debuff so the player's
    /// tooltip/feedback matches what the server is actually applying.
    /// </summary>
    public static class StabilityPenaltyInstaller
    {
        public const string HarmonyId = "rentevo.stabilitypenalty";
        private static Harmony? _harmony;

        public static void Install(ICoreServerAPI sapi)
        {
            if (_harmony != null) return;
            _harmony = new Harmony(HarmonyId);
            _harmony.CreateClassProcessor(typeof(StabilityPenaltyPatch)).Patch();
            ModLog.Debug(sapi.Logger, "Stability penalty Harmony patch installed.");
        }

        public static void Uninstall()
        {
            _harmony?.UnpatchAll(HarmonyId);
            _harmony = null;
            // Clearing the resolver makes any later postfix run return before it applies drain.
            StabilityPenaltyPatch.GetDrainRateForPlayer = null;
        }
    }

    [HarmonyPatch(typeof(EntityBehaviorTemporalStabilityAffected), "OnGameTick")]
    public static class StabilityPenaltyPatch
    {
        // Attribute key shared by the server-side writer (this class) and the
        // client-side reader (gear-debuff scale fix). The double value carries the
        // per-tick rate in stability-units-per-second.
        private const string DrainRateAttrKey = "raDrainRate";

        // The client writes a velocity equal to `-drainRate * GearVelocityScalar`
        // so the displayed rate matches the drain the server applies.
        private const double GearVelocityScalar = 100.0;

        /// <summary>
        /// Hook that the system registers to look up a player's drain rate (in
        /// stability-units-per-second) at tick time.
        /// </summary>
        public static Func<string, float>? GetDrainRateForPlayer;

        [HarmonyPostfix]
        public static void Postfix(
            EntityBehaviorTemporalStabilityAffected __instance,
            float deltaTime)
        {
            // Only player entities take part; other entities with the behavior are untouched on
            // both sides.
            if (__instance.entity is not EntityPlayer player) return;

            var side = __instance.entity?.World?.Side;
            if (side == EnumAppSide.Server)
            {
                ApplyServerDrain(__instance, player, deltaTime);
            }
            else if (side == EnumAppSide.Client)
            {
                ApplyClientGearFix(__instance, player);
            }
        }

        private static void ApplyServerDrain(
            EntityBehaviorTemporalStabilityAffected behavior,
            EntityPlayer player,
            float deltaTime)
        {
            var resolver = GetDrainRateForPlayer;
            if (resolver == null) return;

            float currentRate = resolver(player.PlayerUID);

            // Always update the sync attribute so the client's gear-fix stops scaling
            // the velocity when the penalty has expired.
            player.WatchedAttributes.SetDouble(DrainRateAttrKey, currentRate);

            // Zero or negative rates add no drain and leave the vanilla velocity alone.
            if (currentRate <= 0f) return;

            double stabilityBefore = behavior.OwnStability;
            // Example: rate 0.01 per second over deltaTime 0.5 takes 0.005 off OwnStability,
            // clamped to 0..1.
            double penalty = currentRate * deltaTime;
            behavior.OwnStability = GameMath.Clamp(stabilityBefore - penalty, 0, 1);

            // Override the velocity to 0 while the penalty is active so the vanilla
            // gear-debuff doesn't add additional drain.
            behavior.TempStabChangeVelocity = 0.0;
        }

        private static void ApplyClientGearFix(
            EntityBehaviorTemporalStabilityAffected behavior,
            EntityPlayer player)
        {
            // Write the velocity as -drainRate * GearVelocityScalar so the displayed
            // per-second value matches the extra drain the server is applying.
            double drainRate = player.WatchedAttributes.GetDouble(DrainRateAttrKey, 0.0);
            // The default 0.0 when the attribute is absent keeps vanilla client behaviour.
            if (drainRate <= 0.0) return;

            // Example: a synced rate of 0.01 gives a displayed velocity of -1.0.
            double targetVelocity = -drainRate * GearVelocityScalar;
            behavior.TempStabChangeVelocity = targetVelocity;

            // Mirror to attributes so readers of the attribute see the same client value.
            player.Attributes.SetDouble("tempStabChangeVelocity", targetVelocity);
        }
    }
}
