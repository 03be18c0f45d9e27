using System;
using System.Collections.Generic;
using HarmonyLib;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// The beehive's scan (which decides, among other things, whether it is warm enough to swarm) reads
/// climate at its own position; on a chunky-ship deck that is the offset coord. The plant-BE
/// transpiler redirects those reads to the ship's rendered overworld position.
/// </summary>
[HarmonyPatch(typeof(BlockEntityBeehive), "OnScanForEmptySkep")]
public static class ShipBeehiveClimatePatch
{
    [HarmonyTranspiler]
    public static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
        => ShipPlantBeClimateMethodTable.SharedTranspiler(instructions);
}

public static class ShipBeehiveClimatePatchInstaller
{
    private const string HarmonyId = "rentevo.shipwright.beehiveclimate";
    private static Harmony? harmony;

    public static void Install(ICoreServerAPI sapi)
    {
        if (harmony is not null) return;
        try
        {
            harmony = new Harmony(HarmonyId);
            harmony.CreateClassProcessor(typeof(ShipBeehiveClimatePatch)).Patch();
            sapi.Logger.Notification("[shipwright] Beehive climate patch installed: hives on a chunky-ship deck sample climate at the ship's rendered position.");
        }
        catch (Exception ex)
        {
            sapi.Logger.Error("[shipwright] Beehive climate patch failed to install: {0}\n{1}", ex.Message, ex.StackTrace);
            harmony = null;
        }
    }

    public static void Uninstall()
    {
        harmony?.UnpatchAll(HarmonyId);
        harmony = null;
    }
}
