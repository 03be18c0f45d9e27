/*
 * Rolls a chance on each player death and, when it passes, asks the clue acquisition service for a
 * clue from the configured death tag at the spot where the player died. A granted clue brings a
 * chat notice to the player and, if enabled, a log line. The constructor subscribes to entity
 * deaths, and Dispose must be called to unsubscribe.
 */
using System;
using RenteVo.Config;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace RenteVo.Systems
{
    /// <summary>
    /// A player's death may leave a clue from the death pool where they fell, at
    /// PlayerDeathDropChance.
    /// </summary>
    public class PlayerDeathClueHandler : IDisposable
    {
        private readonly ICoreServerAPI sapi;
        private readonly RitualConfig config;
        private readonly ClueAcquisitionService acquisitionService;
        private readonly Random rng;

        public PlayerDeathClueHandler(ICoreServerAPI sapi, RitualConfig config, ClueAcquisitionService acquisitionService)
        {
            this.sapi = sapi;
            this.config = config;
            this.acquisitionService = acquisitionService;
            // Uses the world's shared random source when there is one, so death rolls draw from
            // the same sequence as other world rolls.
            rng = sapi.World.Rand ?? new Random();
            sapi.Event.OnEntityDeath += OnEntityDeath;
        }

        public void Dispose() => sapi.Event.OnEntityDeath -= OnEntityDeath;

        private void OnEntityDeath(Entity entity, DamageSource damageSource)
        {
            // A chance of zero or less returns before any roll, so no random number is drawn.
            if (config.PlayerDeathDropChance <= 0f) return;
            if (!(entity is EntityPlayer ep) || !(ep.Player is IServerPlayer player)) return;
            // NextDouble is in [0, 1), so a chance of 0.25 passes on draws below 0.25, and a
            // chance of 1 or more always passes.
            if (rng.NextDouble() >= config.PlayerDeathDropChance) return;

            string granted = acquisitionService.TryGrantClue(player, config.PlayerDeathDropClueTag, ep.Pos.XYZ);
            // A null result means no clue was granted, so the player gets no message and nothing
            // is logged.
            if (granted == null) return;
            player.SendMessage(GlobalConstants.GeneralChatGroup, Lang.Get("rentevo:player-death-drop"), EnumChatType.Notification);
            if (config.LogDropRolls)
                sapi.Logger.Notification($"[RenteVo] Death drop: {player.PlayerName} died -- spawned clue '{granted}'.");
        }
    }
}
