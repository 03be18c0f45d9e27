using System;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.Common;
using RenteVo.Util;

namespace RenteVo.Compat
{
    /// <summary>
    /// Harmony installer for the chisel-activity + glow patches.
    /// The relight patches use string type names + AccessTools.TypeByName;
    /// if a type or method lookup fails, that install step is skipped.
    /// </summary>
    public static class IdolGlowInstaller
    {
        /// <summary>
        /// UnpatchAll with this ID removes only the patches registered under it, leaving other
        /// mods' patches on the same methods in place.
        /// </summary>
        public const string HarmonyId = "rentevo.idolglow";

        private static Harmony _harmony;
        public static ILogger Logger { get; private set; }

        public static void Install(ICoreServerAPI sapi)
        {
            // A second Install is a no-op. Logger keeps the value from the first call.
            if (_harmony != null) return;  // already installed
            Logger = sapi?.Logger;
            _harmony = new Harmony(HarmonyId);

            // Wire-up patches — BlockEntityChisel.OnReceivedClientPacket
            // and BlockEntityMicroBlock.GetLightHsv.
            _harmony.CreateClassProcessor(typeof(ChiselPacketGlowPatch)).Patch();
            // Both classes carry their own HarmonyPatch attributes, so the class processor
            // resolves their targets.
            _harmony.CreateClassProcessor(typeof(MicroBlockGlowPatch)).Patch();

            // Relight-queue cleanup for the same-block-replace case. Prefix
            // on ProcessLightingTask sets a ThreadStatic flag when the queued
            // task is a pure same-block-id transition. Prefix on
            // ChunkIlluminator.RemoveBlockLight short-circuits the light
            // removal when the flag is set. The flag resets at the end of
            // each ProcessLightingTask so unrelated light operations are
            // never affected.
            var relightTaskPrefix = new HarmonyMethod(
                AccessTools.Method(typeof(SameBlockRelightFix), nameof(SameBlockRelightFix.ProcessLightingTaskPrefix)));
            var relightTaskPostfix = new HarmonyMethod(
                AccessTools.Method(typeof(SameBlockRelightFix), nameof(SameBlockRelightFix.ProcessLightingTaskPostfix)));
            // The type is looked up by name. A null result, or a missing method below, skips just
            // that step without throwing.
            Type relightTaskType = AccessTools.TypeByName("Vintagestory.Server.ServerSystemRelight");
            if (relightTaskType != null)
            {
                var relightTask = AccessTools.Method(relightTaskType, "ProcessLightingTask");
                // The prefix and postfix go on together, so a flag set by the prefix is always
                // cleared when the task ends.
                if (relightTask != null) _harmony.Patch(relightTask, prefix: relightTaskPrefix, postfix: relightTaskPostfix);
            }
            // Client-side relight dispatches through its own system; patch the
            // client variant too so the cleanup applies to either side.
            Type relightTaskClientType = AccessTools.TypeByName("Vintagestory.Client.NoObf.ClientSystemRelight");
            // Same lookup for the client relight system. It is skipped when the type cannot be
            // resolved.
            if (relightTaskClientType != null)
            {
                var relightTaskClient = AccessTools.Method(relightTaskClientType, "ProcessLightingTask");
                if (relightTaskClient != null) _harmony.Patch(relightTaskClient, prefix: relightTaskPrefix, postfix: relightTaskPostfix);
            }

            // RemoveBlockLight is patched independently. If neither ProcessLightingTask was found,
            // the flag is never set and this prefix always lets the original run.
            Type ci = AccessTools.TypeByName("Vintagestory.Common.ChunkIlluminator");
            if (ci != null)
            {
                var m = AccessTools.Method(ci, "RemoveBlockLight");
                if (m != null)
                {
                    var skipPrefix = new HarmonyMethod(
                        AccessTools.Method(typeof(SameBlockRelightFix), nameof(SameBlockRelightFix.RemoveBlockLightPrefix)));
                    _harmony.Patch(m, prefix: skipPrefix);
                }
            }

            if (RenteVoModSystem.Config.VerboseLogging && sapi != null)
            {
                sapi.Logger?.Notification(
                    "[RenteVo] Idol glow patches installed "
                    + "(chisel-activity timer + tier-scaled GetLightHsv override + same-block relight fix)."
                );
            }
        }

        public static void Uninstall()
        {
            // Clearing _harmony lets a later Install patch again.
            _harmony?.UnpatchAll(HarmonyId);
            _harmony = null;
        }
    }
}
