/*
 * Installs a Harmony prefix, BlockGroundStorageDimAwarePrefix.Prefix, on
 * BlockGroundStorage.OnBlockInteractStart, giving the prefix the server API first. Uninstall
 * removes the patch and clears that reference. Failures are logged, not thrown.
 */
namespace RenteVo.Shipwright.Patches {
using System;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using RenteVo.Shipwright.Util;
/// <summary>
/// Patches BlockGroundStorage.OnBlockInteractStart with a prefix so that
/// GroundStorage interactions on mini-dim positions route through the
/// dim-aware BE lookup.
/// </summary>
public static class ShipBlockGroundStorageOverrideDimAwarePatchInstaller {
private const string HarmonyId = "rentevo.shipwright.blockgroundstorageoverridedimaware";
private static HarmonyLib.Harmony? harmony;
public static void Install(ICoreServerAPI sapi) {
if (harmony != null) return;
// Sapi is assigned before Patch so it is already in place when the prefix first runs.
BlockGroundStorageDimAwarePrefix.Sapi = sapi;
harmony = new HarmonyLib.Harmony(HarmonyId);
try {
// Resolves the exact three-parameter overload. A null result is turned into an exception so the
// catch below logs it.
var target = AccessTools.Method(typeof(BlockGroundStorage), "OnBlockInteractStart",
new[] { typeof(IWorldAccessor), typeof(IPlayer), typeof(BlockSelection) });
if (target == null) {
throw new InvalidOperationException(
"[shipwright] ShipBlockGroundStorageOverrideDimAwarePatchInstaller could not resolve "
+ "BlockGroundStorage.OnBlockInteractStart");
}
var prefix = new HarmonyMethod(AccessTools.Method(typeof(BlockGroundStorageDimAwarePrefix), "Prefix"));
harmony.Patch(target, prefix: prefix);
sapi.Logger?.Notification(
"[Shipwright] ShipBlockGroundStorageOverrideDimAwarePatchInstaller: patched "
+ "BlockGroundStorage.OnBlockInteractStart (prefix). Mini-dim pos now routes through "
+ "dim-aware BE lookup directly.");
} catch (Exception ex) {
sapi.Logger?.Error("[Shipwright] ShipBlockGroundStorageOverrideDimAwarePatchInstaller failed to apply patches: " + ex.Message + "\n" + ex.StackTrace);
}
}
public static void Uninstall() {
// UnpatchAll with this id removes only patches owned by this id, leaving other patches on the same
// method.
harmony?.UnpatchAll(HarmonyId);
harmony = null;
BlockGroundStorageDimAwarePrefix.Sapi = null;
}
}
}
