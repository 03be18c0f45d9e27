/*
 * Patches the single-parameter TryGiveItemStack on the player entity, which is located by name at
 * runtime. It raises OnPickupFailed for each server-side call that returns false with a non-null
 * stack and a player that the server world resolves by UID. Every server-side call is counted in
 * Diag_PickupAttemptsSeen and, with verbose logging, traced until PickupTraceBudget runs out.
 * Failures that reach the event are counted in Diag_PickupFailures.
 */
namespace RenteVo.Compat
{
    using System;
    using HarmonyLib;
    using Vintagestory.API.Common;
    using Vintagestory.API.Common.Entities;
    using Vintagestory.API.Server;
    using RenteVo.Util;

    /// <summary>
    /// Harmony Postfix for EntityPlayer.TryGiveItemStack, surfacing the deterministic 'inventory
    /// full / could not be picked up' silent-fail as an OnPickupFailed event.
    /// </summary>
    [HarmonyPatch]
    public static class ItemPickupFailedPatch
    {
        public static event Action<IServerPlayer, ItemStack>? OnPickupFailed;

        // Two-part budget: (1) counters that keep counting forever (Diag_PickupAttemptsSeen +
        // Diag_PickupFailures); (2) bounded per-event LOG EMISSION only.
        private static readonly LogBudget PickupTraceBudget = new LogBudget(12, 1000);

        /// <summary>
        /// Counts successes as well as failures, because it increments before __result is checked.
        /// </summary>
        public static long Diag_PickupAttemptsSeen = 0;
        /// <summary>
        /// Incremented only just before the event is raised, so failures with a null stack or an
        /// unresolved player are not counted.
        /// </summary>
        public static long Diag_PickupFailures = 0;

        public static System.Reflection.MethodBase? TargetMethod()
        {
            var t = AccessTools.TypeByName("Vintagestory.API.Common.EntityPlayer");
            if (t == null) return null;
            foreach (var m in t.GetMethods(
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.DeclaredOnly))
            {
                // The parameter-count check picks the one-argument overload, and its parameter
                // must be named itemstack for Harmony to bind it in Postfix.
                if (m.Name == "TryGiveItemStack" && m.GetParameters().Length == 1) return m;
            }
            return null;
        }

        [HarmonyPostfix]
        public static void Postfix(EntityPlayer __instance, ItemStack itemstack, bool __result)
        {
            if (__instance == null || __instance.World?.Side != EnumAppSide.Server) return;
            var sapi = __instance.World.Api as ICoreServerAPI;

            Diag_PickupAttemptsSeen++;
            if (RenteVoModSystem.Config.VerboseLogging && sapi?.Logger is not null)
            {
                switch (PickupTraceBudget.Next())
                {
                    case LogVerdict.Emit:
                        ModLog.Debug(sapi.Logger,
                            $"[RA:clue/pickup] postfix: " +
                            $"player={__instance.GetName() ?? __instance.PlayerUID ?? "<unresolved>"} " +
                            $"code={itemstack?.Collectible?.Code?.ToShortString() ?? "<null>"} " +
                            $"result={__result}");
                        break;
                    case LogVerdict.Announce:
                        ModLog.Debug(sapi.Logger,
                            $"[RA:clue/pickup] budget of {PickupTraceBudget.Budget} lines spent. " +
                            "This postfix fires once per collected item -- felling one tree is " +
                            "20-50 of them -- so further attempts are counted only in " +
                            "Diag_PickupAttemptsSeen / Diag_PickupFailures.");
                        break;
                }
            }

            // Tracing above runs before this check, so successful pickups are logged too.
            if (__result) return;
            if (itemstack == null) return;

            // The player is looked up through the server world by UID. If that yields no
            // IServerPlayer, the failure is dropped.
            var player = sapi?.World.PlayerByUid(__instance.PlayerUID) as IServerPlayer;
            if (player == null) return;

            Diag_PickupFailures++;
            // A throwing handler is swallowed here and also stops any later subscribers in the
            // invocation list from running.
            try { OnPickupFailed?.Invoke(player, itemstack); }
            catch (Exception) { /* consumer error must not propagate into vanilla pickup */ }
        }
    }

    public static class ItemPickupFailedInstaller
    {
        private const string HarmonyId = "rentevo.itempickupfailed";
        private static HarmonyLib.Harmony? harmony;

        public static void Install()
        {
            // A second Install does nothing until Uninstall clears the field.
            if (harmony != null) return;
            harmony = new HarmonyLib.Harmony(HarmonyId);
            harmony.CreateClassProcessor(typeof(ItemPickupFailedPatch)).Patch();
        }

        public static void Uninstall()
        {
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }
    }
}
