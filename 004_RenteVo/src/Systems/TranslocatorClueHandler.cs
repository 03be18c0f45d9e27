using System;
using RenteVo.Compat;
using RenteVo.Config;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Systems
{
    /// <summary>
    /// Rolls a clue drop when a player translocates.
    /// Listens to OnPlayerTranslocated event fired by TranslocatorTeleportPatch.
    /// Uses ClueAcquisitionService to award a random clue from the configured
    /// tag pool on a successful chance roll.
    /// </summary>
    public class TranslocatorClueHandler
    {
        private readonly ICoreServerAPI sapi;
        private readonly RitualConfig config;
        private readonly ClueAcquisitionService acquisitionService;
        private readonly Random rng;

        /// <summary>The translocator-clue handler. Wraps player-travel events
        /// through a configurable clue-grant roll. Subscribes to the travel
        /// events during this constructor.</summary>
        public TranslocatorClueHandler(
            ICoreServerAPI sapi,
            RitualConfig config,
            ClueAcquisitionService acquisitionService)
        {
            this.sapi = sapi;
            this.config = config;
            this.acquisitionService = acquisitionService;
            // Uses the world's shared random source when available, falling back to a fresh one.
            this.rng = sapi.World.Rand ?? new Random();

            // Subscribe to translocation event from the patch
            TranslocatorTeleportPatch
                .OnPlayerTranslocated +=
                    OnPlayerTranslocated;
        }

        /// <summary>Unsubscribe from the travel events so the handler stops
        /// firing after mod deactivation.</summary>
        public void Dispose()
        {
            // Unsubscribe to prevent memory leaks on mod reload
            TranslocatorTeleportPatch
                .OnPlayerTranslocated -=
                    OnPlayerTranslocated;
        }

        /// <summary>
        /// Called when a player successfully translocates.
        /// Rolls the configured drop chance and grants a clue on success.
        /// </summary>
        private void OnPlayerTranslocated(
            IServerPlayer player,
            BlockPos translocatorPos)
        {
            var verbose = config.VerboseLogging;
            if (verbose)
            {
                ModLog.Debug(
                    sapi.Logger,
                    "[Translocator] " +
                    "OnPlayerTranslocated: " +
                    $"player={player.PlayerName}, " +
                    $"origin={translocatorPos}, " +
                    $"chance={config.TranslocatorDropChance}");
            }

            // A zero or negative chance disables drops; this exit is always logged at debug level,
            // unlike the verbose-only messages.
            if (config.TranslocatorDropChance <= 0f)
            {
                ModLog.Debug(
                    sapi.Logger,
                    "[Translocator] " +
                    "EXIT: TranslocatorDropChance <= 0.");
                return;
            }

            // The drop happens when roll < chance; a chance of 0.1 grants on about one
            // translocation in ten.
            var roll = rng.NextDouble();
            if (roll >= config.TranslocatorDropChance)
            {
                ModLog.Debug(
                    sapi.Logger,
                    $"[Translocator] EXIT: roll {roll:F4} >= " +
                    $"chance {config.TranslocatorDropChance}.");
                return;
            }

            ModLog.Debug(
                sapi.Logger,
                $"[Translocator] Roll passed ({roll:F4}). " +
                $"Calling TryGrantClue for " +
                $"'{player.PlayerName}'...");

            // Player's current position (destination of teleport)
            var playerPos =
                player.Entity.Pos.XYZ;

            // The position used is where the player stands when the event fires, after the
            // teleport.
            var clueId =
                acquisitionService.TryGrantClue(
                    player,
                    config
                        .TranslocatorDropClueTag,
                    playerPos);

            // A null result means the tag pool had nothing grantable; no message is sent then.
            if (clueId != null)
            {
                player.SendMessage(
                    GlobalConstants.GeneralChatGroup,
                    Lang.Get(
                        "rentevo:translocator-drop"),
                    EnumChatType.Notification);

                if (config.LogDropRolls)
                {
                    sapi.Logger.Notification(
                        "[RenteVo] " +
                        "Translocator drop: " +
                        $"{player.PlayerName} " +
                        $"teleported -- spawned clue " +
                        $"'{clueId}'.");
                }
            }
            else
            {
                if (verbose)
                {
                    ModLog.Debug(
                        sapi.Logger,
                        $"[Translocator] TryGrantClue returned null " +
                        $"for '{player.PlayerName}' " +
                        $"(pool='{config.TranslocatorDropClueTag}'). " +
                        $"Pool exhausted or all on cooldown.");
                }
            }
        }
    }
}
