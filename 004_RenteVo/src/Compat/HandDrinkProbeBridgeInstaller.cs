/*
 * Feeds hand-drinks from an external thirst mod into the drink-clue pipeline through a Harmony
 * patch found by reflection. HandDrinkProbeBridgeInstaller resolves the handler method, the
 * drink-state fields, optional thirst handles and the sip duration, stores them on
 * HoDHandDrinkCompletePatch, and then patches. TargetMethod returns the stored handle, so these
 * statics must be set before patching. The prefix decides whether the current step completes a
 * counted sip and passes its liquid code through __state; the postfix forwards it to
 * OnLiquidDrinkComplete on the probe manager. If the handler type or the drink fields are absent,
 * nothing is patched.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace RenteVo.Compat;

[HarmonyPatch]
public static class HoDHandDrinkCompletePatch
{
    internal static MethodBase? ResolvedTarget = null;

    internal static FieldInfo? IsDrinkingField = null;
    internal static FieldInfo? DrinkStartTimeField = null;
    internal static Type? ThirstBehaviorType = null;
    internal static PropertyInfo? CurrentThirstProp = null;
    internal static PropertyInfo? MaxThirstProp = null;
    /// <summary>
    /// Sip length in milliseconds. The installer replaces it with the handler's drinkDuration
    /// constant when that constant is a positive double.
    /// </summary>
    internal static double DrinkDurationMs = 1000.0;
    internal static ILogger? Log = null;

    /// <summary>
    /// Harmony reads this when the class processor runs, which is why Install assigns
    /// ResolvedTarget before calling Patch.
    /// </summary>
    public static MethodBase? TargetMethod() => ResolvedTarget;

    /// <summary>
    /// Carries the liquid code from the prefix to the postfix through Harmony's __state; a null
    /// capture means the step does not count.
    /// </summary>
    public sealed class SipCapture
    {

        public string LiquidCode = string.Empty;
    }

    /// <summary>
    /// Throw logging is rationed separately for each path: each Next verdict either emits the
    /// message, announces that the budget is spent, or logs nothing. The Diag counters still record
    /// every throw.
    /// </summary>
    private static readonly LogBudget _prefixThrowBudget = new(3, 0);
    private static readonly LogBudget _postfixThrowBudget = new(3, 0);

    internal static long Diag_PrefixThrows;
    internal static long Diag_PostfixThrows;

    [HarmonyPrefix]
    public static void Prefix(
        IServerPlayer player,
        long currentTime,
        Block block,
        object drinkData,
        out SipCapture? __state)
    {
        __state = null;
        try
        {

            if (player == null) return;
            if (player.Entity?.World?.Side != EnumAppSide.Server) return;

            if (drinkData == null || block == null) return;
            if (block.Code?.Path == null) return;

            // Without the drink-state handles the sip cannot be timed, so no credit is given.
            if (IsDrinkingField == null || DrinkStartTimeField == null) return;

            bool isDrinking =
                IsDrinkingField.GetValue(drinkData) is bool b1
                && b1;
            if (!isDrinking) return;

            if (DrinkStartTimeField.GetValue(drinkData) is not long drinkStart) return;

            // Worked case with the default 1000 ms: a start of 5000 and a current time of 5800
            // give 800, which is too early. At 6000 the elapsed 1000 passes and the sip can count.
            double elapsedMs = currentTime - drinkStart;
            if (elapsedMs < DrinkDurationMs) return;

            // The thirst gate applies only when all three thirst handles resolved; otherwise the
            // step counts without it, which is the degraded mode.
            if (ThirstBehaviorType != null
                && CurrentThirstProp != null
                && MaxThirstProp != null)
            {
                List<EntityBehavior>? behaviors = player.Entity?.SidedProperties?.Behaviors;
                object? thirstBehavior = null;
                if (behaviors != null)
                {
                    for (int i = 0; i < behaviors.Count; i++)
                    {
                        var b = behaviors[i];
                        if (b == null) continue;
                        if (ThirstBehaviorType.IsInstanceOfType(b))
                        {
                            thirstBehavior = b;
                            break;
                        }
                    }
                }
                // When the gate is active, a player without the thirst behaviour gets no credit.
                if (thirstBehavior == null) return;

                // Full hydration, with current at or above max, refuses credit. If either value is
                // not a float the gate cannot judge, and the sip still counts.
                if (CurrentThirstProp.GetValue(thirstBehavior) is float current
                    && MaxThirstProp.GetValue(thirstBehavior) is float max
                    && current >= max) return;

            }

            // Only the path of the block code is kept, without its domain; it was checked non-null
            // above.
            __state = new SipCapture { LiquidCode = block.Code.Path };
        }
        catch (Exception e)
        {

            // Clearing the capture makes the postfix skip this step, so a reflection failure never
            // credits a sip.
            __state = null;
            Diag_PrefixThrows++;
            if (Log != null)
            {
                switch (_prefixThrowBudget.Next())
                {
                    case LogVerdict.Emit:
                        ModLog.Debug(Log, "[RA:compat/handdrink] prefix threw (sip not counted): " + e.Message);
                        break;
                    case LogVerdict.Announce:
                        ModLog.Debug(Log, "[RA:compat/handdrink] prefix-throw budget spent. This path is per-tick during a sip, so a stale HoD reflection handle would otherwise repeat forever; further throws are counted only in Diag_PrefixThrows.");
                        break;
                }
            }
        }
    }

    [HarmonyPostfix]
    public static void Postfix(
        IServerPlayer player,
        SipCapture? __state)
    {
        if (__state == null) return;
        try
        {

            // The config gate is read at completion time, so a change to it takes effect on the
            // next completed sip.
            if (!RenteVoModSystem.Config.DrinkClueCountHandDrinks) return;

            var pm = RenteVoModSystem.ProbeManager;
            if (pm == null) return;

            if (Log != null)
            {
                ModLog.Debug(Log,
                    $"HandDrinkBridge: completed hand-drink player={player.PlayerName} " +
                    $"liquid={__state.LiquidCode}");
            }
            pm.OnLiquidDrinkComplete(player, __state.LiquidCode);
        }
        catch (Exception e)
        {
            Diag_PostfixThrows++;
            if (Log != null)
            {
                switch (_postfixThrowBudget.Next())
                {
                    case LogVerdict.Emit:
                        Log.Error("[RenteVo][RA:compat/handdrink] postfix threw: " + e.Message);
                        break;
                    case LogVerdict.Announce:
                        Log.Error("[RenteVo][RA:compat/handdrink] postfix-throw budget spent; further throws counted only in Diag_PostfixThrows.");
                        break;
                }
            }
        }
    }
}

public static class HandDrinkProbeBridgeInstaller
{
    private const string HarmonyId = "rentevo.handdrinkprobebridge";
    private const string HandlerTypeName = "HydrateOrDiedrate.WaterInteractionHandler";
    private const string ThirstTypeName = "HydrateOrDiedrate.EntityBehaviorThirst";

    private static Harmony? harmony;

    public static void Install(ILogger logger)
    {
        var handlerType = AccessTools.TypeByName(HandlerTypeName);
        if (handlerType == null)
        {
            logger.Notification(
                "[RenteVo] HandDrinkProbeBridge SKIPPED: HydrateOrDiedrate not detected " +
                "(bridge dormant; vanilla drink path unaffected).");
            return;
        }

        // DeclaredMethod looks only at methods declared on the handler type itself, not at
        // inherited ones.
        var target = AccessTools.DeclaredMethod(handlerType, "HandleDrinkingStep");

        // PlayerDrinkData may be public or non-public, so both binding flags are given. A missing
        // nested type leaves both fields null, which aborts the install below.
        var pddType = handlerType.GetNestedType("PlayerDrinkData",
            BindingFlags.NonPublic | BindingFlags.Public);
        var isDrinkingField = pddType == null ? null
            : AccessTools.Field(pddType, "IsDrinking");
        var drinkStartField = pddType == null ? null
            : AccessTools.Field(pddType, "DrinkStartTime");

        if (target == null || isDrinkingField == null || drinkStartField == null)
        {
            logger.Warning(
                "[RenteVo] HandDrinkProbeBridge: HydrateOrDiedrate is present but its " +
                "drink surface changed (method=" +
                (target != null ? "ok" : "MISSING") +
                ", IsDrinking=" + (isDrinkingField != null ? "ok" : "MISSING") +
                ", DrinkStartTime=" + (drinkStartField != null ? "ok" : "MISSING") +
                "). Bridge NOT installed -- hand-drinks won't advance drink clues (container " +
                "drinks still do). Re-verify against the new HoD version " +
                "(docs/VERSION_SURFACE.md).");
            return;
        }

        var thirstType = AccessTools.TypeByName(ThirstTypeName);
        var currentProp = thirstType == null ? null
            : AccessTools.Property(thirstType, "CurrentThirst");
        var maxProp = thirstType == null ? null
            : AccessTools.Property(thirstType, "MaxThirst");
        // Missing thirst handles only degrade the bridge, and the prefix then skips the thirst
        // gate.
        if (thirstType == null || currentProp == null || maxProp == null)
        {
            logger.Warning(
                "[RenteVo] HandDrinkProbeBridge: thirst-gate handles unresolved; " +
                "bridge runs in degraded mode (full-hydration refusals may earn clue credit). " +
                "Re-verify HoD surface.");
        }

        double duration = 1000.0;
        try
        {
            var durField = handlerType.GetField("drinkDuration",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            // Only a compile-time constant double above zero replaces the 1000 ms default. A field
            // that is not literal, not a double or not positive leaves the default, and reflection
            // errors are swallowed.
            if (durField != null && durField.IsLiteral
                && durField.GetRawConstantValue() is double hoDur && hoDur > 0.0)
            {
                duration = hoDur;
            }
        }
        catch
        {
        }

        // The handles are assigned before the harmony guard, so a repeated Install refreshes them
        // even when the patch is already applied.
        HoDHandDrinkCompletePatch.ResolvedTarget = target;
        HoDHandDrinkCompletePatch.IsDrinkingField = isDrinkingField;
        HoDHandDrinkCompletePatch.DrinkStartTimeField = drinkStartField;
        HoDHandDrinkCompletePatch.ThirstBehaviorType = thirstType;
        HoDHandDrinkCompletePatch.CurrentThirstProp = currentProp;
        HoDHandDrinkCompletePatch.MaxThirstProp = maxProp;
        HoDHandDrinkCompletePatch.DrinkDurationMs = duration;
        HoDHandDrinkCompletePatch.Log = logger;

        // A Harmony instance is created only once until Uninstall. The class processor reads
        // TargetMethod at this point, and it returns the target stored above.
        if (harmony != null) return;
        harmony = new Harmony(HarmonyId);
        var processor = harmony.CreateClassProcessor(typeof(HoDHandDrinkCompletePatch));
        processor.Patch();
        logger.Notification(
            "[RenteVo] HandDrinkProbeBridge installed: HydrateOrDiedrate " +
            $"hand-drinks now feed the drink-clue pipeline (sip={duration}ms, " +
            "thirstGate=" + (thirstType != null ? "active" : "DEGRADED") + ").");
    }

    public static void Uninstall()
    {
        harmony?.UnpatchAll(HarmonyId);
        harmony = null;
        // After unpatching, the handles are cleared so that a later Install starts from fresh
        // lookups.
        HoDHandDrinkCompletePatch.ResolvedTarget = null;
        HoDHandDrinkCompletePatch.IsDrinkingField = null;
        HoDHandDrinkCompletePatch.DrinkStartTimeField = null;
        HoDHandDrinkCompletePatch.ThirstBehaviorType = null;
        HoDHandDrinkCompletePatch.CurrentThirstProp = null;
        HoDHandDrinkCompletePatch.MaxThirstProp = null;
        HoDHandDrinkCompletePatch.Log = null;
    }
}
