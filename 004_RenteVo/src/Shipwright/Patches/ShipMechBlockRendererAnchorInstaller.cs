using System;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent.Mechanics;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Anchor mech-power-driven BLOCK ANIMATIONS (rotating gears, axles,
/// spinning windmill rotors, grinder arms, clutch fingers) onto a ship.
///
/// <para><strong>Why a postfix (not a Prefix that skips the vanilla body
/// when ship-routed):</strong> a prefix that just bypasses vanilla would
/// also bypass vanilla's rotation/scale composition. The postfix lets
/// vanilla produce its matrix, then applies the ship-yaw rotation and the
/// matrix corrections on top of it.</para>
///
/// <para>This class targets the 8-arg
/// <c>PulverizerRenderer.UpdateLightAndTransformMatrix(float[] values, int index,
/// Vec3f distToCamera, Vec4f lightRgba, float rotX, float rotZ, Vec3f axis,
/// float translate)</c>.</para>
/// </summary>
[HarmonyPatch]
public static class PulverizerRendererUpdateLightAndTransformMatrixPostfix
{
    // PulverizerRenderer declares its own 8-arg UpdateLightAndTransformMatrix
    // sibling, so it is resolved explicitly and patched directly.
    public static System.Reflection.MethodBase TargetMethod()
    {
        // The lookup pins the full 8-parameter signature so only the sibling overload is patched;
        // a null result throws so the install catch logs it instead of Harmony patching nothing.
        return AccessTools.Method(
                typeof(Vintagestory.GameContent.Mechanics.PulverizerRenderer),
                "UpdateLightAndTransformMatrix",
                new[]
                {
                    typeof(float[]), typeof(int), typeof(Vec3f), typeof(Vec4f),
                    typeof(float), typeof(float), typeof(Vec3f), typeof(float),
                })
            ?? throw new System.InvalidOperationException(
                "[shipwright M5.16-A] PulverizerRenderer.UpdateLightAndTransformMatrix (8-arg sibling) not found -- VS API drift.");
    }

    [HarmonyPostfix]
    public static void Postfix(
        float[] values,
        int index,
        Vec3f distToCamera,
        Vec4f lightRgba,
        float rotX,
        float rotZ,
        Vec3f axis,
        float translate)
    {
        // The pivot includes translate on Y, matching the vertical offset vanilla applied, so the
        // ship-yaw turn is about the same point the arm was placed at.
        ShipMechBlockRendererAnchorHelper
            .ApplyShipYawPostRotation(values, index, distToCamera.X + axis.X, distToCamera.Y + axis.Y + translate, distToCamera.Z + axis.Z);
        // Corrections run after the yaw rotation, so swapping the two calls changes the resulting
        // matrix.
        ShipMechBlockRendererAnchorHelper
            .ApplyMatrixCorrections(values, index, axis.X, axis.Y + translate, axis.Z);
    }
}

/// <summary>
/// Activation hook for the mech block renderer patches.
/// </summary>
public static class ShipMechBlockRendererAnchorInstaller
{
    private const string HarmonyId = "rentevo.shipwright.mechblockrenderer.m5_16_a";

    private static Harmony? harmony;

    /// <summary>Installs the mech block renderer patch classes. Idempotent.</summary>
    public static void Install(ICoreClientAPI capi)
    {
        // A second Install returns early, so the three patch classes are never applied twice under
        // this id.
        if (harmony is not null)
        {
            return;
        }

        try
        {
            harmony = new Harmony(HarmonyId);
            // Prefix on UpdateCustomFloatBuffer.
            harmony.CreateClassProcessor(
                typeof(MechBlockRendererUpdateCustomFloatBufferPrefix)).Patch();
            // Postfix on UpdateLightAndTransformMatrix.
            harmony.CreateClassProcessor(
                typeof(MechBlockRendererUpdateLightAndTransformMatrixPostfix)).Patch();
            // Same postfix shape on PulverizerRenderer's
            // 8-arg UpdateLightAndTransformMatrix.
            harmony.CreateClassProcessor(
                typeof(PulverizerRendererUpdateLightAndTransformMatrixPostfix)).Patch();
            capi.Logger.Notification(
                "[shipwright] M5.16-A mech block renderer anchor installed: " +
                "gears / axles / clutches / pulverizer arms / windmill rotor + " +
                "sails / LargeGear3m now render at the ship-frame pose with " +
                "ship-yaw matrix rotation.");
        }
        catch (Exception e)
        {
            // The three patch classes are applied in order, so a failure can leave the earlier
            // ones active while harmony is cleared below.
            capi.Logger.Error(
                "[shipwright] M5.16-A install failed: {0}\n" +
                "Mech-power animated overlays will continue to draw at the " +
                "offset coord (invisible). Other Shipwright features " +
                "unaffected.\n{1}",
                e.Message, e.StackTrace);
            // With harmony cleared, a later Install retries, and Uninstall no longer reaches any
            // patches applied before the failure.
            harmony = null;
        }
    }

    /// <summary>Removes those patches (used at uninstall).</summary>
    public static void Uninstall()
    {
        // UnpatchAll with this id removes only patches owned by this id, leaving other Harmony
        // owners' patches on the same methods in place.
        harmony?.UnpatchAll(HarmonyId);
        harmony = null;
    }
}
