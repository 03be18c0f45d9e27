using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Dim-aware transpiler for ServerSystemBlockSimulation.HandleBlockInteract.
    /// Routes the <c>IBlockAccessor.GetBlock(BlockPos)</c> call in that method
    /// through <see cref="GetBlockDimAware"/>.
    ///
    /// The helper:
    /// (a) detects dim-1 + sub-dim id ≥ 1,000,000,
    /// (b) calls instance.Server.GetMiniDimension(sub).GetBlockOrNull(x, internalY, z),
    /// (c) returns the resulting block, or falls through to vanilla on miss.
    ///
    /// MatchCount demand: EXACTLY ONE match expected. Zero matches throw so the
    /// install logs the failure; more than one match throws as well.
    /// </summary>
    public static class HandleBlockInteractDimAwareTranspiler
    {
        private static readonly MethodInfo GetBlockBlockPosMethod =
            AccessTools.Method(
                typeof(IBlockAccessor),
                nameof(IBlockAccessor.GetBlock),
                new Type[] { typeof(BlockPos) })
            ?? throw new InvalidOperationException(
                "[shipwright] IBlockAccessor.GetBlock(BlockPos) not found -- VS API drift. "
                + "HandleBlockInteractDimAwareTranspiler cannot install.");

        private static readonly MethodInfo HelperMethod =
            AccessTools.Method(
                typeof(HandleBlockInteractDimAwareTranspiler),
                nameof(GetBlockDimAware))
            ?? throw new InvalidOperationException(
                "[shipwright] GetBlockDimAware not found -- build is broken.");

        /// <summary>
        /// Static ICoreServerAPI handle, set by the installer before
        /// Patch() fires and consumed by <see cref="GetBlockDimAware"/> when
        /// the IL fires the rewritten call at runtime.
        /// </summary>
        internal static ICoreServerAPI Sapi;

        /// <summary>
        /// Dim-aware replacement for the single
        /// <c>IBlockAccessor.GetBlock(BlockPos)</c> call inside
        /// ServerSystemBlockSimulation.HandleBlockInteract.
        /// Never throws: failures are logged and fall back to the vanilla accessor.
        /// </summary>
        public static Block GetBlockDimAware(IBlockAccessor accessor, BlockPos pos)
        {
            try
            {
                // Only dimension 1 is routed; any other dimension, or a null position, uses the
                // original accessor.
                if (pos == null || pos.dimension != 1)
                {
                    return accessor.GetBlock(pos);
                }

                int subId = Dimensions.SubDimensionIdForPos(pos.X, pos.Z);
                if (subId < 1000000)
                {
                    return accessor.GetBlock(pos);
                }

                // Read once into a local so a concurrent Uninstall clearing the field cannot null
                // it between the check and the use.
                ICoreServerAPI sapi = Sapi;
                if (sapi?.Server == null)
                {
                    return accessor.GetBlock(pos);
                }

                IMiniDimension mini = sapi.Server.GetMiniDimension(subId);
                if (mini == null)
                {
                    return accessor.GetBlock(pos);
                }

                // Only layer 0 is read; a null result falls back to vanilla instead of being
                // returned.
                Block result = mini.GetBlockOrNull(pos.X, pos.InternalY, pos.Z, layer: 0);
                if (result != null)
                {
                    return result;
                }

                return accessor.GetBlock(pos);
            }
            catch (Exception ex)
            {
                LogHelperFailureOnce(ex);
                // If the fallback throws too, null is returned so the exception never reaches the
                // rewritten method.
                try
                {
                    return accessor.GetBlock(pos);
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Internal and never reset here, so after five failures the helper stays silent until
        /// something resets the count.
        /// </summary>
        internal static int helperFailureLogCount = 0;
        private const int MaxHelperFailureLogs = 5;

        private static void LogHelperFailureOnce(Exception ex)
        {
            // Interlocked keeps the count exact when several threads fail at once.
            int n = Interlocked.Increment(ref helperFailureLogCount);
            if (n <= MaxHelperFailureLogs)
            {
                Sapi?.Logger?.Error(
                    "[Shipwright] HandleBlockInteractDimAware helper threw ({0}/{1}): {2}\n{3}",
                    n, MaxHelperFailureLogs, ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Harmony transpiler hook. Walks the IL stream replacing the
        /// single <c>IBlockAccessor.GetBlock(BlockPos)</c> callvirt with a
        /// call to <see cref="GetBlockDimAware"/>. Labels and exception blocks
        /// of the replaced instruction move to the new call.
        /// </summary>
        public static IEnumerable<CodeInstruction> Transpile(
            IEnumerable<CodeInstruction> instructions)
        {
            int matchCount = 0;
            foreach (CodeInstruction inst in instructions)
            {
                // The replacement is a static call taking the accessor and position already on the
                // stack, matching the instance call it replaces.
                if (inst.Calls(GetBlockBlockPosMethod))
                {
                    matchCount++;
                    // Labels and blocks move over so jumps and try regions that pointed at the old
                    // call still land on the replacement.
                    yield return new CodeInstruction(OpCodes.Call, HelperMethod)
                        .MoveLabelsFrom(inst)
                        .MoveBlocksFrom(inst);
                    continue;
                }
                yield return inst;
            }

            // These checks run only after every instruction has been yielded, so the throw
            // surfaces when Harmony finishes enumerating and the patch is rejected.
            if (matchCount == 0)
            {
                throw new InvalidOperationException(
                    "[shipwright] HandleBlockInteractDimAwareTranspiler: ZERO matches for "
                    + "IBlockAccessor.GetBlock(BlockPos) in HandleBlockInteract -- VS "
                    + "internals shifted. Patch is a no-op; investigate before re-deploying.");
            }

            if (matchCount > 1)
            {
                throw new InvalidOperationException(
                    $"[shipwright] HandleBlockInteractDimAwareTranspiler: {matchCount} matches for "
                    + "IBlockAccessor.GetBlock(BlockPos) in HandleBlockInteract -- expected 1. "
                    + "Each call would be rewritten; verify intent before re-deploying.");
            }
        }
    }

    /// <summary>
    /// Installs the transpiler on ServerSystemBlockSimulation.HandleBlockInteract
    /// (server side). The GetBlock(BlockPos) call in the method body is
    /// rewritten to call a helper that routes dim-1 chunky-ship positions
    /// through the mini-dim's own block accessor.
    /// </summary>
    public static class ShipHandleBlockInteractDimAwarePatchInstaller
    {
        private const string HarmonyId = "rentevo.shipwright.handleblockinteractdimaware";
        private static Harmony harmony;

        public static void Install(ICoreServerAPI sapi)
        {
            if (harmony != null) { return; }
            // Set before patching because the helper reads it whenever the rewritten method runs.
            HandleBlockInteractDimAwareTranspiler.Sapi = sapi;
            // Created before the try, so a failed patch still leaves the field set and later calls
            // return early without retrying.
            harmony = new Harmony(HarmonyId);

            try
            {
                Type simType = AccessTools.TypeByName("Vintagestory.Server.ServerSystemBlockSimulation");
                if (simType == null)
                {
                    throw new InvalidOperationException(
                        "[shipwright] ShipHandleBlockInteractDimAwarePatchInstaller could not resolve "
                        + "ServerSystemBlockSimulation type");
                }

                MethodInfo target = AccessTools.Method(simType, "HandleBlockInteract")
                    ?? throw new InvalidOperationException(
                        "[shipwright] Could not resolve HandleBlockInteract");

                HarmonyMethod transpilerH = new HarmonyMethod(
                    AccessTools.Method(typeof(HandleBlockInteractDimAwareTranspiler), "Transpile"));
                // The transpiler is the only patch applied; no prefix or postfix goes on this
                // method.
                harmony.Patch(target, transpiler: transpilerH);
                sapi.Logger?.Notification(
                    "[Shipwright] ShipHandleBlockInteractDimAwarePatchInstaller: transpiled "
                    + "HandleBlockInteract -- IBlockAccessor.GetBlock(BlockPos) call now routes "
                    + "through GetBlockDimAware. Mini-dim right-clicks should now reach the BE "
                    + "override.");
            }
            catch (Exception ex)
            {
                sapi.Logger?.Error(
                    "[Shipwright] ShipHandleBlockInteractDimAwarePatchInstaller failed to apply "
                    + "patches: " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        public static void Uninstall()
        {
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
            // Cleared after unpatching so the helper falls back to vanilla if it is still reached.
            HandleBlockInteractDimAwareTranspiler.Sapi = null;
        }
    }
}
