namespace RenteVo.Compat
{
    using Vintagestory.API.Common;

    /// <summary>
    /// Umbrella installer for the pickup-failed / bed Harmony Postfix patches and the fish-catch
    /// patch, so callers need exactly one Install and one Uninstall call.
    /// </summary>
    public static class ShipwrightSanctificationEventPatchesInstaller
    {
        /// <summary>
        /// Install order is pickup, bed, fish; Uninstall runs in reverse. Each installer is
        /// idempotent on its own.
        /// </summary>
        public static void Install(Vintagestory.API.Common.ILogger? logger = null)
        {
            ItemPickupFailedInstaller.Install();
            BedMountInstaller.Install();
            FishCatchInstaller.Install(logger);
        }

        public static void Uninstall()
        {
            FishCatchInstaller.Uninstall();
            BedMountInstaller.Uninstall();
            ItemPickupFailedInstaller.Uninstall();
        }
    }
}
