using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RenteVo.Shipwright.Behaviors;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent.Mechanics;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// PATCH 1: MechBlockRenderer.UpdateCustomFloatBuffer PREFIX/POSTFIX.
    /// The prefix replaces every mini-dim device in renderedDevices with a
    /// MiniDimDeviceWrapper carrying its world position for the duration of the call;
    /// world-frame devices pass through unchanged. The postfix restores the original
    /// dictionary unconditionally.
    /// </summary>
    [HarmonyPatch(typeof(MechBlockRenderer), "UpdateCustomFloatBuffer")]
    public static class MechBlockRendererUpdateCustomFloatBufferPrefix
    {
        [HarmonyPrefix]
        public static bool Prefix(MechBlockRenderer __instance, out Dictionary<BlockPos, IMechanicalPowerRenderable>? __state)
        {
            // The prefix never skips the original; __state carries the original dictionary, or
            // null when nothing was replaced.
            __state = ShipMechBlockRendererAnchorHelper.PrepareFrame(__instance);
            return true;
        }

        [HarmonyPostfix]
        public static void Postfix(
            MechBlockRenderer __instance,
            Dictionary<BlockPos, IMechanicalPowerRenderable>? __state)
        {
            // Must run after every prefix; without it the per-frame wrapper map would stay in
            // renderedDevices.
            ShipMechBlockRendererAnchorHelper.RestoreFrame(__instance, __state);
        }
    }

    /// <summary>
    /// PATCH 2: MechBlockRenderer.UpdateLightAndTransformMatrix POSTFIX
    /// (implementation in ShipMechBlockRendererAnchorHelper).
    /// Applies two corrections after vanilla's matrix write:
    ///   (a) ship-yaw rotation about the device's cell centre relative to the camera;
    ///   (b) per-device world-fractional bias plus axis correction on the
    ///       translation column, for mini-dim cells only.
    /// World-frame devices are left unchanged.
    /// </summary>
    [HarmonyPatch]
    public static class MechBlockRendererUpdateLightAndTransformMatrixPostfix
    {
        /// <summary>
        /// Targets the 7-arg base overload of MechBlockRenderer.UpdateLightAndTransformMatrix.
        /// </summary>
        public static MethodBase TargetMethod()
        {
            // A missing overload throws here, so Harmony patching fails instead of silently
            // skipping the postfix.
            return AccessTools.Method(
                typeof(MechBlockRenderer),
                "UpdateLightAndTransformMatrix",
                new Type[]
                {
                    typeof(float[]),
                    typeof(int),
                    typeof(Vec3f),
                    typeof(Vec4f),
                    typeof(float),
                    typeof(float),
                    typeof(float),
                })
                ?? throw new InvalidOperationException("[shipwright M5.16-A] MechBlockRenderer.UpdateLightAndTransformMatrix (7-arg base virtual) not found -- VS API drift.");
        }

        [HarmonyPostfix]
        public static void Postfix(float[] values, int index, Vec3f distToCamera)
        {
            // The pivot is the cell centre relative to the camera: distToCamera plus half a block
            // on each axis.
            ShipMechBlockRendererAnchorHelper.ApplyShipYawPostRotation(
                values, index, distToCamera.X + 0.5f, distToCamera.Y + 0.5f, distToCamera.Z + 0.5f);
            // Runs after the yaw rotation, so the fractional bias and axis correction are added to
            // the already rotated translation column.
            ShipMechBlockRendererAnchorHelper.ApplyMatrixCorrections(
                values, index, 0.5f, 0.5f, 0.5f);
        }
    }
}
