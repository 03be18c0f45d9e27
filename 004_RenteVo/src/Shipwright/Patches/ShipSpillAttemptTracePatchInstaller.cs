/*
 * Patches BlockLiquidContainerBase.SpillContents(ItemSlot, EntityAgent, BlockSelection) with a
 * postfix taken from SpillContentsTracePostfix.Postfix. Install and Uninstall share one static
 * Harmony instance, so a second Install does nothing until Uninstall clears it.
 */
using HarmonyLib;
using System;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Spill trace. Installs a postfix on <see cref="BlockLiquidContainerBase"/>.SpillContents so that
    /// <c>spill_attempt</c> rows are emitted when ShipEventLog is active and the spill target is a
    /// mini-dim cell.
    /// </summary>
    public static class ShipSpillAttemptTracePatchInstaller
    {
        private const string HarmonyId = "rentevo.shipwright.spillattempttrace";
        private static Harmony? harmony;

        public static void Install(ILogger? logger = null)
        {
            // A non-null instance means Install already ran, so repeat calls are no-ops.
            if (harmony != null) return;
            harmony = new Harmony(HarmonyId);

            try
            {
                // The lookup matches the exact parameter types, so other overloads are ignored; it
                // returns null when nothing matches.
                var target = AccessTools.Method(
                    typeof(BlockLiquidContainerBase),
                    "SpillContents",
                    new[] { typeof(ItemSlot), typeof(EntityAgent), typeof(BlockSelection) });

                if (target == null)
                {
                    logger?.Error(
                        "[shipwright] ShipSpillAttemptTracePatchInstaller could not resolve " +
                        "BlockLiquidContainerBase.SpillContents(ItemSlot, EntityAgent, BlockSelection). " +
                        "Trace will not emit.");
                    return;
                }

                var postfix = new HarmonyMethod(AccessTools.Method(typeof(SpillContentsTracePostfix), nameof(SpillContentsTracePostfix.Postfix)));
                harmony.Patch(target, postfix: postfix);

                logger?.Notification(
                    "[Shipwright] ShipSpillAttemptTracePatchInstaller: patched " +
                    "BlockLiquidContainerBase.SpillContents (postfix). spill_attempt rows will emit " +
                    "when ShipEventLog is active AND the spill target is a mini-dim cell.");
            }
            catch (Exception ex)
            {
                // Any exception while resolving or patching is logged with its stack trace and not
                // rethrown, so the caller carries on unpatched.
                logger?.Error("[Shipwright] ShipSpillAttemptTracePatchInstaller failed to apply patch: " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        public static void Uninstall()
        {
            // UnpatchAll with this ID removes only patches registered under it, and clearing the
            // field lets Install run again.
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }
    }
}
