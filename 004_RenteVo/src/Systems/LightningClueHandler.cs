/*
 * On construction it subscribes to the server weather system's lightning-impact event, and Dispose
 * unsubscribes. For each strike it walks the online players, keeps those within the drop radius,
 * and rolls the drop chance separately for each one. For each player that passes, it asks the
 * acquisition service for a clue with the lightning tag at that player's position. A player is
 * told, and the drop optionally logged, only when the service returns a clue id.
 */
using System;
using RenteVo.Config;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Systems
{
    /// <summary>
    /// A lightning strike within LightningDropRadius of a player may leave that player a clue from
    /// the lightning pool, at LightningDropChance per player.
    /// </summary>
    public class LightningClueHandler : IDisposable
    {
        private readonly ICoreServerAPI sapi;
        private readonly RitualConfig config;
        private readonly ClueAcquisitionService acquisitionService;
        private readonly Random rng;
        private readonly WeatherSystemServer weather;

        public LightningClueHandler(ICoreServerAPI sapi, RitualConfig config, ClueAcquisitionService acquisitionService)
        {
            this.sapi = sapi;
            this.config = config;
            this.acquisitionService = acquisitionService;
            // A fresh Random is used only when the world supplies none.
            rng = sapi.World.Rand ?? new Random();
            weather = sapi.ModLoader.GetModSystem<WeatherSystemServer>();
            // Without the weather mod system no handler is attached, and Dispose makes the same
            // null check.
            if (weather != null) weather.OnLightningImpact += OnLightningImpact;
        }

        public void Dispose()
        {
            if (weather != null) weather.OnLightningImpact -= OnLightningImpact;
        }

        private void OnLightningImpact(Vintagestory.API.MathTools.Vec3d impactPos)
        {
            if (config.LightningDropChance <= 0f) return;
            // Squared distances are compared, so no square root is needed; radius 16 compares
            // against 256.
            double radiusSq = (double)config.LightningDropRadius * config.LightningDropRadius;
            foreach (var p in sapi.World.AllOnlinePlayers)
            {
                if (!(p is IServerPlayer player) || player.Entity == null) continue;
                if (player.Entity.Pos.XYZ.SquareDistanceTo(impactPos) > radiusSq) continue;
                // NextDouble lies in [0, 1), so a chance of 1 or more always passes and 0.25
                // passes about a quarter of the rolls.
                if (rng.NextDouble() >= config.LightningDropChance) continue;

                string granted = acquisitionService.TryGrantClue(player, config.LightningDropClueTag, player.Entity.Pos.XYZ);
                // A null id means nothing was granted, so the player gets no message.
                if (granted == null) continue;
                player.SendMessage(GlobalConstants.GeneralChatGroup, Lang.Get("rentevo:lightning-drop"), EnumChatType.Notification);
                if (config.LogDropRolls)
                    sapi.Logger.Notification($"[RenteVo] Lightning drop: {player.PlayerName} near a strike -- spawned clue '{granted}'.");
            }
        }
    }
}
