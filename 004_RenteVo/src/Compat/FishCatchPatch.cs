/*
 * Hooks the game's fishing bobber catch method, found by name at runtime, and turns each
 * server-side call made by a player into an OnFishCaught event. FishCatchInstaller calls
 * TargetMethod itself first and patches only when it resolves, logging the installLog text that
 * TargetMethod leaves behind. After each call the postfix reads the bobber's caughtFish and
 * bobberState fields by reflection to decide whether anything was reeled in. It counts the call in
 * Diag_FishCatchesSeen and, with verbose logging on, writes trace lines until FishTraceBudget runs
 * out.
 */
namespace RenteVo.Compat
{
    using System;
    using HarmonyLib;
    using Vintagestory.API.Common;
    using Vintagestory.API.Server;
    using RenteVo.Util;
    using Vintagestory.API.Common.Entities;

    /// <summary>
    /// Harmony Postfix for EntityBobber.TryCatchFish, the hook the Shipwright roster's FISH_CATCH
    /// condition needs. Publishes OnFishCaught with the hooked entity (if any) and whether
    /// anything was reeled in.
    /// Postfix target signature mirrors the method's parameters: (EntityAgent entityCatcher).
    /// </summary>
    [HarmonyPatch]
    public static class FishCatchPatch
    {
        /// <summary>
        /// Raised on every server-side player call, not only on catches. The bool is true when an
        /// entity was hooked or the bobber state is NoEntityFishCatch, and the Entity is null in
        /// the second case, so handlers must check both.
        /// </summary>
        public static event Action<IServerPlayer, Entity?, bool>? OnFishCaught;

        private static readonly LogBudget FishTraceBudget = new LogBudget(10, 0);

        /// <summary>
        /// Counts every server-side player call that gets past the filters in Postfix, including
        /// calls that caught nothing, and keeps counting after tracing stops.
        /// </summary>
        public static long Diag_FishCatchesSeen = 0;

        /// <summary>
        /// Holds the outcome of the latest TargetMethod call and is overwritten each time; the
        /// installer logs it after resolving.
        /// </summary>
        internal static string installLog = "TargetMethod: not yet called";

        /// <summary>
        /// Harmony asks this method for the patch target because the class attribute names none. It
        /// returns null when the type or method is absent, and the installer calls it beforehand so
        /// that patching is skipped in that case.
        /// </summary>
        public static System.Reflection.MethodBase? TargetMethod()
        {
            var t = AccessTools.TypeByName("Vintagestory.GameContent.EntityBobber");
            if (t == null)
            {
                installLog = "TypeByName returned null for Vintagestory.GameContent.EntityBobber";
                return null;
            }

            // Walk DECLARED methods first, then fall back to inherited ones.
            const System.Reflection.BindingFlags flags =
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.DeclaredOnly;

            foreach (var m in t.GetMethods(flags))
            {
                // Matches by name only, so the first TryCatchFish the reflection call yields is
                // taken whatever its parameter count.
                if (m.Name == "TryCatchFish")
                {
                    installLog = $"matched declared {m.DeclaringType?.FullName}.{m.Name}({m.GetParameters().Length} args)";
                    return m;
                }
            }

            // Sweep base classes too.
            foreach (var m in t.GetMethods(System.Reflection.BindingFlags.Instance |
                                           System.Reflection.BindingFlags.Public |
                                           System.Reflection.BindingFlags.NonPublic))
            {
                // This pass lists the declared methods again, but they already failed to match
                // above, so only an inherited TryCatchFish can be found here.
                if (m.Name == "TryCatchFish")
                {
                    installLog = $"matched inherited {m.DeclaringType?.FullName}.{m.Name}({m.GetParameters().Length} args)";
                    return m;
                }
            }

            installLog = "type resolved but no TryCatchFish method found";
            return null;
        }

        /// <summary>
        /// Harmony binds entityCatcher by the target's parameter name. __instance is typed as
        /// object so the postfix needs no compile-time reference to the bobber type.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(object __instance, EntityAgent entityCatcher)
        {
            var sapi = (entityCatcher?.World?.Api as ICoreServerAPI);
            // Computed before the side check, so skip reasons are traced too. sapi is null unless
            // the world's Api is an ICoreServerAPI, so tracing needs both a server API and
            // VerboseLogging.
            bool traceLog = sapi?.Logger != null && RenteVoModSystem.Config.VerboseLogging;

            if (entityCatcher?.World?.Side != EnumAppSide.Server)
            {
                if (traceLog) FishTrace(sapi!.Logger!, "entered side=" + (entityCatcher?.World?.Side.ToString() ?? "<null>") + " skip=non-server");
                return;
            }
            EntityPlayer? player = entityCatcher as EntityPlayer;
            if (player == null)
            {
                if (traceLog) FishTrace(sapi!.Logger!, "entered skip=non-player catcherKind=" + (entityCatcher?.GetType().Name ?? "<null>"));
                return;
            }

            // A catch by a player entity whose Player is not an IServerPlayer ends here without
            // being counted.
            IServerPlayer? serverPlayer = player.Player as IServerPlayer;
            if (serverPlayer == null)
            {
                if (traceLog) FishTrace(sapi!.Logger!, "entered skip=null-player playerEntityUid=" + player.PlayerUID);
                return;
            }

            Diag_FishCatchesSeen++;

            // Read the bobber's caughtFish and bobberState fields by reflection; a missing
            // field leaves its default in place.
            Entity? caughtFish = null;
            string stateText = "<unread>";
            bool isNoEntityBlock = false;
            // An exception thrown midway keeps whatever was read so far, for example caughtFish
            // already set while stateText stays '<unread>'.
            try
            {
                var cfield = __instance.GetType().GetField("caughtFish",
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic);
                if (cfield != null) caughtFish = cfield.GetValue(__instance) as Entity;

                var sfield = __instance.GetType().GetField("bobberState",
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic);
                if (sfield != null)
                {
                    stateText = sfield.GetValue(__instance)?.ToString() ?? "<null>";
                    // NoEntityFishCatch: the bobber reeled in a payoff that is not an entity.
                    isNoEntityBlock = stateText == "NoEntityFishCatch";
                }
            }
            catch { /* fall through with the diag line saying '<unread>' per field */ }

            // A catch: an entity on the hook, or the NoEntityFishCatch payoff.
            bool reeled = (caughtFish != null) || isNoEntityBlock;

            // Example: with caughtFish null and bobberState NoEntityFishCatch the line shows
            // caughtFish=<null> isRealFish=True; with any other state and no fish it shows False.
            if (traceLog)
            {
                var log = sapi!.Logger!;
                FishTrace(log,
                    $"player={serverPlayer.PlayerName} " +
                    $"caughtFish={(caughtFish == null ? "<null>" : caughtFish.GetType().Name)} " +
                    $"bobberState={stateText} isRealFish={reeled}");
            }

            // Exceptions from a handler are swallowed here. A throwing handler also stops any
            // handlers subscribed after it from running.
            try { OnFishCaught?.Invoke(serverPlayer, caughtFish, reeled); }
            catch (Exception) { /* consumer error must not propagate into Shipwright's flow */ }
        }

        private static void FishTrace(Vintagestory.API.Common.ILogger log, string message)
        {
            // Emit writes the line and Announce writes the budget-spent notice instead; any other
            // verdict writes nothing.
            switch (FishTraceBudget.Next())
            {
                case LogVerdict.Emit:
                    ModLog.Debug(log, "[RA:clue/fishcatch] " + message);
                    break;
                case LogVerdict.Announce:
                    ModLog.Debug(log,
                        $"[RA:clue/fishcatch] budget of {FishTraceBudget.Budget} lines spent; " +
                        "further catches counted only in Diag_FishCatchesSeen.");
                    break;
            }
        }
    }

    public static class FishCatchInstaller
    {
        private const string HarmonyId = "rentevo.fishcatch";
        private static HarmonyLib.Harmony? harmony;

        /// <summary>Pass an ICoreAPI logger to record the TargetMethod resolution diag.</summary>
        public static void Install(Vintagestory.API.Common.ILogger? logger = null)
        {
            // A repeat Install does nothing once patching has succeeded. When resolution fails,
            // harmony stays null, so a later Install tries again.
            if (harmony != null) return;
            if (FishCatchPatch.TargetMethod() == null)
            {
                logger?.Notification("[RenteVo] FishCatchPatch install: " + FishCatchPatch.installLog);
                return;
            }
            harmony = new HarmonyLib.Harmony(HarmonyId);
            harmony.CreateClassProcessor(typeof(FishCatchPatch)).Patch();
            logger?.Notification("[RenteVo] FishCatchPatch install: " + FishCatchPatch.installLog);
        }

        public static void Uninstall()
        {
            // Removes only the patches registered under this id, then clears the field so Install
            // can patch again.
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }
    }
}
