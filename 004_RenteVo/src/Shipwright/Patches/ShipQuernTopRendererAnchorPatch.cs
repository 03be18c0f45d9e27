/*
 * Puts QuernTopRenderer.OnRenderFrame between a capture and a restore of the renderer's "pos"
 * field, both handled by BeRendererAnchorHelper. The prefix needs the client API read from the
 * renderer; without it nothing is captured and the postfix passes null to RestorePos.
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
    /// Neutralise <see cref="QuernTopRenderer.OnRenderFrame"/>'s
    /// position mutation for the quern's rotating top stone.
    /// </summary>
    [HarmonyPatch(typeof(QuernTopRenderer), "OnRenderFrame")]
    public static class ShipQuernTopRendererAnchorPatch
    {
        [HarmonyPrefix]
        public static void Prefix(QuernTopRenderer __instance, out BlockPos __state)
        {
            ICoreClientAPI capi = ApiField.GetValue(__instance) as ICoreClientAPI;
            __state = capi == null ? null : BeRendererAnchorHelper.CapturePos(capi, __instance, PosField);
        }

        /// <summary>
        /// Called after the original frame with whatever the prefix stored, null included.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(QuernTopRenderer __instance, BlockPos __state)
        {
            BeRendererAnchorHelper.RestorePos(__instance, PosField, __state);
        }

        /// <summary>
        /// Resolved once by name; if the field is absent the static initialiser throws, so the
        /// mismatch surfaces on first use of this class.
        /// </summary>
        private static readonly FieldInfo PosField =
            AccessTools.Field(typeof(QuernTopRenderer), "pos")
              ?? throw new InvalidOperationException("[shipwright E2] QuernTopRenderer.pos field not found -- VS API drift.");

        private static readonly FieldInfo ApiField =
            AccessTools.Field(typeof(QuernTopRenderer), "api")
              ?? throw new InvalidOperationException("[shipwright E2] QuernTopRenderer.api field not found -- VS API drift.");
    }
}
