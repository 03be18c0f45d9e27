/*
 * Runs BloomeryContentsRenderer.OnRenderFrame between a capture and a restore of its "pos" field,
 * both delegated to BeRendererAnchorHelper. Harmony carries the captured BlockPos from the prefix
 * to the postfix of the same call in __state.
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
    /// Same shape, applied to the Bloomery multiblock renderer.
    /// </summary>
    [HarmonyPatch(typeof(BloomeryContentsRenderer), "OnRenderFrame")]
    public static class ShipBloomeryContentsRendererAnchorPatch
    {
        /// <summary>
        /// A void prefix never skips the original render; it only fills __state for the postfix.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(BloomeryContentsRenderer __instance, out BlockPos __state)
        {
            ICoreClientAPI capi = ApiField.GetValue(__instance) as ICoreClientAPI;
            __state = capi == null ? null : BeRendererAnchorHelper.CapturePos(capi, __instance, PosField);
        }

        [HarmonyPostfix]
        public static void Postfix(BloomeryContentsRenderer __instance, BlockPos __state)
        {
            BeRendererAnchorHelper.RestorePos(__instance, PosField, __state);
        }

        private static readonly FieldInfo PosField =
            AccessTools.Field(typeof(BloomeryContentsRenderer), "pos")
              ?? throw new InvalidOperationException("[shipwright E1] BloomeryContentsRenderer.pos field not found -- VS API drift.");

        /// <summary>
        /// If the named field is absent, the initialiser throws and any use of this class fails,
        /// rather than leaving a null FieldInfo that would error on every frame.
        /// </summary>
        private static readonly FieldInfo ApiField =
            AccessTools.Field(typeof(BloomeryContentsRenderer), "api")
              ?? throw new InvalidOperationException("[shipwright E1] BloomeryContentsRenderer.api field not found -- VS API drift.");
    }
}
