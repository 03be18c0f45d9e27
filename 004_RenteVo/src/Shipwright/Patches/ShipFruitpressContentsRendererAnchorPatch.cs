/*
 * Hooks FruitpressContentsRenderer.OnRenderFrame with a Harmony prefix and postfix that bracket
 * each frame. They perform BeRendererAnchorHelper's capture and restore of the renderer's "pos"
 * field. The prefix's BlockPos result is the only data the postfix receives, passed through
 * __state.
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
    /// Same shape, applied to the Fruit Press contents renderer.
    /// </summary>
    [HarmonyPatch(typeof(FruitpressContentsRenderer), "OnRenderFrame")]
    public static class ShipFruitpressContentsRendererAnchorPatch
    {
        [HarmonyPrefix]
        public static void Prefix(FruitpressContentsRenderer __instance, out BlockPos __state)
        {
            ICoreClientAPI capi = ApiField.GetValue(__instance) as ICoreClientAPI;
            __state = capi == null ? null : BeRendererAnchorHelper.CapturePos(capi, __instance, PosField);
        }

        [HarmonyPostfix]
        public static void Postfix(FruitpressContentsRenderer __instance, BlockPos __state)
        {
            // Runs after the original frame and receives exactly the value the prefix stored,
            // including null when no client API was found.
            BeRendererAnchorHelper.RestorePos(__instance, PosField, __state);
        }

        private static readonly FieldInfo PosField =
            AccessTools.Field(typeof(FruitpressContentsRenderer), "pos")
              ?? throw new InvalidOperationException("[shipwright E3] FruitpressContentsRenderer.pos field not found -- VS API drift.");

        /// <summary>
        /// Static and read-only, so the reflective lookup happens once, not per frame.
        /// </summary>
        private static readonly FieldInfo ApiField =
            AccessTools.Field(typeof(FruitpressContentsRenderer), "api")
              ?? throw new InvalidOperationException("[shipwright E3] FruitpressContentsRenderer.api field not found -- VS API drift.");
    }
}
