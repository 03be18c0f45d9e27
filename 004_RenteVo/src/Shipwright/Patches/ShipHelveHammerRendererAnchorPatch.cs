/*
 * Wraps HelveHammerRenderer.OnRenderFrame in a capture and restore of the renderer's "pos" field,
 * both performed by BeRendererAnchorHelper. The prefix reads the client API reflectively and
 * captures only when it is present. It leaves the BlockPos in Harmony's __state for the postfix of
 * the same call.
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
    /// Neutralise <see cref="HelveHammerRenderer.OnRenderFrame"/>'s
    /// position mutation for the helve hammer's moving head.
    /// </summary>
    [HarmonyPatch(typeof(HelveHammerRenderer), "OnRenderFrame")]
    public static class ShipHelveHammerRendererAnchorPatch
    {
        [HarmonyPrefix]
        public static void Prefix(HelveHammerRenderer __instance, out BlockPos __state)
        {
            // Reading through FieldInfo does not depend on the field's accessibility, and the cast
            // makes a wrong type behave like a missing API.
            ICoreClientAPI capi = ApiField.GetValue(__instance) as ICoreClientAPI;
            __state = capi == null ? null : BeRendererAnchorHelper.CapturePos(capi, __instance, PosField);
        }

        [HarmonyPostfix]
        public static void Postfix(HelveHammerRenderer __instance, BlockPos __state)
        {
            BeRendererAnchorHelper.RestorePos(__instance, PosField, __state);
        }

        /// <summary>
        /// Throws at type initialisation if no field of this name exists.
        /// </summary>
        private static readonly FieldInfo PosField =
            AccessTools.Field(typeof(HelveHammerRenderer), "pos")
              ?? throw new InvalidOperationException("[shipwright E2] HelveHammerRenderer.pos field not found -- VS API drift.");

        private static readonly FieldInfo ApiField =
            AccessTools.Field(typeof(HelveHammerRenderer), "api")
              ?? throw new InvalidOperationException("[shipwright E2] HelveHammerRenderer.api field not found -- VS API drift.");
    }
}
