using System;
using Vintagestory.GameContent;

namespace RenteVo.Systems
{
    /// <summary>
    /// Harmony postfix on <c>EntityBehaviorHarvestable.GenerateDrops</c>.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(EntityBehaviorHarvestable),
        nameof(EntityBehaviorHarvestable.GenerateDrops))]
    public static class HarvestedTrophyBridgePatch
    {
        /// <summary>
        /// Harmony postfix entry point. Delegates to
        /// <c>HarvestedTrophyBridge.OnDropsGenerated</c>; the postfix itself
        /// just catches and logs exceptions so a bridge failure never breaks
        /// vanilla drops.
        /// </summary>
        [HarmonyLib.HarmonyPostfix]
        public static void GenerateDropsPostfix(EntityBehaviorHarvestable __instance)
        {
            // GenerateDrops still returns its vanilla result even if the bridge throws. Only the
            // message is logged, not the stack trace.
            try
            {
                HarvestedTrophyBridge.OnDropsGenerated(__instance);
            }
            catch (Exception ex)
            {
                HarvestedTrophyBridge.LogError(
                    $"GenerateDrops postfix threw: {ex.Message}");
            }
        }
    }
}
