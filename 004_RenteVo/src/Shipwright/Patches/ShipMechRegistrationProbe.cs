using System;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.GameContent.Mechanics;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Shared mech-registration probe state. Plain <c>static long</c> counters,
/// incremented from the Harmony postfixes below.
///
/// <para>The <c>CachedCapi</c> field caches the client API at install time.</para>
///
/// <para>Reflection fields are resolved once when this class first
/// initialises, not on every postfix invocation.</para>
/// </summary>
internal static class ShipMechRegistrationProbeHelper
{
    // Cached at install time.
    internal static ICoreClientAPI? CachedCapi;

    // ─── Probe counters ───────────────────────────────────
    public static long AddDeviceForRenderCalls;
    /// <summary>
    /// Counts AddDeviceForRender calls made while MechanicalPowerMod.Renderer is null.
    /// </summary>
    public static long AddDeviceForRenderRendererNull;
    public static long MechBlockRendererAddDeviceCalls;
    /// <summary>
    /// Counts AddDevice calls where either the device or its Shape is null; the two cases share one
    /// counter.
    /// </summary>
    public static long MechBlockRendererAddDeviceShapeNullCount;

    /// <summary>
    /// Plain non-atomic stores; an increment running at the same time can be lost or survive the
    /// reset.
    /// </summary>
    public static void ResetDiagnostics()
    {
        AddDeviceForRenderCalls = 0L;
        AddDeviceForRenderRendererNull = 0L;
        MechBlockRendererAddDeviceCalls = 0L;
        MechBlockRendererAddDeviceShapeNullCount = 0L;
    }

    /// <summary>
    /// Resolved once at type initialisation; null when the field is absent, so readers must check
    /// before use.
    /// </summary>
    internal static readonly System.Reflection.FieldInfo? MechBlockRendererListField =
        AccessTools.Field(typeof(MechNetworkRenderer), "MechBlockRenderer");
    internal static readonly System.Reflection.FieldInfo? RenderedDevicesField =
        AccessTools.Field(typeof(MechBlockRenderer), "renderedDevices");
}

/// <summary>
/// Probe postfix for <c>MechanicalPowerMod.AddDeviceForRender</c>.
/// Counts calls overall and calls made while the mod's renderer is null.
/// Zero side effects.
/// </summary>
[HarmonyPatch(typeof(MechanicalPowerMod), nameof(MechanicalPowerMod.AddDeviceForRender))]
public static class MechanicalPowerModAddDeviceForRenderPostfix
{
    [HarmonyPostfix]
    public static void Postfix(MechanicalPowerMod __instance)
    {
        ShipMechRegistrationProbeHelper.AddDeviceForRenderCalls++;
        // The postfix reads Renderer after the original body has run, so this is its state at
        // return, not at entry.
        if (__instance.Renderer is null)
        {
            ShipMechRegistrationProbeHelper.AddDeviceForRenderRendererNull++;
        }
    }
}

/// <summary>
/// Probe postfix for <c>MechBlockRenderer.AddDevice(IMechanicalPowerRenderable device)</c>.
/// Counts calls overall and calls whose device or device shape is null.
/// </summary>
[HarmonyPatch(typeof(MechBlockRenderer), "AddDevice")]
public static class MechBlockRendererAddDevicePostfix
{
    [HarmonyPostfix]
    public static void Postfix(IMechanicalPowerRenderable device)
    {
        ShipMechRegistrationProbeHelper.MechBlockRendererAddDeviceCalls++;
        // The device null check comes first so Shape is never read on a null device.
        if (device is null || device.Shape is null)
        {
            ShipMechRegistrationProbeHelper.MechBlockRendererAddDeviceShapeNullCount++;
        }
    }
}

/// <summary>
/// Activation hook for the mech-registration probe.
/// </summary>
public static class ShipMechRegistrationProbeInstaller
{
    private const string HarmonyId = "rentevo.shipwright.mechregistrationprobe.m5_16_g";

    private static Harmony? harmony;

    public static void Install(ICoreClientAPI capi)
    {
        if (harmony is not null)
        {
            return;
        }

        try
        {
            // The capi is cached before patching, so it stays set even if patching below throws.
            ShipMechRegistrationProbeHelper.CachedCapi = capi;
            harmony = new Harmony(HarmonyId);
            harmony.CreateClassProcessor(
                typeof(MechanicalPowerModAddDeviceForRenderPostfix)).Patch();
            harmony.CreateClassProcessor(
                typeof(MechBlockRendererAddDevicePostfix)).Patch();
            capi.Logger.Notification(
                "[shipwright] M5.16-G mech registration probe installed: " +
                "AddDeviceForRender + MechBlockRenderer.AddDevice counters live " +
                "for /ra ship verify-mech-render. Diagnostic-only -- zero side effects " +
                "on rendering or registration logic.");
        }
        catch (Exception e)
        {
            capi.Logger.Error(
                "[shipwright] M5.16-G probe install failed: {0}\n" +
                "Mech-power registration counters in /ra ship verify-mech-render " +
                "will read zero regardless of actual state.\n{1}",
                e.Message, e.StackTrace);
            harmony = null;
        }
    }

    public static void Uninstall()
    {
        if (harmony is null)
        {
            return;
        }
        // Unpatch failures are swallowed so the state below is always cleared and Uninstall can be
        // called again.
        try
        {
            harmony.UnpatchAll(HarmonyId);
        }
        catch (Exception)
        {
            // No-op
        }
        harmony = null;
        // Clearing the cached capi only on uninstall lets the probe be reinstalled with a fresh
        // API.
        ShipMechRegistrationProbeHelper.CachedCapi = null;
    }
}
