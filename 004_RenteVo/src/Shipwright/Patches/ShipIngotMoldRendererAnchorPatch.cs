/*
 * Applies the capture-and-restore bracket to IngotMoldRenderer.OnRenderFrame. The prefix asks
 * BeRendererAnchorHelper to capture the renderer's "pos" field, and the postfix gives that
 * BlockPos back to RestorePos once the frame has rendered.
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
    /// Same shape, applied to the ingot-mold renderer.
    /// </summary>
    [HarmonyPatch(typeof(IngotMoldRenderer), "OnRenderFrame")]
    public static class ShipIngotMoldRendererAnchorPatch
    {
        /// <summary>
        /// Harmony keeps __state per invocation, pairing this prefix with the postfix of the same
        /// call, so separate renderer instances never share a capture.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(IngotMoldRenderer __instance, out BlockPos __state)
        {
            ICoreClientAPI capi = ApiField.GetValue(__instance) as ICoreClientAPI;
            __state = capi == null ? null : BeRendererAnchorHelper.CapturePos(capi, __instance, PosField);
        }

        [HarmonyPostfix]
        public static void Postfix(IngotMoldRenderer __instance, BlockPos __state)
        {
            BeRendererAnchorHelper.RestorePos(__instance, PosField, __state);
        }

        private static readonly FieldInfo PosField =
            AccessTools.Field(typeof(IngotMoldRenderer), "pos")
              ?? throw new InvalidOperationException("[shipwright E3] IngotMoldRenderer.pos field not found -- VS API drift.");

        /// <summary>
        /// A missing field throws once during type initialisation.
        /// </summary>
        private static readonly FieldInfo ApiField =
            AccessTools.Field(typeof(IngotMoldRenderer), "api")
              ?? throw new InvalidOperationException("[shipwright E3] IngotMoldRenderer.api field not found -- VS API drift.");
    }
}
