using System;
using System.Collections.Generic;
using System.Numerics;
using HarmonyLib;
using RenteVo.Shipwright.Logging;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Server;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Transpiles <c>HandleBlockInteract</c>. Splices the ship-aware
/// distance call at the gate site; every other instruction is
/// unchanged.
/// </summary>
[HarmonyPatch]
internal static class HandleBlockInteractTranspiler
{
    [HarmonyTargetMethod]
    internal static System.Reflection.MethodBase TargetMethod()
    {
        var serverBlockSimType =
            AccessTools.TypeByName("Vintagestory.Server.ServerSystemBlockSimulation");
        if (serverBlockSimType == null)
        {
            throw new InvalidOperationException(
                "[shipwright] Could not resolve ServerSystemBlockSimulation type");
        }
        var method = AccessTools.Method(serverBlockSimType, "HandleBlockInteract");
        if (method == null)
        {
            throw new InvalidOperationException(
                "[shipwright] Could not resolve HandleBlockInteract method");
        }
        return method;
    }

    [HarmonyTranspiler]
    internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
        => ServerReachCheckPatchInstaller.SpliceMaybeRewriteCall(instructions, "HandleBlockInteract");
}

/// <summary>
/// Transpiles <c>TryModifyBlockInWorld</c>. Same shape as
/// <see cref="HandleBlockInteractTranspiler"/>.
/// </summary>
[HarmonyPatch]
internal static class TryModifyBlockInWorldTranspiler
{
    [HarmonyTargetMethod]
    internal static System.Reflection.MethodBase TargetMethod()
    {
        var serverBlockSimType =
            AccessTools.TypeByName("Vintagestory.Server.ServerSystemBlockSimulation");
        if (serverBlockSimType == null)
        {
            throw new InvalidOperationException(
                "[shipwright] Could not resolve ServerSystemBlockSimulation type");
        }
        var method = AccessTools.Method(serverBlockSimType, "TryModifyBlockInWorld");
        if (method == null)
        {
            throw new InvalidOperationException(
                "[shipwright] Could not resolve TryModifyBlockInWorld method");
        }
        return method;
    }

    [HarmonyTranspiler]
    internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
        => ServerReachCheckPatchInstaller.SpliceMaybeRewriteCall(instructions, "TryModifyBlockInWorld");
}

/// <summary>
/// Prefix on <see cref="ServerPlayer.isInInteractionRangeOf"/>
/// for 1.22.4+ hosts. The target is resolved with the explicit
/// parameter list so the <c>float</c> reach-distance overload is
/// chosen.
/// </summary>
[HarmonyPatch]
internal static class ServerPlayerReachPrefix
{
    /// <summary>
    /// The explicit parameter list selects the float reach overload. Without it, AccessTools.Method
    /// could resolve a different overload or fail on ambiguity.
    /// </summary>
    [HarmonyTargetMethod]
    internal static System.Reflection.MethodBase TargetMethod()
    {
        var serverPlayerType = AccessTools.TypeByName("Vintagestory.Server.ServerPlayer");
        var method = AccessTools.Method(
            serverPlayerType,
            "isInInteractionRangeOf",
            new[]
            {
                typeof(IPlayer),
                typeof(IBlockAccessor),
                typeof(BlockPos),
                typeof(float),
            });
        if (method == null)
        {
            throw new InvalidOperationException(
                "[shipwright] reach-check prefix could not resolve " +
                "ServerPlayer.isInInteractionRangeOf(IPlayer, IBlockAccessor, BlockPos, float). " +
                "This API is [Obsolete] and slated to change in VS 1.23 -- update the target here.");
        }
        return method;
    }

    /// <summary>
    /// Harmony binds these arguments by name, so player, blockPos and slack must match the
    /// original's parameter names. Returning false skips the original and keeps __result.
    /// </summary>
    [HarmonyPrefix]
    internal static bool Prefix(
        IPlayer player,
        BlockPos blockPos,
        float slack,
        ref bool __result)
    {
        return ServerReachCheckHelper.TryShipAwareReach(player, blockPos, slack, ref __result);
    }
}

/// <summary>
/// Installs the ship-aware reach transpilers / prefix and holds the
/// helper method the transpilers splice in.
/// </summary>
public static class ServerReachCheckPatchInstaller
{
    private const string HarmonyId = "rentevo.shipwright.serverreachcheck";
    private static Harmony? harmony;
    private static System.Reflection.MethodInfo? maybeRewriteMethod;

    /// <summary>
    /// Installs block-interaction reach patch(es). Picks the right
    /// mechanism for the host VS API generation:
    /// <list type="bullet">
    /// <item><description>
    /// 1.22.4+: prefix on
    /// <see cref="ServerPlayer.isInInteractionRangeOf"/>.
    /// </description></item>
    /// <item><description>
    /// Pre-1.22.4: two transpilers on
    /// <c>HandleBlockInteract</c> + <c>TryModifyBlockInWorld</c>
    /// splicing <see cref="ServerReachCheckHelper.MaybeRewriteForShip"/>
    /// at the inline <c>FastVec3d.DistanceSq</c> site.
    /// </description></item>
    /// </list>
    /// </summary>
    public static void Install(ICoreServerAPI sapi)
    {
        // Install does nothing while a Harmony instance exists. Uninstall clears it, so a later
        // Install runs in full again.
        if (harmony != null) return;
        ServerReachCheckHelper.Sapi = sapi;

        // This must be cached before any transpiler is patched, because SpliceMaybeRewriteCall
        // reads it and throws while it is still null.
        maybeRewriteMethod = AccessTools.Method(
            typeof(ServerReachCheckHelper),
            nameof(ServerReachCheckHelper.MaybeRewriteForShip));
        if (maybeRewriteMethod == null)
        {
            throw new InvalidOperationException(
                "[shipwright] Could not resolve MaybeRewriteForShip helper");
        }

        harmony = new Harmony(HarmonyId);

        // Probing for the float overload picks exactly one mechanism: the prefix when it exists,
        // otherwise both transpilers, never a mix.
        var prefixTarget = AccessTools.Method(
            AccessTools.TypeByName("Vintagestory.Server.ServerPlayer"),
            "isInInteractionRangeOf",
            new[]
            {
                typeof(IPlayer),
                typeof(IBlockAccessor),
                typeof(BlockPos),
                typeof(float),
            });

        if (prefixTarget != null)
        {
            sapi.Logger.Notification(
                "[shipwright] reach check: 1.22.4+ API present -- installing ServerPlayerReachPrefix (prefix on isInInteractionRangeOf).");
            var prefixProcessor = harmony.CreateClassProcessor(typeof(ServerPlayerReachPrefix));
            prefixProcessor.Patch();
            // Returning here keeps the transpilers off whenever the prefix is installed.
            return;
        }

        sapi.Logger.Notification(
            "[shipwright] reach check: pre-1.22.4 API -- installing the two DistanceSq reach transpilers.");

        var handleProcessor = harmony.CreateClassProcessor(typeof(HandleBlockInteractTranspiler));
        handleProcessor.Patch();

        var tryModifyProcessor = harmony.CreateClassProcessor(typeof(TryModifyBlockInWorldTranspiler));
        tryModifyProcessor.Patch();
    }

    /// <summary>
    /// Clearing the cached helper and Sapi as well means a later Install resolves everything again
    /// from scratch.
    /// </summary>
    public static void Uninstall()
    {
        harmony?.UnpatchAll(HarmonyId);
        harmony = null;
        maybeRewriteMethod = null;
        ServerReachCheckHelper.Sapi = null;
    }

    /// <summary>
    /// Walks the original instruction stream looking for the call to
    /// <c>FastVec3d.DistanceSq(FastVec3d)</c> and splices a call to
    /// <see cref="ServerReachCheckHelper.MaybeRewriteForShip"/> in front
    /// of it. Asserts exactly one match per call site so a
    /// VS-internal refactor that doubles the pattern (or removes it)
    /// surfaces loudly rather than silently leaving the call site
    /// unpatched or double-wrapped.
    /// </summary>
    public static IEnumerable<CodeInstruction> SpliceMaybeRewriteCall(
        IEnumerable<CodeInstruction> instructions,
        string callSiteName)
    {
        if (maybeRewriteMethod == null)
        {
            throw new InvalidOperationException(
                "[shipwright] " + callSiteName + " transpiler ran before Install() " +
                "cached MaybeRewriteForShip; check installer order.");
        }

        // Only the overload taking a single FastVec3d counts. The match below compares MethodInfo
        // identity, so other overloads pass through untouched.
        var distSq = AccessTools.Method(
            typeof(FastVec3d),
            nameof(FastVec3d.DistanceSq),
            new[] { typeof(FastVec3d) });
        if (distSq == null)
        {
            throw new InvalidOperationException(
                "[shipwright] " + callSiteName + " transpiler could not resolve " +
                "FastVec3d.DistanceSq(FastVec3d). VS API may have renamed it.");
        }

        var output = new List<CodeInstruction>();
        var hits = 0;
        foreach (var instr in instructions)
        {
            // Both call and callvirt are matched. The helper runs on whatever stack is set up for
            // DistanceSq, so its signature must leave that stack shape unchanged.
            if ((instr.opcode == System.Reflection.Emit.OpCodes.Call ||
                 instr.opcode == System.Reflection.Emit.OpCodes.Callvirt) &&
                instr.operand is System.Reflection.MethodInfo m &&
                m == distSq)
            {
                // Insert the helper call ahead of the matched call,
                // carrying over labels so any branch target landing on
                // the call now lands on the helper.
                var replacement = new CodeInstruction(
                    System.Reflection.Emit.OpCodes.Call,
                    maybeRewriteMethod);
                replacement.labels.AddRange(instr.labels);
                instr.labels.Clear();
                output.Add(replacement);
                hits++;
            }
            output.Add(instr);
        }

        // Zero or several matches throw after the loop, so a partly spliced stream is never
        // returned to Harmony.
        if (hits != 1)
        {
            throw new InvalidOperationException(
                "[shipwright] " + callSiteName +
                " transpiler expected exactly 1 FastVec3d.DistanceSq(FastVec3d) call; found " +
                hits + ". VS internals likely shifted; re-read decompiled source.");
        }

        return output;
    }
}
