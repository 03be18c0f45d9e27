using System;
using System.Reflection.Emit;
using HarmonyLib;
using RenteVo.Shipwright;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.API.Config;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Installs the plant-BE transpilers
/// <see cref="ShipBerryBushClimatePatch"/> /
/// <see cref="ShipFruitTreeRootTickPatch"/> /
/// <see cref="ShipFruitTreeGreenhousePatch"/> /
/// <see cref="ShipFruitTreeGrowingBranchTickPatch"/>, which redirect the
/// climate and rain-map calls inside those methods to the
/// <see cref="ShipPlantBeClimateHelpers"/> overrides so plants on a
/// chunky-ship deck sample climate at the ship's rendered overworld position
/// instead of the +8 km offset coord.
/// </summary>
public static class ShipPlantBeClimatePatchInstaller
{
    /// <summary>
    /// A separate id from the pit-kiln installer, so each set can be unpatched on its own.
    /// </summary>
    private const string HarmonyId = "rentevo.shipwright.plantbeclimate";
    private static Harmony? harmony;
    public static void Install(ICoreServerAPI sapi)
    {
        // Install runs once; a failed attempt resets the field, so it can be retried.
        if (harmony is not null) return;

        try
        {
            harmony = new Harmony(HarmonyId);
            // The four classes are patched in order; an exception stops the rest, and patches
            // already applied are not undone in the catch block.
            harmony.CreateClassProcessor(typeof(ShipBerryBushClimatePatch)).Patch();
            harmony.CreateClassProcessor(typeof(ShipFruitTreeRootTickPatch)).Patch();
            harmony.CreateClassProcessor(typeof(ShipFruitTreeGreenhousePatch)).Patch();
            harmony.CreateClassProcessor(typeof(ShipFruitTreeGrowingBranchTickPatch)).Patch();
            sapi.Logger.Notification(
                "[shipwright] Plant BE climate patches installed (M5.9-D): berry bushes and fruit trees on " +
                "a chunky-ship deck now sample shelter and seasonal climate at the ship's " +
                "actual rendered hull pose.");
        }
        catch (Exception ex)
        {
            sapi.Logger.Error(
                "[shipwright] Plant BE climate patches failed to install: {0}\n" +
                "Berry bushes and fruit trees on a chunky-ship deck will continue to sample " +
                "climate at the +8 km offset coord. Other Shipwright features unaffected.\n{1}",
                ex.Message, ex.StackTrace);
            // Dropping the reference means Uninstall cannot unpatch methods that succeeded before
            // the failure.
            harmony = null;
        }
    }

    public static void Uninstall()
    {
        // Unpatches only what was registered under this id; other Harmony instances on the same
        // methods stay in place.
        harmony?.UnpatchAll(HarmonyId);
        harmony = null;
    }
}
