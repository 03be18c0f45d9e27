/*
 * Applies the Harmony patch class ShipBucketFillFromBlockPatch.TryFillFromBlockPlayerPrefix. The
 * server and client entry points share one Harmony instance, so a process that runs both sides
 * patches only once.
 */
using System.Reflection.Emit;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using RenteVo.Shipwright.Util;

namespace RenteVo.Shipwright.Patches {
    /// <summary>
    /// Installs the BucketFillFromBlock.TryFillFromBlock(IPlayer, BlockSelection)
    /// player prefix on either side. Idempotent.
    /// </summary>
public static class ShipBucketFillFromBlockPatchInstaller {
    private const string HarmonyId = "rentevo.shipwright.bucketfillfromblock";
    private static Harmony? harmony;

    public static void Install(ICoreServerAPI sapi) {
        InstallShared();
    }

    public static void Install(Vintagestory.API.Client.ICoreClientAPI capi) {
        InstallShared();
    }

    private static void InstallShared() {
        // A non-null harmony means the patch is applied, so repeat calls from either side return
        // here.
        if (harmony != null) {
            return;
        }
        harmony = new Harmony(HarmonyId);
        harmony.CreateClassProcessor(typeof(ShipBucketFillFromBlockPatch.TryFillFromBlockPlayerPrefix)).Patch();
    }

    public static void Uninstall() {
        harmony?.UnpatchAll(HarmonyId);
        // Clearing harmony lets a later Install patch again.
        harmony = null;
    }
}
}
