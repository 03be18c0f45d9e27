using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// A container's perish rate follows the climate at the inventory's position; for a container on a
/// chunky-ship deck that is the offset coord. The climate reads in the transition speed are routed to
/// the ship's rendered overworld position, through the plant-BE helper with the container's block entity.
/// </summary>
[HarmonyPatch(typeof(InventoryBase), nameof(InventoryBase.GetTransitionSpeedMul))]
public static class ShipPerishRatePatch
{
    [HarmonyTranspiler]
    public static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
    {
        foreach (var ci in instructions)
        {
            if (!ci.Calls(ShipPlantBeClimateMethodTable.GetClimateAt3Arg)) { yield return ci; continue; }
            yield return new CodeInstruction(OpCodes.Ldarg_0);
            yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ShipPerishRatePatch), nameof(MaybeRedirectClimate)));
        }
    }

    public static ClimateCondition? MaybeRedirectClimate(IBlockAccessor self, BlockPos pos, EnumGetClimateMode mode, double totalDays, InventoryBase inv)
        => ShipPlantBeClimateHelpers.MaybeRedirectGetClimate3(self, pos, mode, totalDays, inv?.Pos == null ? null : inv.Api?.World.BlockAccessor.GetBlockEntity(inv.Pos));
}

public static class ShipPerishRatePatchInstaller
{
    private const string HarmonyId = "rentevo.shipwright.perishrate";
    private static Harmony? harmony;

    public static void Install(ICoreServerAPI sapi) => InstallShared(sapi.Logger);

    public static void InstallClient(ICoreClientAPI capi) => InstallShared(capi.Logger);

    private static void InstallShared(ILogger logger)
    {
        if (harmony is not null) return;
        try
        {
            harmony = new Harmony(HarmonyId);
            harmony.CreateClassProcessor(typeof(ShipPerishRatePatch)).Patch();
            logger.Notification("[shipwright] Perish rate patch installed: containers on a chunky-ship deck spoil at the climate of the ship's rendered position.");
        }
        catch (Exception ex)
        {
            logger.Error("[shipwright] Perish rate patch failed to install: {0}\n{1}", ex.Message, ex.StackTrace);
            harmony = null;
        }
    }

    public static void Uninstall()
    {
        harmony?.UnpatchAll(HarmonyId);
        harmony = null;
    }
}
