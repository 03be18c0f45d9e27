/*
 * Gives ships' helve hammers a second chance to find their anvil: after vanilla runs
 * CheckValidToggleAndNotObstructed and leaves the private targetAnvil field null, the postfix
 * reads the private anvilPos field, and if that position falls in a mini-dimension sub-id it looks
 * the anvil block entity up in that mini-dimension and writes it back into targetAnvil. Static
 * counters record how each call ended. The installer keeps one Harmony instance shared by the
 * client and server overloads, so only the first successful call patches.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Vintagestory.GameContent.Mechanics;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Harmony postfix on
    /// <c>BEHelveHammer.CheckValidToggleAndNotObstructed()</c> that retries the
    /// anvil lookup through the mini-dimension when vanilla found no anvil.
    /// </summary>
    public static class ShipHelveHammerAnvilLookup
    {
        private const int MiniDimSubIdThreshold = 1_000_000;

        /// <summary>
        /// Plain static counters that keep growing across calls until ResetDiagnostics zeroes them
        /// all.
        /// </summary>
        public static long InvocationsTotal;
        public static long AnvilNullPostVanilla;
        public static long FallbackResolvedAnvil;
        public static long FallbackFailedToResolve;

        public static void ResetDiagnostics()
        {
            InvocationsTotal = 0;
            AnvilNullPostVanilla = 0;
            FallbackResolvedAnvil = 0;
            FallbackFailedToResolve = 0;
        }

        /// <summary>
        /// AccessTools.Field yields null when the field does not exist; the postfix then returns
        /// early instead of throwing.
        /// </summary>
        private static readonly FieldInfo F_TargetAnvil = AccessTools.Field(
            typeof(BEHelveHammer), "targetAnvil");

        private static readonly FieldInfo F_AnvilPos = AccessTools.Field(
            typeof(BEHelveHammer), "anvilPos");

        [HarmonyPatch(typeof(BEHelveHammer), "CheckValidToggleAndNotObstructed")]
        public static class CheckValidToggleAndNotObstructedPostfix
        {
            [HarmonyPostfix]
            public static void Postfix(BEHelveHammer __instance)
            {
                // Every call is counted first, even those that return at once because the hammer
                // has no Api yet.
                InvocationsTotal++;
                if (__instance?.Api == null) return;
                if (F_TargetAnvil == null) return;
                // A non-null anvil means vanilla already succeeded, so the fallback is skipped.
                if (F_TargetAnvil.GetValue(__instance) != null) return;

                // This count equals FallbackResolvedAnvil plus FallbackFailedToResolve plus the
                // early returns for a missing anvilPos field or value, which no counter records.
                AnvilNullPostVanilla++;

                if (F_AnvilPos == null) return;
                BlockPos anvilPosV = F_AnvilPos.GetValue(__instance) as BlockPos;
                if (anvilPosV == null) return;

                int subId = Dimensions.SubDimensionIdForPos(anvilPosV.X, anvilPosV.Z);
                // Positions below the threshold are ordinary world positions, so vanilla's null
                // result stands and is counted as a failed fallback.
                if (subId < MiniDimSubIdThreshold)
                {
                    FallbackFailedToResolve++;
                    return;
                }

                IMiniDimension mini = null;
                // The client looks the dimension up in its world's MiniDimensions map; on a miss
                // TryGetValue leaves mini null.
                if (__instance.Api is ICoreClientAPI capi)
                {
                    capi.World.MiniDimensions.TryGetValue(subId, out mini);
                }
                else if (__instance.Api is ICoreServerAPI sapi)
                {
                    mini = sapi.Server.GetMiniDimension(subId);
                }

                if (mini == null)
                {
                    FallbackFailedToResolve++;
                    return;
                }

                // The same anvilPos is handed to the mini-dimension's own accessor; a block entity
                // of any other type counts as a miss.
                BlockEntityAnvil resolvedAnvil =
                    mini.GetBlockEntity(anvilPosV) as BlockEntityAnvil;

                if (resolvedAnvil == null)
                {
                    FallbackFailedToResolve++;
                    return;
                }

                // Writing the field after vanilla returns means later hammer logic sees the
                // resolved anvil.
                F_TargetAnvil.SetValue(__instance, resolvedAnvil);
                FallbackResolvedAnvil++;
            }
        }
    }

    /// <summary>
    /// Install helper. Can be called from the server side and the
    /// client side; only the first call installs the postfix.
    /// </summary>
    public static class ShipHelveHammerAnvilLookupInstaller
    {
        private const string HarmonyId = "rentevo.shipwright.helvehammeranvil.m5_19_d";
        private static Harmony harmony;

        public static void Install(ICoreClientAPI capi)
        {
            InstallShared(capi.Logger);
        }

        public static void Install(ICoreServerAPI sapi)
        {
            InstallShared(sapi.Logger);
        }

        private static void InstallShared(ILogger logger)
        {
            if (harmony != null) { return; }

            try
            {
                harmony = new Harmony(HarmonyId);
                harmony.CreateClassProcessor(
                    typeof(ShipHelveHammerAnvilLookup.CheckValidToggleAndNotObstructedPostfix)).Patch();
                logger.Notification(
                    "[shipwright] M5.19-D helve hammer anvil-lookup fallback installed: "
                    + "BEHelveHammer.CheckValidToggleAndNotObstructed now retries the anvil "
                    + "lookup via the mini-dim's own accessor when vanilla's BlockAccessor "
                    + "returns null. Audio path opens up on chunky-ships.");
            }
            catch (Exception ex)
            {
                logger.Error(
                    "[shipwright] M5.19-D install failed: {0}\n{1}", ex.Message, ex.StackTrace);
                // Clearing the instance after a failure lets a later Install call try again.
                harmony = null;
            }
        }

        public static void Uninstall()
        {
            if (harmony == null) { return; }
            try
            {
                harmony.UnpatchAll(HarmonyId);
            }
            catch (Exception)
            {
                // best-effort
            }
            // Cleared even if unpatching threw, so a later Install can patch anew.
            harmony = null;
        }
    }
}
