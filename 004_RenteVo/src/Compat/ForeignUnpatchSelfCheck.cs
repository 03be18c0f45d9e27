/*
 * Detects a process-wide Harmony unpatch between world loads by keeping a no-op canary patch on a
 * private empty method. RunAndArm checks whether the canary is still patched and warns if it
 * vanished after an earlier run had armed the check. It then replants the canary if needed.
 * Because _armed is static, it survives from one world to the next, so the first run only plants
 * and arms.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using RenteVo.Util;
using Vintagestory.API.Server;

namespace RenteVo.Compat;

public static class ForeignUnpatchSelfCheck
{
    private const string CanaryId = "rentevo.selfcheck.canary";

    private static Harmony? _canaryHarmony;

    private static readonly MethodInfo CanaryTarget =
        typeof(ForeignUnpatchSelfCheck).GetMethod(
            nameof(CanaryProbeTarget),
            BindingFlags.Static | BindingFlags.NonPublic)!;

    private static bool _armed;

    public static void RunAndArm(ICoreServerAPI sapi)
    {
        if (!RenteVoModSystem.Config.ForeignUnpatchSelfCheckEnabled) return;
        try
        {
            // Worked case: world one finds _armed false and plants the canary. World two finds
            // _armed true; if another mod's global unpatch removed the canary, canaryAlive is
            // false and the warning fires before replanting.
            bool tampered = _armed;
            bool canaryAlive = CanaryIsPresent();

            if (tampered && !canaryAlive)
            {
                ModLog.Warn(sapi.Logger,
                    "Harmony self-check: RA's canary patch was removed between worlds. " +
                    "Another mod called UnpatchAll(null) (a process-wide unpatch) at world " +
                    "unload, which strips EVERY mod's Harmony patches — not just its own. " +
                    "RA re-arms automatically and is unaffected, but other mods that patch " +
                    "once per process may stay broken until the client/server is restarted. " +
                    "Known offenders in the current playtester pack: overhaulliblegacycompat, " +
                    "animationslib, stackscoolslower. Treat second-world \"mod stopped working\" " +
                    "reports on this pack as foreign-unpatch fallout, not an RA bug.");
            }

            if (!canaryAlive) PlantCanary();
            _armed = true;
        }
        catch (Exception e)
        {

            ModLog.Warn(sapi.Logger, "Harmony self-check skipped (non-fatal): " + e.Message);
        }
    }

    private static bool CanaryIsPresent()
    {
        // GetAllPatchedMethods covers every Harmony instance in the process, so the canary counts
        // as present whichever id patched it.
        return Harmony.GetAllPatchedMethods().Any(m => CanaryTarget.Equals(m));
    }

    private static void PlantCanary()
    {
        _canaryHarmony ??= new Harmony(CanaryId);
        var post = typeof(ForeignUnpatchSelfCheck)
            .GetMethod(nameof(CanaryProbePostfix), BindingFlags.Static | BindingFlags.NonPublic)!;
        _canaryHarmony.Patch(
            CanaryTarget,
            postfix: new HarmonyMethod(post));
    }

    /// <summary>
    /// Kept out of inlining so it remains a distinct method that can be patched.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void CanaryProbeTarget() { }

    private static void CanaryProbePostfix() { }
}
