/*
 * Surrounds ForgeContentsRenderer.OnRenderFrame with a capture and a restore of its "pos" field
 * through BeRendererAnchorHelper. Unlike the sibling patches, it reads the client API from a field
 * named "capi". The rest follows the same prefix-to-postfix hand-off through Harmony's __state.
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
    /// Neutralise <see cref="ForgeContentsRenderer.OnRenderFrame"/>'s
    /// ship-relative position mutation for the Forge multiblock coal-bed
    /// renderer.
    /// </summary>
    [HarmonyPatch(typeof(ForgeContentsRenderer), "OnRenderFrame")]
    public static class ShipForgeContentsRendererAnchorPatch
    {
        [HarmonyPrefix]
        public static void Prefix(ForgeContentsRenderer __instance, out BlockPos __state)
        {
            // A null or non-client value leaves __state null, so no position is captured this
            // frame.
            ICoreClientAPI capi = CapiField.GetValue(__instance) as ICoreClientAPI;
            __state = capi == null ? null : BeRendererAnchorHelper.CapturePos(capi, __instance, PosField);
        }

        [HarmonyPostfix]
        public static void Postfix(ForgeContentsRenderer __instance, BlockPos __state)
        {
            BeRendererAnchorHelper.RestorePos(__instance, PosField, __state);
        }

        private static readonly FieldInfo PosField =
            AccessTools.Field(typeof(ForgeContentsRenderer), "pos")
              ?? throw new InvalidOperationException("[shipwright E1] ForgeContentsRenderer.pos field not found -- VS API drift.");

        /// <summary>
        /// Must match this renderer's field name "capi"; an absent name throws when the class
        /// initialises.
        /// </summary>
        private static readonly FieldInfo CapiField =
            AccessTools.Field(typeof(ForgeContentsRenderer), "capi")
              ?? throw new InvalidOperationException("[shipwright E1] ForgeContentsRenderer.capi field not found -- VS API drift.");
    }
}
