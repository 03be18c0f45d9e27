/*
 * Wraps FirepitContentsRenderer.OnRenderFrame so BeRendererAnchorHelper captures the renderer's
 * "pos" field before the frame draws, and RestorePos gets it back afterwards. The two halves share
 * no static state; only Harmony's per-call __state links them.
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
    /// Same shape as the Forge patch, applied to the Firepit
    /// renderer.
    /// </summary>
    [HarmonyPatch(typeof(FirepitContentsRenderer), "OnRenderFrame")]
    public static class ShipFirepitContentsRendererAnchorPatch
    {
        [HarmonyPrefix]
        public static void Prefix(FirepitContentsRenderer __instance, out BlockPos __state)
        {
            ICoreClientAPI capi = ApiField.GetValue(__instance) as ICoreClientAPI;
            // When the client API is missing, the capture is skipped and a null state reaches the
            // postfix, which still calls RestorePos.
            __state = capi == null ? null : BeRendererAnchorHelper.CapturePos(capi, __instance, PosField);
        }

        [HarmonyPostfix]
        public static void Postfix(FirepitContentsRenderer __instance, BlockPos __state)
        {
            BeRendererAnchorHelper.RestorePos(__instance, PosField, __state);
        }

        /// <summary>
        /// Looked up once per type by the literal name "pos"; if it is absent, type initialisation
        /// throws.
        /// </summary>
        private static readonly FieldInfo PosField =
            AccessTools.Field(typeof(FirepitContentsRenderer), "pos")
              ?? throw new InvalidOperationException("[shipwright E1] FirepitContentsRenderer.pos field not found -- VS API drift.");

        private static readonly FieldInfo ApiField =
            AccessTools.Field(typeof(FirepitContentsRenderer), "api")
              ?? throw new InvalidOperationException("[shipwright E1] FirepitContentsRenderer.api field not found -- VS API drift.");
    }
}
