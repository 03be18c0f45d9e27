/*
 * Blocks corrosive liquids from entering liquid containers that are not marked acid-proof, and
 * hides such pairings from the handbook. Harmony prefixes on both TryPutLiquid overloads ask
 * CorrosiveLiquidGuard.Rejects and, on rejection, report zero moved and skip the original method.
 * The handbook prefix filters the candidate stack list before the vanilla code builds its "can
 * contain" section. A liquid counts as corrosive only through its "corrosive" attribute, and a
 * container counts as acid-proof only through its own "acidProof" attribute.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using HarmonyLib;

namespace IndustrialStory
{
    // Corrosive liquids may only live in containers whose JSON sets
    // "acidProof": true. Handbook listings hide the forbidden combinations;
    // TryPutLiquid refuses them.
    public static class CorrosiveLiquidGuard
    {
        /// <summary>
        /// Non-corrosive liquids are always allowed. A corrosive one is refused by a null container
        /// and by any container lacking acidProof true.
        /// </summary>
        public static bool Rejects(BlockLiquidContainerBase container, ItemStack liquidStack)
        {
            if (liquidStack?.Collectible?.Attributes?["corrosive"].AsBool(false) == true)
            {
                if (container == null) return true;
                return container.Attributes?["acidProof"].AsBool(false) != true;
            }
            return false;
        }

        public static bool IsCorrosive(ItemStack stack)
        {
            return stack?.Collectible?.Attributes?["corrosive"].AsBool(false) == true;
        }

        /// <summary>
        /// Only collectibles with a liquid interface can be forbidden, so ordinary items in the
        /// list are kept.
        /// </summary>
        public static bool IsForbiddenContainer(ItemStack stack)
        {
            return stack?.Collectible?.GetCollectibleInterface<ILiquidInterface>() != null &&
                stack.Collectible.Attributes?["acidProof"].AsBool(false) != true;
        }
    }

    [HarmonyPatch(typeof(BlockLiquidContainerBase), "TryPutLiquid", typeof(ItemStack), typeof(ItemStack), typeof(float))]
    public static class Patch_TryPutLiquid_Stack
    {
        /// <summary>
        /// Setting __result to 0 reports no liquid moved; returning false skips the original
        /// TryPutLiquid.
        /// </summary>
        public static bool Prefix(BlockLiquidContainerBase __instance, ItemStack liquidStack, ref int __result)
        {
            if (CorrosiveLiquidGuard.Rejects(__instance, liquidStack))
            {
                __result = 0;
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Same guard for the overload that takes the container's world position.
    /// </summary>
    [HarmonyPatch(typeof(BlockLiquidContainerBase), "TryPutLiquid", typeof(BlockPos), typeof(ItemStack), typeof(float))]
    public static class Patch_TryPutLiquid_Pos
    {
        public static bool Prefix(BlockLiquidContainerBase __instance, ItemStack liquidStack, ref int __result)
        {
            if (CorrosiveLiquidGuard.Rejects(__instance, liquidStack))
            {
                __result = 0;
                return false;
            }
            return true;
        }
    }

    // Hide forbidden combinations in the handbook "can contain" listings.
    [HarmonyPatch(typeof(CollectibleBehaviorHandbookTextAndExtraInfo), "addStorableInfo")]
    public static class Patch_Handbook_StorableInfo
    {
        /// <summary>
        /// Filtering happens only when the described stack is corrosive; all other handbook pages
        /// keep the full list.
        /// </summary>
        public static void Prefix(ItemStack stack, ref ItemStack[] allStacks)
        {
            if (!CorrosiveLiquidGuard.IsCorrosive(stack)) return;
            allStacks = System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Where(allStacks, s => !CorrosiveLiquidGuard.IsForbiddenContainer(s)));
        }
    }
}
