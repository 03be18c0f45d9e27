/*
 * On construction it subscribes to the server's entity-death event, and Dispose unsubscribes. A
 * death goes on only when the drop chance is positive and the victim is not a player. The cause
 * entity must be a player backed by a server player, and the victim's code must be eligible and
 * have a drop table. One roll of that table must also return non-null. Then the acquisition
 * service is asked for a mob-drop clue at the body, and the killer is told only if one is granted.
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
    /// A creature on the eligible list with a registered drop table, killed by a player, drops a
    /// clue from the mob-drop pool at its body when a roll of its table lands on a ritual.
    /// </summary>
    public class MobDropClueHandler : IDisposable
    {
        private readonly ICoreServerAPI sapi;
        private readonly RitualConfig config;
        private readonly ClueAcquisitionService acquisitionService;
        private readonly Random rng;

        public MobDropClueHandler(ICoreServerAPI sapi, RitualConfig config, ClueAcquisitionService acquisitionService)
        {
            this.sapi = sapi;
            this.config = config;
            this.acquisitionService = acquisitionService;
            rng = sapi.World.Rand ?? new Random();
            sapi.Event.OnEntityDeath += OnEntityDeath;
        }

        public void Dispose() => sapi.Event.OnEntityDeath -= OnEntityDeath;

        private void OnEntityDeath(Entity entity, DamageSource damageSource)
        {
            // BlueprintDropChance only switches drops on or off here; the odds come from the table
            // roll.
            if (config.BlueprintDropChance <= 0f || entity is EntityPlayer) return;
            // A death with no damage source, or with a cause that is not a player, ends here.
            if (!(damageSource?.GetCauseEntity() is EntityPlayer killer) || !(killer.Player is IServerPlayer player)) return;
            string code = entity.Code?.ToString();
            if (code == null || !config.EligibleMobEntityCodes.Contains(code)) return;
            var table = RenteVoModSystem.EntityDrops?.Lookup(code);
            // The rolled entry itself is unused; only whether it is null decides.
            if (table == null || BlueprintDropTable.Roll(rng, table) == null) return;

            string granted = acquisitionService.TryGrantClue(player, config.MobDropClueTag, entity.Pos.XYZ);
            // A null id means nothing was granted, so the killer gets no message.
            if (granted == null) return;
            player.SendMessage(GlobalConstants.GeneralChatGroup, Lang.Get("rentevo:mob-drop"), EnumChatType.Notification);
            if (config.LogDropRolls)
                sapi.Logger.Notification($"[RenteVo] Mob drop: {player.PlayerName} killed {code} -- spawned clue '{granted}'.");
        }
    }
}
