using System;
using HarmonyLib;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Compat
{
    /// <summary>
    /// Harmony postfix on <c>BlockLiquidContainerBase.tryEatStop</c>.
    /// Fires the ra:clue/liquid_drink event on the server when a player
    /// completes a drink from a liquid container. Subclasses that override
    /// tryEatStop are covered by <see cref="AcaBottleDrinkCompletePatch"/>.
    ///
    /// The liquid code is read from the container's content in the slot at
    /// postfix time, with an optional fallback code supplied by the caller.
    /// </summary>
    [HarmonyPatch(typeof(BlockLiquidContainerBase), "tryEatStop")]
    public static class LiquidDrinkCompletePatch
    {
        /// <summary>
        /// Fires once per completed container drink on the server with the
        /// player and the liquid's code path.
        /// </summary>
        public static event Action<IServerPlayer, string> OnDrinkCompleted;

        [HarmonyPostfix]
        public static void Postfix(
            BlockLiquidContainerBase __instance,
            EntityAgent byEntity,
            ItemSlot slot)
        {
            // No fallback is passed: the base method is treated as leaving the content readable
            // when the postfix runs.
            HandleDrinkStop(__instance, byEntity, slot, null);
        }

        /// <summary>
        /// Shared resolver + event fire for this patch and the ACA
        /// subclass patch (which passes the pre-clear liquid code as a
        /// fallback). Server side and server players only.
        /// </summary>
        internal static void HandleDrinkStop(
            BlockLiquidContainerBase container,
            EntityAgent byEntity,
            ItemSlot slot,
            string fallbackLiquidCode)
        {
            // A null entity or world returns here, as does the client side.
            if (byEntity?.World == null || byEntity.World.Side != EnumAppSide.Server) return;
            if (!(byEntity is EntityPlayer player)) return;
            // An EntityPlayer whose Player is not an IServerPlayer is ignored.
            if (!(player.Player is IServerPlayer sp)) return;

            // Prefer the live slot content; an empty/absent slot falls
            // through to the fallback code rather than giving up.
            string liquid = null;
            ItemStack stack = slot?.Itemstack;
            if (stack != null)
            {
                // GetContent reads the liquid from the container stack, not the container itself;
                // the code path, such as "waterportion", is what is reported.
                ItemStack content = container.GetContent(stack);
                liquid = content?.Collectible?.Code?.Path;
            }
            // An empty string counts as absent, same as null, before the fallback is tried.
            if (string.IsNullOrEmpty(liquid)) liquid = fallbackLiquidCode;
            // With neither live content nor a fallback, nothing is fired.
            if (string.IsNullOrEmpty(liquid)) return;

            try
            {
                OnDrinkCompleted?.Invoke(sp, liquid);
            }
            catch (Exception)
            {
                // Must never throw out of a Harmony postfix — would
                // propagate to BlockLiquidContainerBase.tryEatStop's
                // caller. Swallow.
            }
        }
    }
}
