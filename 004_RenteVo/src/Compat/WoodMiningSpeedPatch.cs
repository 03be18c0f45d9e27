/*
 * Multiplies the result of the collectible mining-speed method by the player's blended
 * woodMiningSpeedMul stat when the targeted block's material is wood or plant.
 * WoodMiningSpeedInstaller applies the patch and holds the logger the postfix traces to. Each
 * applied boost is counted in Diag_WoodMiningBoostsApplied, and verbose traces stop once
 * MiningSpeedTraceBudget is spent.
 */
using HarmonyLib;
using RenteVo;
using RenteVo.Util;
using Vintagestory.API.Common;

namespace RenteVo.Compat
{
    /// <summary>
    /// Applies the woodMiningSpeedMul stat to the mining speed of wood and plant blocks.
    /// </summary>
    [HarmonyPatch(typeof(CollectibleObject), "GetMiningSpeed")]
    public static class WoodMiningSpeedPatch
    {
        public const string STAT_WOOD_MINING_SPEED = "woodMiningSpeedMul";

        // Counts every applied boost, whether or not it is logged.
        public static long Diag_WoodMiningBoostsApplied = 0;

        // Bounds LINE EMISSION only: this postfix can fire once per render frame while a
        // break is held, so it is capped aggressively.
        private static readonly LogBudget MiningSpeedTraceBudget = new LogBudget(10, 2000);

        /// <summary>
        /// Harmony binds these parameters by name, and ref __result lets the postfix change the
        /// speed the original method returned.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(
            ref float __result,
            IItemStack itemstack,
            BlockSelection blockSel,
            Block block,
            IPlayer forPlayer)
        {
            if (forPlayer?.Entity == null || block == null || blockSel == null) return;

            var api = forPlayer.Entity.Api;
            if (api == null) return;

            // The material is read for the selected position through the world's block accessor,
            // not taken from the block alone.
            EnumBlockMaterial mat = block.GetBlockMaterial(api.World.BlockAccessor, blockSel.Position);
            if (mat != EnumBlockMaterial.Wood && mat != EnumBlockMaterial.Plant) return;

            float woodBoost = forPlayer.Entity.Stats.GetBlended(STAT_WOOD_MINING_SPEED);
            // A blended value of exactly 1 would leave the speed unchanged, so it is skipped and
            // not counted.
            if (woodBoost == 1f) return;

            // Example: a base speed of 4 with woodBoost 1.5 becomes 6, and the trace reports +50%.
            // The percentage is cast to int, so any fraction is truncated.
            __result *= woodBoost;
            Diag_WoodMiningBoostsApplied++;

            // Tracing needs both verbose logging and a logger passed to Install. Without a logger,
            // boosts are still applied and counted.
            if (RenteVoModSystem.Config?.VerboseLogging == true && WoodMiningSpeedInstaller.Logger != null)
            {
                switch (MiningSpeedTraceBudget.Next())
                {
                    case LogVerdict.Emit:
                        ModLog.Debug(WoodMiningSpeedInstaller.Logger,
                            $"[RA:totem/timbersaw] applying " +
                            $"+{(int)((woodBoost - 1f) * 100f)}% wood mining speed for {forPlayer.PlayerName}");
                        break;
                    case LogVerdict.Announce:
                        ModLog.Debug(WoodMiningSpeedInstaller.Logger,
                            $"[RA:totem/timbersaw] budget of {MiningSpeedTraceBudget.Budget} " +
                            "lines spent. This postfix runs once per RENDER FRAME while a break " +
                            "is held, so it is capped aggressively; further boosts are counted " +
                            "only in Diag_WoodMiningBoostsApplied.");
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Installer for the wood mining speed Harmony patch.
    /// </summary>
    public static class WoodMiningSpeedInstaller
    {
        private const string HarmonyId = "rentevo.woodminingspeed";
        private static Harmony? harmony;
        /// <summary>
        /// Set only by the first successful Install and not cleared by Uninstall.
        /// </summary>
        public static Vintagestory.API.Common.ILogger? Logger { get; private set; }

        public static void Install(Vintagestory.API.Common.ILogger? logger = null)
        {
            if (harmony != null) return;
            Logger = logger;
            harmony = new Harmony(HarmonyId);
            harmony.CreateClassProcessor(typeof(WoodMiningSpeedPatch)).Patch();
        }

        public static void Uninstall()
        {
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }
    }
}
