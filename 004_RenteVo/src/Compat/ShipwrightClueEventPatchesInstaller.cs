using System;
using HarmonyLib;
using Vintagestory.API.Server;

namespace RenteVo.Compat
{
    /// <summary>
    /// Installs every Shipwright-scoped Harmony patch in one call. Each
    /// installer remains individually callable.
    ///
    /// Each install runs under its own try/catch, so a failure in one
    /// installer is logged and doesn't stop the others from running.
    /// </summary>
    public static class ShipwrightClueEventPatchesInstaller
    {
        public static void Install(ICoreServerAPI sapi)
        {
            // Each installer runs on its own, so the order only decides the log order.
            TryInstall(sapi, "ClothingCraftStamp", api => ClothingCraftStampInstaller.Install(api));
            // Installers that take a logger get the server logger to echo their target resolution.
            TryInstall(sapi, "PlayerItemDrop", api => PlayerItemDropInstaller.Install(api.Logger));
            TryInstall(sapi, "DoorInteract", _ => DoorInteractInstaller.Install());
            TryInstall(sapi, "LiquidDrinkComplete", _ => LiquidDrinkCompleteInstaller.Install());
            TryInstall(sapi, "AcaBottleDrinkComplete", api => AcaBottleDrinkCompleteInstaller.Install(api.Logger));
        }

        /// <summary>Non-rethrowing wrap so one installer's failure doesn't abort the rest.</summary>
        private static void TryInstall(ICoreServerAPI sapi, string label, Action<ICoreServerAPI> installer)
        {
            try
            {
                installer(sapi);
                // Also logged on a skip, because a skipping installer returns without throwing.
                sapi.Logger.Notification($"[RenteVo] Shipwright clue-event patch installed: {label}");
            }
            catch (Exception ex)
            {
                // Do NOT rethrow: that would prevent sibling installers
                // from running.
                sapi.Logger.Error($"[RenteVo] Shipwright clue-event patch FAILED: {label}. " +
                    $"This feature will be inactive for the session. " +
                    $"Exception: {ex.GetType().Name}: {ex.Message}");
                // Logged separately so the summary line stays short; a missing trace prints a
                // placeholder.
                sapi.Logger.Error(ex.StackTrace ?? "(no stack trace)");
            }
        }

        /// <summary>
        /// Each Uninstall is a no-op when its patch was never applied, so this is safe after a
        /// partial install.
        /// </summary>
        public static void Uninstall()
        {
            AcaBottleDrinkCompleteInstaller.Uninstall();
            LiquidDrinkCompleteInstaller.Uninstall();
            DoorInteractInstaller.Uninstall();
            PlayerItemDropInstaller.Uninstall();
            ClothingCraftStampInstaller.Uninstall();
        }
    }
}
