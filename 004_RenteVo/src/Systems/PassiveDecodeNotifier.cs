using System;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace RenteVo.Systems
{
    /// <summary>
    /// Every few seconds confirms the passive decode stages that held blueprints have earned
    /// (PassiveDecodeHours per stage, one ritual advancement per cooldown) and tells the player
    /// which scroll grew clearer.
    /// </summary>
    public class PassiveDecodeNotifier : IDisposable
    {
        private const int CheckIntervalMs = 5000;
        private readonly ICoreServerAPI sapi;
        private long listenerId;

        public PassiveDecodeNotifier(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
            listenerId = sapi.Event.RegisterGameTickListener(_ => CheckAll(), CheckIntervalMs);
        }

        public void Dispose()
        {
            if (listenerId != 0) sapi.Event.UnregisterGameTickListener(listenerId);
            listenerId = 0;
        }

        /// <summary>Confirms due stages for every online player; returns how many were confirmed.</summary>
        public int CheckAll()
        {
            var cfg = RenteVoModSystem.Config;
            var clues = RenteVoModSystem.ScrollClues;
            if (cfg == null || cfg.PassiveDecodeHours <= 0f) return 0;
            double now = sapi.World.Calendar.TotalHours;
            int total = 0;
            foreach (var p in sapi.World.AllOnlinePlayers)
            {
                if (!(p is IServerPlayer player)) continue;
                int advanced = RenteVoModSystem.ClueProgression.ProcessPendingAdvancements(player.PlayerUID,
                    id => clues.Get(id)?.RitualId,
                    id => clues.Get(id) is ScrollClueDefinition d && d.PassiveDecodeEnabled ? d.Stages.Count - 1 : 0,
                    now, cfg.PassiveDecodeHours, cfg.ClueAdvancementCooldownHours);
                if (advanced <= 0) continue;
                total += advanced;
                if (cfg.AlertOnStageChange)
                    player.SendMessage(GlobalConstants.GeneralChatGroup, Lang.Get("rentevo:passive-decode"), EnumChatType.Notification);
            }
            return total;
        }
    }
}
