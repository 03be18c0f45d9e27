using System;
using System.Collections.Generic;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using static RenteVo.Shipwright.Patches.ShipGroundCheckPatches;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Installs the seven ground-check Harmony patches for
    /// placement / pour-into-mold / cooking-container / knapping / sticks-input
    /// on dim-1 mini-dim mounted ships.
    ///
    /// The server and the client each get their own Harmony instance;
    /// installing twice on the same side is a no-op.
    ///
    /// Install failures (Harmony API drift) are logged with the per-patch
    /// type name and exception.
    /// </summary>
    public static class ShipGroundCheckPatchInstaller
    {
        /// <summary>
        /// Each side appends ".server" or ".client" to this id, so the two instances own separate
        /// patch sets and uninstalling one side leaves the other patched.
        /// </summary>
        private const string HarmonyId = "rentevo.shipwright.groundcheck";
        private static Harmony serverHarmony;
        private static Harmony clientHarmony;

        /// <summary>
        /// Every entry is patched on its own, so one failing class does not stop the rest; the log
        /// reports installed/total against this array's length.
        /// </summary>
        private static readonly Type[] PatchClasses = new Type[]
        {
            typeof(BlockBehaviorUnstableFallingPatch),
            typeof(BlockToolMoldPatch),
            typeof(BlockIngotMoldPatch),
            typeof(BlockSmeltingContainerPatch),
            typeof(BlockCookingContainerPatch),
            typeof(BlockKnappingSurfacePatch),
            typeof(BlockSticksLayerPatch),
        };

        /// <summary>
        /// Returns how many classes patched without throwing. With 7 entries and 2 failures it
        /// returns 5 and logs a warning that lists both.
        /// </summary>
        private static int InstallAll(Harmony harmony, ILogger logger, string sideLabel)
        {
            int installedCount = 0;
            var failures = new List<string>();
            foreach (Type patchClass in PatchClasses)
            {
                // A failure here is recorded rather than rethrown, so a partial install still
                // counts as installed and the method never throws out of the loop.
                try
                {
                    // CreateClassProcessor.Patch() walks [HarmonyPatch]/[HarmonyPrefix]
                    // attributes on the target static class and installs each annotated
                    // method against its declared target.
                    harmony.CreateClassProcessor(patchClass).Patch();
                    installedCount++;
                }
                catch (Exception ex)
                {
                    failures.Add($"{patchClass.Name} ({ex.GetType().Name}: {ex.Message})");
                }
            }

            // With no logger, failures are dropped silently; the count is still returned.
            if (logger != null)
            {
                if (failures.Count == 0)
                {
                    logger.Notification("[shipwright] M5.11-I ground-check patches: {0}/{1} installed on {2}.",
                        installedCount, PatchClasses.Length, sideLabel);
                }
                else
                {
                    logger.Warning(
                        "[shipwright] M5.11-I ground-check patches: {0}/{1} installed on {2}. "
                        + "FAILED: {3}. The corresponding blocks will continue to refuse placement on dim-1 until the per-patch failure is fixed.",
                        installedCount, PatchClasses.Length, sideLabel, string.Join("; ", failures));
                }
            }

            return installedCount;
        }

        /// <summary>
        /// Install all seven patches. Called from StartServerSide.
        /// </summary>
        public static void InstallServer(ICoreServerAPI sapi = null)
        {
            // The guard is the field itself, so a second call is a no-op until UninstallServer
            // clears it.
            if (serverHarmony != null) { return; }
            serverHarmony = new Harmony($"{HarmonyId}.server");
            // The logger is null when sapi is omitted; InstallAll then patches without logging.
            InstallAll(serverHarmony, sapi?.Logger, "server");
        }

        /// <summary>
        /// Install all seven patches. Called from StartClientSide.
        /// </summary>
        public static void InstallClient(ICoreClientAPI capi = null)
        {
            if (clientHarmony != null) { return; }
            clientHarmony = new Harmony($"{HarmonyId}.client");
            InstallAll(clientHarmony, capi?.Logger, "client");
        }

        public static void UninstallServer()
        {
            // UnpatchAll is given this instance's own id, so only patches made under the server id
            // are removed.
            serverHarmony?.UnpatchAll($"{HarmonyId}.server");
            serverHarmony = null;
        }

        public static void UninstallClient()
        {
            // Same as the server side, but scoped to the client id.
            clientHarmony?.UnpatchAll($"{HarmonyId}.client");
            clientHarmony = null;
        }
    }
}
