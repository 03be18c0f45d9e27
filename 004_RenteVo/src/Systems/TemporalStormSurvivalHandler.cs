using System;
using RenteVo.Config;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Systems
{
    /// <summary>
    /// Watches the vanilla Temporal Storm lifecycle and grants
    /// clue drops to surviving players. Two responsibilities:
    ///
    ///   1. Detect storm end by polling SystemTemporalStability
    ///      once per second. The poll acquires the system lazily
    ///      because it may not be available at construction time.
    ///
    ///   2. On storm end, iterate every online player. Being
    ///      alive at the storm-clear moment is the criterion.
    ///      Alive players get a probability roll against the
    ///      configured storm-survival drop chance.
    /// </summary>
    public class TemporalStormSurvivalHandler
    {
        private readonly ICoreServerAPI sapi;
        private readonly RitualConfig config;
        private readonly ClueAcquisitionService acquisitionService;
        private readonly Random rng;

        private bool wasStormActive;
        private SystemTemporalStability tempStabilitySystem;

        private long tickListenerId;

        /// <summary>The storm-survival handler. Captures the server API,
        /// the config, and the shared acquisition service so OnTick can
        /// award survivors. Takes no action until the tick listener fires.</summary>
        public TemporalStormSurvivalHandler(
            ICoreServerAPI sapi,
            RitualConfig config,
            ClueAcquisitionService acquisitionService)
        {
            this.sapi = sapi;
            this.config = config;
            this.acquisitionService = acquisitionService;
            // Uses the world's shared random source when available, falling back to a fresh one.
            rng =
                sapi.World.Rand ?? new Random();
            // Start inactive so the first poll can't fire a
            // false storm-end transition. OnTick primes the
            // real state once the system is resolved.
            wasStormActive = false;

            // Polled once a second; a storm shorter than one poll interval may never be seen as
            // active and then grants no drops.
            tickListenerId = sapi.Event
                .RegisterGameTickListener(OnTick, 1000);
        }

        /// <summary>Unregister the storm-poll tick listener. Called at
        /// mod deactivation so the handler stops checking for storm-clear
        /// events after Dispose.</summary>
        public void Dispose()
        {
            sapi.Event
                .UnregisterGameTickListener(tickListenerId);
        }

        // ==========================================
        // Polling infrastructure
        // ==========================================

        private void OnTick(float dt)
        {
            // A zero or negative chance disables the handler entirely, including the lazy system
            // lookup and state tracking.
            if (config.StormSurvivalDropChance <= 0f)
            {
                return;
            }

            // Lazy-resolve the system on first tick; it may
            // not be available at construction.
            if (tempStabilitySystem == null)
            {
                // The true argument asks the loader for the system even if not yet fully resolved;
                // a null result just retries on the next tick.
                tempStabilitySystem = sapi
                    .ModLoader
                    .GetModSystem<
                        SystemTemporalStability>(true);
                if (tempStabilitySystem == null)
                {
                    // Still unavailable. Try again
                    // next tick. wasStormActive stays false
                    // so the first read we have will be a
                    // clean transition reference.
                    return;
                }

                // First read: prime the transition tracker
                // without firing survival logic. If a storm
                // happens to be active at startup, the next
                // tick's transition will be the proper
                // mortality boundary.
                wasStormActive = IsStormActive();
                return;
            }

            var stormActiveNow = IsStormActive();

            // Only the active-to-inactive edge triggers drops, so each storm end is handled once.
            if (wasStormActive && !stormActiveNow)
            {
                OnStormEnded();
            }

            wasStormActive = stormActiveNow;
        }

        /// <summary>True if the temporal stability system is currently
        /// reporting an active storm. Reads SystemTemporalStability.StormData
        /// and returns false while it is null.</summary>
        private bool IsStormActive()
        {
            var data = tempStabilitySystem?.StormData;
            if (data == null)
            {
                // Missing storm data reads as no storm, so a null StormData can never create a
                // storm-end edge by itself.
                return false;
            }
            return data.nowStormActive;
        }

        // ==========================================
        // Survival check + drop
        // ==========================================

        private void OnStormEnded()
        {
            var verbose = config.VerboseLogging;
            if (verbose)
            {
                ModLog.Debug(
                    sapi.Logger,
                    "[StormSurvival] Temporal storm ended. Checking survivors...");
            }

            var onlinePlayers =
                sapi.World.AllOnlinePlayers;
            foreach (var rawPlayer in onlinePlayers)
            {
                if (rawPlayer is not IServerPlayer player)
                {
                    continue;
                }

                // Only players alive at the exact moment of the clear qualify; a player who died
                // and respawned during the storm still counts.
                if (player.Entity == null
                    || !player.Entity.Alive)
                {
                    if (verbose)
                    {
                        ModLog.Debug(
                            sapi.Logger,
                            "[StormSurvival] " +
                            player.PlayerName +
                            " is dead -- skipped.");
                    }
                    continue;
                }

                // The drop happens when roll < chance; e.g. a chance of 0.25 grants to about one
                // in four surviving players.
                var roll = rng.NextDouble();
                if (roll >= config.StormSurvivalDropChance)
                {
                    if (verbose)
                    {
                        ModLog.Debug(
                            sapi.Logger,
                            $"[StormSurvival] {player.PlayerName} " +
                            $"roll {roll:F4} >= chance " +
                            $"{config.StormSurvivalDropChance}.");
                    }
                    continue;
                }

                var playerPos =
                    player.Entity.Pos.XYZ;
                // A null result means the tag pool had nothing grantable for this player; that
                // player gets no message.
                var clueId =
                    acquisitionService.TryGrantClue(
                        player,
                        config
                            .StormSurvivalDropClueTag,
                        playerPos);

                if (clueId != null)
                {
                    player.SendMessage(
                        GlobalConstants.GeneralChatGroup,
                        Lang.Get(
                            "rentevo:storm-survival-drop"),
                        EnumChatType.Notification);

                    if (config.LogDropRolls)
                    {
                        sapi.Logger.Notification(
                            "[RenteVo] " +
                            "Storm survival drop: " +
                            $"{player.PlayerName} " +
                            $"survived storm -- spawned " +
                            $"clue '{clueId}'.");
                    }
                }
                else
                {
                    if (verbose)
                    {
                        ModLog.Debug(
                            sapi.Logger,
                            $"[StormSurvival] TryGrantClue " +
                            $"returned null for " +
                            $"'{player.PlayerName}' " +
                            $"(pool='" +
                            $"{config.StormSurvivalDropClueTag}" +
                            $"'). Pool exhausted or on " +
                            $"cooldown.");
                    }
                }
            }
        }
    }
}
