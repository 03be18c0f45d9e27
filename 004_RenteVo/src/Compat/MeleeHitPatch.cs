using System;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using RenteVo.Util;

namespace RenteVo.Compat
{
    /// <summary>
    /// Harmony postfix on <see cref="Entity.ReceiveDamage"/> that fires a
    /// generic "successful player hit" event.
    ///
    /// The patch is identity-passing: it does not alter damage or any other
    /// engine state. The event fires once per successful player-attributed
    /// hit regardless of the target; filtering lives at the subscriber.
    /// </summary>
    [HarmonyPatch(typeof(Entity), nameof(Entity.ReceiveDamage))]
    public static class MeleeHitPatch
    {
        /// <summary>
        /// Diagnostic counter of patch fires (every successful
        /// player-attributed hit).
        /// </summary>
        public static long Diag_MeleeHitsAttributed;

        /// <summary>
        /// Static event delegate. Subscribers receive the player and
        /// nothing about the target entity or damage shape.
        /// </summary>
        public static event Action<IServerPlayer> OnPlayerMeleeHit;

        [HarmonyPostfix]
        public static void Postfix(Entity __instance, bool __result, DamageSource damageSource, float damage)
        {
            // A false __result means the damage was not applied, so no event fires.
            if (!__result) return;  // damage rejected - no state change
            // Only direct attackers are counted. Hits with no attributable player stop here.
            EntityPlayer attributedPlayer = DamageAttribution.GetDirectPlayerAttacker(damageSource, __instance);
            if (attributedPlayer == null) return;  // not a player-driven hit
            // The cast yields null for a player that is not a server player, and the hit is then
            // dropped.
            IServerPlayer serverPlayer = attributedPlayer.Player as IServerPlayer;
            if (serverPlayer == null) return;  // not a server player

            // Counted before the verbose gate, so the counter stays accurate whether or not
            // logging is on.
            Diag_MeleeHitsAttributed++;
            if (RenteVoModSystem.Config?.VerboseLogging == true)
            {
                // Verbose trace: capped per LogBudget (10 lines/sec) since
                // hit volume can be high on a busy server. Counter
                // Diag_MeleeHitsAttributed above remains the always-on signal.
                ILogger patchLog = MeleeHitInstaller.Logger;
                if (patchLog != null)
                {
                    // Emit logs the hit and Announce logs a one-line budget notice. Any other
                    // verdict logs nothing.
                    LogVerdict verdict = MeleeTraceBudget.Next();
                    if (verdict == LogVerdict.Emit)
                    {
                        ModLog.Debug(patchLog,
                            $"[RA:totem/meleehit] melee hit detected, " +
                            $"player={serverPlayer.PlayerName}, target={__instance.Code.Path}");
                    }
                    else if (verdict == LogVerdict.Announce)
                    {
                        ModLog.Debug(patchLog,
                            $"[RA:totem/meleehit] budget of {MeleeTraceBudget.Budget} lines " +
                            "spent; further hits counted only in Diag_MeleeHitsAttributed.");
                    }
                }
            }

            // Raised after logging. Subscribers receive only the server player.
            OnPlayerMeleeHit?.Invoke(serverPlayer);
        }

        /// <summary>
        /// Budget for the verbose hit trace: 10 lines per second.
        /// </summary>
        private static readonly LogBudget MeleeTraceBudget =
            new LogBudget(10, 1000L);

    }

    /// <summary>
    /// Harmony install/uninstall entry points for <see cref="MeleeHitPatch"/>.
    /// Mirrors the shape of <see cref="IdolGlowInstaller"/>: one Install call,
    /// one Uninstall call.
    /// </summary>
    public static class MeleeHitInstaller
    {
        private const string HarmonyId = "rentevo.meleehit";

        private static Harmony harmony;
        public static ILogger Logger { get; private set; }

        public static void Install(ILogger logger = null)
        {
            // Idempotent. Logger keeps the value from the first call.
            if (harmony != null) return;  // already installed
            Logger = logger;
            harmony = new Harmony(HarmonyId);
            harmony.CreateClassProcessor(typeof(MeleeHitPatch)).Patch();
        }

        public static void Uninstall()
        {
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }
    }
}
