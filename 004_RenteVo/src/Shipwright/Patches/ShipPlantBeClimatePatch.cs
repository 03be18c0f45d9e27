/*
 * Applies the same call rewrite to four vanilla plant methods: the berry bush's growth check, the
 * fruit-tree root tick, the root's greenhouse bonus, and the growing-branch tick. Each patch class
 * hands its method's IL to the shared transpiler, so all four read climate and rain-map data
 * through the same helpers. The classes are applied one at a time through Harmony class
 * processors.
 */
using System.Collections.Generic;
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
/// Plant-BE climate transpilers: each routes the patched method's
/// climate and rain-map calls through the shared transpiler.
/// </summary>
[HarmonyPatch(typeof(BlockEntityBerryBush), "CheckGrow")]
public static class ShipBerryBushClimatePatch
{
    /// <summary>
    /// The transpiler has no per-method logic; every climate or rain-map call this method makes is
    /// rewritten the same way.
    /// </summary>
    [HarmonyTranspiler]
    public static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
    {
        return ShipPlantBeClimateMethodTable.SharedTranspiler(instructions);
    }
}

[HarmonyPatch(typeof(FruitTreeRootBH), "onRootTick")]
public static class ShipFruitTreeRootTickPatch
{
    [HarmonyTranspiler]
    public static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
    {
        return ShipPlantBeClimateMethodTable.SharedTranspiler(instructions);
    }
}

[HarmonyPatch(typeof(FruitTreeRootBH), "getGreenhouseTempBonus")]
public static class ShipFruitTreeGreenhousePatch
{
    [HarmonyTranspiler]
    public static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
    {
        return ShipPlantBeClimateMethodTable.SharedTranspiler(instructions);
    }
}

[HarmonyPatch(typeof(FruitTreeGrowingBranchBH), "OnTick")]
public static class ShipFruitTreeGrowingBranchTickPatch
{
    [HarmonyTranspiler]
    public static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
    {
        return ShipPlantBeClimateMethodTable.SharedTranspiler(instructions);
    }
}
