/*
 * Brackets ToolMoldRenderer.OnRenderFrame with BeRendererAnchorHelper's capture of the renderer's
 * "pos" field before the frame and its restore afterwards. The captured BlockPos lives only in
 * Harmony's per-call __state, so nothing is kept between frames.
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
    /// Neutralise <see cref="ToolMoldRenderer.OnRenderFrame"/>'s
    /// position mutation for the filled tool-mold mesh.
    /// </summary>
    [HarmonyPatch(typeof(ToolMoldRenderer), "OnRenderFrame")]
    public static class ShipToolMoldRendererAnchorPatch
    {
        [HarmonyPrefix]
        public static void Prefix(ToolMoldRenderer __instance, out BlockPos __state)
        {
            // The cast returns null for an unset field or another API type; the prefix then stores
            // null instead of calling CapturePos.
            ICoreClientAPI capi = ApiField.GetValue(__instance) as ICoreClientAPI;
            __state = capi == null ? null : BeRendererAnchorHelper.CapturePos(capi, __instance, PosField);
        }

        [HarmonyPostfix]
        public static void Postfix(ToolMoldRenderer __instance, BlockPos __state)
        {
            BeRendererAnchorHelper.RestorePos(__instance, PosField, __state);
        }

        private static readonly FieldInfo PosField =
            AccessTools.Field(typeof(ToolMoldRenderer), "pos")
              ?? throw new InvalidOperationException("[shipwright E3] ToolMoldRenderer.pos field not found -- VS API drift.");

        /// <summary>
        /// Looked up by the literal name "api"; a missing field throws at type initialisation.
        /// </summary>
        private static readonly FieldInfo ApiField =
            AccessTools.Field(typeof(ToolMoldRenderer), "api")
              ?? throw new InvalidOperationException("[shipwright E3] ToolMoldRenderer.api field not found -- VS API drift.");
    }
}
