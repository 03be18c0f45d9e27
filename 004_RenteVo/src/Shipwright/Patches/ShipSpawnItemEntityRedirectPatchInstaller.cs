/*
 * Applies ShipSpawnItemEntityRedirectPatch to ServerMain.SpawnItemEntity and reports the result in
 * the server log. The harmony field is set only while the patch is in place. A failure resets it
 * to null so Install can be retried, and Uninstall clears it.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Patches;

// Bootstrap installer for the SpawnItemEntity redirect, under its own
// Harmony id so it can be removed independently.
public static class ShipSpawnItemEntityRedirectPatchInstaller
{
    private const string HarmonyId = "rentevo.shipwright.spawnitementityredirect";
    private static Harmony harmony;

    public static void Install(ICoreServerAPI sapi)
    {
        if (harmony != null)
        {
            return;
        }

        // If ServerMain.SpawnItemEntity(ItemStack, Vec3d, Vec3d) is missing, the patch's
        // TargetMethod throws. The exception lands in the catch, and drops are not redirected.
        try
        {
            harmony = new Harmony(HarmonyId);
            harmony.CreateClassProcessor(typeof(ShipSpawnItemEntityRedirectPatch)).Patch();
            sapi.Logger.Notification("[shipwright] SpawnItemEntity redirect installed (M5.8.3 Shard A): mini-dim BE drops now spawn at the rendered hull's pose, not the +8 km offset coord.");
        }
        catch (Exception ex)
        {
            sapi.Logger.Error(
                "[shipwright] SpawnItemEntity redirect failed to install: {0}\nMini-dim BE drops will continue to land at the offset coord (unreachable). Other Shipwright features unaffected.\n{1}",
                ex.Message, ex.StackTrace);
            harmony = null;
        }
    }

    public static void Uninstall()
    {
        harmony?.UnpatchAll(HarmonyId);
        harmony = null;
    }
}
