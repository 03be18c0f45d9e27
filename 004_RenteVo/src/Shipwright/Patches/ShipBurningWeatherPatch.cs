/*
 * Rewrites BEBehaviorBurning.OnSlowServerTick so that the rain-map height and precipitation it
 * reads can be replaced for fires at mini-dim positions (sub-dim id of at least 1,000,000). The
 * transpiler leaves every original instruction in place. After each call to
 * IBlockAccessor.GetRainMapHeightAt or WeatherSystemBase.GetPrecipitation it inserts a call to a
 * static override. That override takes the vanilla result and the behavior instance and returns a
 * value of the same type. Fires at world-dim positions keep the vanilla values. The installer
 * applies the patch once and logs any failure.
 */
namespace RenteVo.Shipwright.Patches {
using System;
	using System.Collections.Generic;
	using System.Reflection;
	using System.Reflection.Emit;
	using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using RenteVo.Shipwright.Util;
[HarmonyPatch(typeof(BEBehaviorBurning), "OnSlowServerTick")]
public static class ShipBurningWeatherPatch {
    /// <summary>
    /// The four MethodInfos are resolved in the static initializer. If any is missing, type
    /// initialization throws inside Patch(), and the installer's catch logs the failure.
    /// </summary>
    private static readonly MethodInfo RainMapMethod
        = AccessTools.Method(
            typeof(IBlockAccessor), "GetRainMapHeightAt",
            new[] { typeof(int), typeof(int) })
          ?? throw new InvalidOperationException(
            "[shipwright] IBlockAccessor.GetRainMapHeightAt(int, int) not found -- "
            + "VS API drift. M5.9-A burn rain patch cannot install.");
    private static readonly MethodInfo PrecipitationMethod
        = AccessTools.Method(
            typeof(WeatherSystemBase), "GetPrecipitation",
            new[] { typeof(Vec3d) })
          ?? throw new InvalidOperationException(
            "[shipwright] WeatherSystemBase.GetPrecipitation(Vec3d) not found -- "
            + "VS API drift. M5.9-A burn rain patch cannot install.");
    private static readonly MethodInfo RainMapOverride
        = AccessTools.Method(
            typeof(ShipBurningWeatherPatch),
            nameof(MaybeOverrideRainMapHeight)
        ) ?? throw new InvalidOperationException(
            "[shipwright] MaybeOverrideRainMapHeight not found -- transpiler "
            + "splice impossible. Build is broken.");
    private static readonly MethodInfo PrecipitationOverride
        = AccessTools.Method(
            typeof(ShipBurningWeatherPatch),
            nameof(MaybeOverridePrecipitation)
        ) ?? throw new InvalidOperationException(
            "[shipwright] MaybeOverridePrecipitation not found -- transpiler "
            + "splice impossible. Build is broken.");

    [HarmonyTranspiler]
    public static IEnumerable<CodeInstruction> Transpile(
            IEnumerable<CodeInstruction> instructions) {
        // After a matched call, its result is on the stack. Ldarg_0 then pushes `this`, the
        // BEBehaviorBurning being ticked, and the override consumes both values. This leaves one
        // replacement value, so the following instructions see the same stack shape as before.
        foreach (var ci in instructions) {
            yield return ci;
            if (ci.Calls(RainMapMethod)) {
                yield return new CodeInstruction(OpCodes.Ldarg_0); // arg0 = __instance (BEBehaviorBurning)
                yield return new CodeInstruction(OpCodes.Call, RainMapOverride);
            } else if (ci.Calls(PrecipitationMethod)) {
                yield return new CodeInstruction(OpCodes.Ldarg_0); // arg0 = __instance (BEBehaviorBurning)
                yield return new CodeInstruction(OpCodes.Call, PrecipitationOverride);
            }
        }
    }
    /// <summary>
    /// For a mini-dim fire position, returns pos.Y - 1 (rain can reach the fire) when
    /// the column scan finds the BE sky-exposed, otherwise pos.Y + 1 (sheltered).
    /// Non-mini-dim positions keep the vanilla height.
    /// </summary>
    public static int MaybeOverrideRainMapHeight(int vanillaHeight, BEBehaviorBurning? be) {
        // With no behavior or no FirePos there is nothing to classify, so the vanilla height
        // stands.
        var pos = be?.FirePos;
        if (pos == null) return vanillaHeight;
        // A sub-dim id below 1,000,000 is a world-dim position. For example, a vanilla height of
        // 70 is returned unchanged.
        if (Dimensions.SubDimensionIdForPos(pos.X, pos.Z) < 1_000_000) return vanillaHeight;
        var api = be?.Api;
        // Without a world, the column scan cannot run, so the fire is reported as sheltered.
        if (api?.World == null) return pos.Y + 1;
        // For a fire at Y = 110, this returns 109 when sky-exposed and 111 when sheltered.
        return MiniDimSampleHelper.IsBeSkyExposed(api.World, pos, "")
            ? pos.Y - 1
            : pos.Y + 1;
    }
    /// <summary>
    /// Mini-dim precipitation override: samples the precipitation for the BE via
    /// MiniDimSampleHelper; non-mini-dim positions keep the vanilla value.
    /// </summary>
    public static float MaybeOverridePrecipitation(float vanillaPrecip, BEBehaviorBurning? be) {
        var pos = be?.FirePos;
        if (pos == null) return vanillaPrecip;
        if (Dimensions.SubDimensionIdForPos(pos.X, pos.Z) < 1_000_000) return vanillaPrecip;
        var api = be?.Api;
        // Unlike the rain height, a missing world here falls back to the vanilla precipitation.
        if (api?.World == null) return vanillaPrecip;
        return MiniDimSampleHelper.GetPrecipitationForBe(api.World, pos);
    }
}
public static class ShipBurningWeatherPatchInstaller {
    private const string HarmonyId = "rentevo.shipwright.burningweather";

    private static Harmony? harmony;

    public static void Install(ICoreServerAPI sapi) {
        // Repeat calls return once an instance exists.
        if (harmony != null) return;
        try {
            harmony = new Harmony(HarmonyId);
            // The class's [HarmonyPatch] attribute names OnSlowServerTick, and the processor
            // applies its [HarmonyTranspiler] there.
            harmony.CreateClassProcessor(typeof(ShipBurningWeatherPatch)).Patch();
            sapi.Logger.Notification(
                "[shipwright] Burning rain extinction patch installed (M5.9-A): BEBehaviorBurning.OnSlowServerTick now samples shelter via mini-dim column scan and rainfall at the rendered hull XZ. Firepits / forges / bloomeries on a deck no longer randomly extinguish from ghost rain at the +8 km parking-orbit coord.");
        } catch (Exception ex) {
            sapi.Logger.Error(
                "[shipwright] Burning rain extinction patch failed to install: {0}\n" +
                "Fires on a chunky-ship deck may continue to randomly extinguish from " +
                "ghost rain at the offset coord. Other Shipwright features unaffected.\n{1}",
                ex.Message, ex.StackTrace);
            // Resetting harmony lets a later Install retry.
            harmony = null;
        }
    }

    public static void Uninstall() {
        // Removes only this id's patches, restoring vanilla rain and precipitation reads.
        harmony?.UnpatchAll(HarmonyId);
        harmony = null;
    }
}
}
