/*
 * Install keeps the server API, config and probe manager in static fields and applies the patches
 * declared in HarvestedTrophyBridgePatch under one Harmony id. Uninstall removes them again, and
 * OnDropsGenerated does nothing outside that window.
 */
using HarmonyLib;
using RenteVo.Compat;
using RenteVo.Config;
using RenteVo.Systems.Probes;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Systems
{
    /// <summary>
    /// Counts what a butchered drifter's corpse yields toward the drifter-loot clue
    /// (RitualConfig.DrifterLootCountHarvestTakes): each stack GenerateDrops put in the corpse goes
    /// to the clue probes as a pickup by the nearest player.
    /// </summary>
    public static class HarvestedTrophyBridge
    {
        private const string HarmonyId = "rentevo.harvestedtrophybridge";
        private static Harmony? _harmony;
        private static ICoreServerAPI? _sapi;
        private static RitualConfig? _config;
        private static ClueProbeManager? _probes;

        public static void Install(ICoreServerAPI sapi, RitualConfig config, ClueProbeManager probes)
        {
            _sapi = sapi;
            _config = config;
            _probes = probes;
            _harmony = new Harmony(HarmonyId);
            _harmony.CreateClassProcessor(typeof(HarvestedTrophyBridgePatch)).Patch();
        }

        public static void Uninstall()
        {
            // Unpatching by this id removes only this bridge's patches, and clearing _sapi and
            // _probes makes any later OnDropsGenerated call return early.
            _harmony?.UnpatchAll(HarmonyId);
            _harmony = null;
            _sapi = null;
            _probes = null;
        }

        public static void OnDropsGenerated(EntityBehaviorHarvestable harvestable)
        {
            if (_sapi == null || _probes == null || _config?.DrifterLootCountHarvestTakes != true) return;
            var corpse = harvestable.entity;
            if (!DrifterDetection.IsDrifterLike(corpse)) return;
            // The stacks are credited to whichever player is nearest the corpse, not necessarily
            // the one who butchered it; if no player is found, nothing is counted.
            if (_sapi.World.NearestPlayer(corpse.Pos.X, corpse.Pos.Y, corpse.Pos.Z) is not IServerPlayer player) return;
            foreach (var slot in harvestable.Inventory)
            {
                // Empty slots are skipped, and each remaining stack counts as one pickup.
                if (!slot.Empty) _probes.OnItemPickup(player, slot.Itemstack);
            }
        }

        public static void LogError(string message) => _sapi?.Logger.Error("[RenteVo] HarvestedTrophyBridge: " + message);
    }
}
