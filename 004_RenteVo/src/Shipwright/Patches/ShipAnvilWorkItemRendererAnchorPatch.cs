/*
 * Brackets AnvilWorkItemRenderer.OnRenderFrame with a Harmony prefix and postfix. The prefix
 * captures the renderer's "pos" field through BeRendererAnchorHelper, and the postfix restores it.
 * The captured BlockPos travels between them in Harmony's per-call __state, so each frame restores
 * only its own capture.
 */
using System;
using System.Reflection;
using HarmonyLib;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Neutralise <see cref="AnvilWorkItemRenderer.OnRenderFrame"/>'s
    /// ship-relative position mutation for the anvil's HOT-IRON ingot mesh.
    /// </summary>
    [HarmonyPatch(typeof(AnvilWorkItemRenderer), "OnRenderFrame")]
    public static class ShipAnvilWorkItemRendererAnchorPatch
    {
        [HarmonyPrefix]
        public static void Prefix(AnvilWorkItemRenderer __instance, out BlockPos __state)
        {
            // The "as" cast yields null if the field is unset or holds another type; no capture is
            // then taken and the postfix gets null.
            ICoreClientAPI capi = ApiField.GetValue(__instance) as ICoreClientAPI;
            __state = capi == null ? null : BeRendererAnchorHelper.CapturePos(capi, __instance, PosField);
        }

        [HarmonyPostfix]
        public static void Postfix(AnvilWorkItemRenderer __instance, BlockPos __state)
        {
            BeRendererAnchorHelper.RestorePos(__instance, PosField, __state);
        }

        /// <summary>
        /// Resolved once by name; a missing field fails type initialisation instead of failing on
        /// every frame.
        /// </summary>
        private static readonly FieldInfo PosField =
            AccessTools.Field(typeof(AnvilWorkItemRenderer), "pos")
              ?? throw new InvalidOperationException("[shipwright E2] AnvilWorkItemRenderer.pos field not found -- VS API drift.");

        private static readonly FieldInfo ApiField =
            AccessTools.Field(typeof(AnvilWorkItemRenderer), "api")
              ?? throw new InvalidOperationException("[shipwright E2] AnvilWorkItemRenderer.api field not found -- VS API drift.");
    }
}
