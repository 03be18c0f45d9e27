using System;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent.Mechanics;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Shared prefix body for the mech renderer subclasses (Pulverizer,
/// AngledCageGear, Transmission, Clutch). Mutates <c>distToCamera</c> in
/// place so it is measured from the device's anchored ship position, then
/// records the per-index render state and the ship yaw for the helper.
/// </summary>
internal static class ShipMechSubclassPrefixCommon
{
    public static void ApplyPrefix(
        MechBlockRenderer instance,
        int index,
        Vec3f distToCamera,
        IMechanicalPowerRenderable dev)
    {
        // On false, distToCamera and per-index state are left as vanilla set them, so devices off
        // ships render unchanged.
        if (!ShipMechBlockRendererAnchorHelper.TryComputeDeviceRenderState(
                instance, dev,
                out var anchored, out var snapOffset, out var visualRotOffset,
                out var rephysicsOverrideRad, out var shipYawRad, out var api))
        {
            return;
        }

        // Camera position is read here, so the distance matches the frame vanilla renders.
        var camPos = api.World.Player.Entity.CameraPos;
        // Flooring snaps the anchored position to the block corner; the sub-block remainder is
        // carried separately by snapOffset. For example, anchored X 10.7 with camera X 4.2 gives
        // 10 - 4.2 = 5.8.
        distToCamera.X = (float)(Math.Floor(anchored.X) - camPos.X);
        distToCamera.Y = (float)(Math.Floor(anchored.Y) - camPos.Y);
        distToCamera.Z = (float)(Math.Floor(anchored.Z) - camPos.Z);

        // State is keyed by index, so it must be stored before vanilla writes that index's matrix
        // for the postfix to pick it up.
        ShipMechBlockRendererAnchorHelper.SetPerIndexState(index,
            isMiniDim: true, snapOffset, visualRotOffset,
            rephysicsOverrideRad);
        // The stashed yaw is read later by ApplyShipYawPostRotation, so the prefix must run before
        // the matching postfix.
        ShipMechBlockRendererAnchorHelper.StashShipYawPublic(shipYawRad);
    }
}

/// <summary>
/// 4-arg prefix on
/// <c>PulverizerRenderer.UpdateLightAndTransformMatrix(int, Vec3f, float, IMechanicalPowerRenderable)</c>.
/// </summary>
[HarmonyPatch(typeof(PulverizerRenderer), "UpdateLightAndTransformMatrix",
    new[] { typeof(int), typeof(Vec3f), typeof(float), typeof(IMechanicalPowerRenderable) })]
public static class PulverizerUpdateLightAndTransformMatrix4ArgPrefix
{
    [HarmonyPrefix]
    public static void Prefix(MechBlockRenderer __instance, int index, Vec3f distToCamera, float rotation, IMechanicalPowerRenderable dev)
    {
        // The prefix writes into the distToCamera object in place and keeps the vanilla body, so
        // vanilla's own device type checks still see the real device.
        ShipMechSubclassPrefixCommon.ApplyPrefix(__instance, index, distToCamera, dev);
    }
}

/// <summary>
/// 4-arg prefix on
/// <c>AngledCageGearRenderer.UpdateLightAndTransformMatrix(int, Vec3f, float, IMechanicalPowerRenderable)</c>.
/// </summary>
[HarmonyPatch(typeof(AngledCageGearRenderer), "UpdateLightAndTransformMatrix",
    new[] { typeof(int), typeof(Vec3f), typeof(float), typeof(IMechanicalPowerRenderable) })]
public static class AngledCageGearUpdateLightAndTransformMatrix4ArgPrefix
{
    [HarmonyPrefix]
    public static void Prefix(MechBlockRenderer __instance, int index, Vec3f distToCamera, float rotation, IMechanicalPowerRenderable dev)
    {
        ShipMechSubclassPrefixCommon.ApplyPrefix(__instance, index, distToCamera, dev);
    }
}

/// <summary>
/// 4-arg prefix on
/// <c>TransmissionBlockRenderer.UpdateLightAndTransformMatrix(int, Vec3f, float, IMechanicalPowerRenderable)</c>.
/// </summary>
[HarmonyPatch(typeof(TransmissionBlockRenderer), "UpdateLightAndTransformMatrix",
    new[] { typeof(int), typeof(Vec3f), typeof(float), typeof(IMechanicalPowerRenderable) })]
public static class TransmissionUpdateLightAndTransformMatrix4ArgPrefix
{
    [HarmonyPrefix]
    public static void Prefix(MechBlockRenderer __instance, int index, Vec3f distToCamera, float rotation, IMechanicalPowerRenderable dev)
    {
        ShipMechSubclassPrefixCommon.ApplyPrefix(__instance, index, distToCamera, dev);
    }
}

/// <summary>
/// 4-arg prefix on
/// <c>ClutchBlockRenderer.UpdateLightAndTransformMatrix(int, Vec3f, float, IMechanicalPowerRenderable)</c>.
/// </summary>
[HarmonyPatch(typeof(ClutchBlockRenderer), "UpdateLightAndTransformMatrix",
    new[] { typeof(int), typeof(Vec3f), typeof(float), typeof(IMechanicalPowerRenderable) })]
public static class ClutchUpdateLightAndTransformMatrix4ArgPrefix
{
    [HarmonyPrefix]
    public static void Prefix(MechBlockRenderer __instance, int index, Vec3f distToCamera, float rotation, IMechanicalPowerRenderable dev)
    {
        ShipMechSubclassPrefixCommon.ApplyPrefix(__instance, index, distToCamera, dev);
    }
}

/// <summary>
/// 9-arg postfix on
/// <c>ClutchBlockRenderer.UpdateLightAndTransformMatrix(float[], int, Vec3f, Vec4f, float, float, float, Vec3f, float[])</c>.
/// Applies the ship-yaw rotation and the matrix corrections after vanilla
/// has written the transform.
/// </summary>
[HarmonyPatch(typeof(ClutchBlockRenderer), "UpdateLightAndTransformMatrix",
    new[] { typeof(float[]), typeof(int), typeof(Vec3f), typeof(Vec4f), typeof(float), typeof(float), typeof(float), typeof(Vec3f), typeof(float[]) })]
public static class ClutchUpdateLightAndTransformMatrix9ArgPostfix
{
    // This postfix has no translate term, unlike the pulverizer sibling, so the pivot is
    // distToCamera + axis alone.
    [HarmonyPostfix]
    public static void Postfix(
        float[] values,
        int index,
        Vec3f distToCamera,
        Vec4f lightRgba,
        float rotX,
        float rotY,
        float rotZ,
        Vec3f axis,
        float[] xtraTransform)
    {
        // Runs after vanilla has computed values for this index; rotates
        // around distToCamera + axis and then applies the corrections.
        ShipMechBlockRendererAnchorHelper.ApplyShipYawPostRotation(values, index,
            distToCamera.X + axis.X, distToCamera.Y + axis.Y, distToCamera.Z + axis.Z);
        // Corrections follow the yaw rotation, matching the order used in the other postfixes.
        ShipMechBlockRendererAnchorHelper.ApplyMatrixCorrections(values, index,
            axis.X, axis.Y, axis.Z);
    }
}

/// <summary>
/// Activation hook for the subclass prefixes. Separate Harmony id
/// from the base patches so they can be uninstalled on their own.
/// </summary>
public static class ShipMechSubclassPrefixInstaller
{
    private const string HarmonyId = "rentevo.shipwright.mechsubclassprefix.m5_16_u";

    private static Harmony? harmony;

    public static void Install(ICoreClientAPI capi)
    {
        if (harmony is not null)
        {
            return;
        }

        try
        {
            harmony = new Harmony(HarmonyId);

            // The patches are applied in order; a throw leaves earlier ones active with no handle
            // to remove them.
            harmony.CreateClassProcessor(typeof(PulverizerUpdateLightAndTransformMatrix4ArgPrefix)).Patch();
            harmony.CreateClassProcessor(typeof(AngledCageGearUpdateLightAndTransformMatrix4ArgPrefix)).Patch();
            harmony.CreateClassProcessor(typeof(TransmissionUpdateLightAndTransformMatrix4ArgPrefix)).Patch();
            harmony.CreateClassProcessor(typeof(ClutchUpdateLightAndTransformMatrix4ArgPrefix)).Patch();
            // The clutch gets both the 4-arg prefix and the 9-arg postfix; the postfix relies on
            // the yaw the prefix stashed.
            harmony.CreateClassProcessor(typeof(ClutchUpdateLightAndTransformMatrix9ArgPostfix)).Patch();

            capi.Logger.Notification(
                "[shipwright] M5.16-U subclass prefixes installed: Pulverizer / " +
                "AngledCageGear / Transmission / Clutch 4-arg prefixes + " +
                "Clutch 9-arg postfix. The 4 broken renderers now mutate " +
                "distToCamera in place and let vanilla's type-checks succeed " +
                "on the real BE.");
        }
        catch (Exception e)
        {
            capi.Logger.Error(
                "[shipwright] M5.16-U install failed: {0}\n{1}",
                e.Message, e.StackTrace);
            // Patches applied before the failure stay active, and because harmony is cleared they
            // can no longer be removed through Uninstall.
            harmony = null;
        }
    }

    public static void Uninstall()
    {
        if (harmony is null)
        {
            return;
        }
        try
        {
            harmony.UnpatchAll(HarmonyId);
        }
        catch (Exception)
        {
            // No-op
        }
        harmony = null;
    }
}
