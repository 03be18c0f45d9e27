using System;
using System.Reflection;
using HarmonyLib;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace RenteVo.Compat
{
    /// <summary>
    /// Second coverage path for the liquid_drink step, patching the
    /// ACulinaryArtillery bottle's own tryEatStop override (resolved by
    /// name, so the patch is skipped when that mod is not loaded).
    ///
    /// The Prefix captures the liquid code before the original method runs,
    /// so the Postfix can still report it if the slot has been emptied by
    /// then. <see cref="LiquidDrinkCompletePatch.HandleDrinkStop"/> prefers
    /// the live slot content and falls back to the capture.
    /// </summary>
    [HarmonyPatch]
    public static class AcaBottleDrinkCompletePatch
    {
        /// <summary>
        /// Resolved by name, so this assembly needs no reference to the other mod.
        /// </summary>
        internal const string BottleTypeName = "ACulinaryArtillery.BlockBottle";

        /// <summary>
        /// Hand-off from Prefix to Postfix. Cleared at Prefix entry and read
        /// and cleared in the Postfix, so a stale code can't leak into a
        /// later invocation.
        /// </summary>
        [ThreadStatic] private static string capturedLiquidCode;

        /// <summary>
        /// Outcome of the last target resolution, echoed by the installer.
        /// </summary>
        internal static string installLog = "ResolveTarget: not yet called";

        /// <summary>
        /// Resolves the bottle type by name and returns its own declared
        /// tryEatStop, or null when the type is missing or declares none.
        /// </summary>
        internal static MethodBase ResolveTarget()
        {
            // A null type here means the bottle class isn't loaded, and the patch is skipped.
            Type liveType = AccessTools.TypeByName(BottleTypeName);
            if (liveType == null)
            {
                installLog = $"TypeByName returned null for {BottleTypeName} (ACA not loaded)";
                return null;
            }

            foreach (MethodInfo m in liveType.GetMethods(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                | BindingFlags.DeclaredOnly))
            {
                // Any tryEatStop the type declares matches, whatever its parameter count; the
                // count is only logged.
                if (m.Name != "tryEatStop") continue;
                installLog = $"matched declared {m.DeclaringType?.FullName}.{m.Name}({m.GetParameters().Length} args)";
                return m;
            }

            // No override: the base LiquidDrinkCompletePatch already covers
            // this type, so skipping here is correct.
            installLog = "ACulinaryArtillery.BlockBottle resolved but declares no tryEatStop override (base patch already covers it — skip is correct)";
            // Null tells the installer and Harmony to skip; the inherited method is patched by the
            // base postfix instead.
            return null;
        }

        public static MethodBase TargetMethod()
        {
            // Harmony calls this during Patch; it resolves again, so installLog ends up describing
            // the target that was patched.
            return ResolveTarget();
        }

        /// <summary>
        /// Runs before the bottle's tryEatStop and captures the liquid code
        /// of the slot's content for the Postfix.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(
            BlockLiquidContainerBase __instance,
            ItemSlot slot)
        {
            // Explicit clear at entry so a capture from a prior drink that
            // didn't reach the Postfix doesn't survive into the next read.
            capturedLiquidCode = null;

            ItemStack stack = slot?.Itemstack;
            // An empty slot leaves the capture null, and the Postfix then relies on the live
            // content alone.
            if (stack == null) return;

            ItemStack content = __instance.GetContent(stack);
            // Read before the original runs, since the override may clear the slot contents before
            // the Postfix.
            capturedLiquidCode = content?.Collectible?.Code?.Path;
        }

        /// <summary>
        /// Delegates to <see cref="LiquidDrinkCompletePatch.HandleDrinkStop"/>
        /// with the Prefix-captured liquid code as the fallback.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(
            BlockLiquidContainerBase __instance,
            EntityAgent byEntity,
            ItemSlot slot)
        {
            // Snapshot into a local and immediately clear the ThreadStatic,
            // so a nested drink callback (if any) doesn't inherit our code.
            string capturedCode = capturedLiquidCode;
            // Clearing here makes each capture used at most once on this thread.
            capturedLiquidCode = null;

            // Both this postfix and the base one may fire for a single drink when the override
            // calls the base method.
            LiquidDrinkCompletePatch.HandleDrinkStop(
                __instance, byEntity, slot, capturedCode);
        }
    }
}
