/*
 * Watches the results of BlockEntityMicroBlock.GetLightAbsorption on the server for microblocks in
 * mini-dimensions. A Harmony postfix counts each result into a histogram and logs the first LogCap
 * calls with position, sub-dimension id, BlockIds length and result. The installer gives the patch
 * the server logger before patching; until a logger is set, the postfix returns without counting
 * anything. When the logged-call count reaches the cap, one summary line lists every nonzero
 * histogram bucket, after which only the counters keep updating. Uninstall removes the patch by
 * its Harmony id.
 */
using HarmonyLib;
using System;
using System.Text;
using System.Threading;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Common;
using Vintagestory.GameContent;
using Vintagestory.Server;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Diagnostic: logs calls to <c>BlockEntityMicroBlock.GetLightAbsorption()</c>
/// with the position, mini-dim subDimId, BlockIds.Length, and the computed
/// return value.
///
/// <para><strong>Throttling:</strong> logs only the first
/// <see cref="LogCap"/> calls per session. When the cap is reached, a
/// histogram of all absorption values seen so far is logged.</para>
///
/// <para><strong>Filter:</strong> only logs for blocks whose pos
/// resolves to a mini-dim subDimId (≥ 1_000_000); other microblocks are
/// ignored.</para>
/// </summary>

[HarmonyPatch(typeof(BlockEntityMicroBlock), nameof(BlockEntityMicroBlock.GetLightAbsorption))]
public static class ShipMicroBlockAbsorptionDiagnosticPatch
{
    /// <summary>
    /// Sub-dimension ids at or above this value count as mini-dimension positions; lower ids return
    /// early and are neither counted nor logged.
    /// </summary>
    private const int MiniDimSubIdThreshold = 1_000_000;
    private const int LogCap = 200;
    private static ILogger? Logger;
    private static int fireCount;
    private static int totalCalls;
    /// <summary>
    /// Indexed by absorption value; results above 99 land in bucket 99, and negative results are
    /// left out.
    /// </summary>
    private static readonly int[] AbsorptionHistogram = new int[100]; // 0..99 absorption values

    internal static void SetLogger(ILogger logger) => Logger = logger;

    [HarmonyPostfix]
    public static void Postfix(BlockEntityMicroBlock __instance, ref int __result)
    {
        ILogger? l = Logger;
        if (l is null)
        {
            return;
        }

        if (__instance?.Pos == null)
        {
            return;
        }

        BlockPos p = __instance.Pos;
        // The sub-dimension is derived from X and Z only, so Y plays no part in the filter.
        int subDimId = Dimensions.SubDimensionIdForPos(p.X, p.Z);
        if (subDimId < MiniDimSubIdThreshold)
        {
            return;
        }

        // Interlocked keeps concurrent postfix calls from losing increments on these shared
        // counters.
        System.Threading.Interlocked.Increment(ref totalCalls);
        // Example: a result of 150 becomes 99 and is counted there, while a result of -1 stays
        // negative and skips the histogram but still raises totalCalls.
        int clamped = Math.Min(__result, 99);
        if (clamped >= 0)
        {
            System.Threading.Interlocked.Increment(ref AbsorptionHistogram[clamped]);
        }

        // fireCount keeps rising past the cap, so call 201 onward returns here; totalCalls and the
        // histogram were already updated above, so they still cover every call.
        int calls = System.Threading.Interlocked.Increment(ref fireCount);
        if (calls > LogCap)
        {
            return;
        }

        // -1 marks a null BlockIds array, keeping it apart from an empty array, which reports 0.
        int? blockIdsLength = __instance.BlockIds?.Length ?? -1;

        l.Notification(
            "[shipwright M5.17-H #{0}] BE.GetLightAbsorption: pos=({1},{2},{3}) subDimId={4} BlockIds.Length={5} result={6} {7}",
            calls, p.X, p.Y, p.Z, subDimId, blockIdsLength, __result,
            blockIdsLength == 0 && __result == 99 ? "<-- EMPTY-BLOCKIDS BUG PATTERN" : "");

        // Equality rather than >= makes the histogram dump happen exactly once, on the 200th
        // logged call.
        if (calls == LogCap)
        {
            // Dump histogram of all absorption values seen so far.
            StringBuilder sb = new StringBuilder();
            sb.Append("[shipwright M5.17-H] log cap (");
            sb.Append(LogCap);
            sb.Append(") reached. Histogram of absorption values seen ");
            sb.Append("so far (total calls=");
            sb.Append(totalCalls);
            sb.Append("): ");
            for (int i = 0; i < AbsorptionHistogram.Length; i++)
            {
                if (AbsorptionHistogram[i] > 0)
                {
                    sb.Append("abs=");
                    sb.Append(i);
                    sb.Append(':');
                    sb.Append(AbsorptionHistogram[i]);
                    sb.Append(' ');
                }
            }
            l.Notification(sb.ToString());
        }
    }
}

public static class ShipMicroBlockAbsorptionDiagnosticPatchInstaller
{
    private const string HarmonyId = "rentevo.shipwright.microblockabsorptiondiag";

    private static Harmony? harmony;

    public static void Install(ICoreServerAPI sapi)
    {
        if (harmony is not null)
        {
            return;
        }

        try
        {
            // The logger is set before patching so that the postfix can log from its very first
            // call.
            ShipMicroBlockAbsorptionDiagnosticPatch.SetLogger(sapi.Logger);
            harmony = new Harmony(HarmonyId);
            harmony.CreateClassProcessor(typeof(ShipMicroBlockAbsorptionDiagnosticPatch)).Patch();
            sapi.Logger.Notification(
                "[shipwright M5.17-H install] BlockEntityMicroBlock.GetLightAbsorption postfix installed. " +
                "Each mini-dim chiseled-block absorption lookup will log (Pos, BlockIds.Length, result), " +
                "throttled to first 30 per session. At cap, dumps a histogram of all absorption values seen. " +
                "Pure diagnostic; no behavior change.");
        }
        catch (Exception e)
        {
            sapi.Logger.Error(
                "[shipwright M5.17-H] diagnostic install failed: {0}\n{1}",
                e.Message, e.StackTrace);
            // Clearing the field lets a later Install call try again instead of returning early.
            harmony = null;
        }
    }

    public static void Uninstall()
    {
        harmony?.UnpatchAll(HarmonyId);
        harmony = null;
    }
}
