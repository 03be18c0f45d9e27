using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches
{
    [HarmonyPatch]
    public static class ShipCharcoalPitPatches
    {
        /// <summary>
        /// These method lookups run when the type is first touched. If one is missing, an exception
        /// is thrown, and Install catches it and logs it instead of patching.
        /// </summary>
        private static readonly MethodInfo NearestPlayerMethod =
            AccessTools.Method(typeof(IWorldAccessor), nameof(IWorldAccessor.NearestPlayer), new Type[] { typeof(double), typeof(double), typeof(double) })
            ?? throw new InvalidOperationException(
                "[shipwright] IWorldAccessor.NearestPlayer(double, double, double) not found -- VS API drift. M5.10-B charcoal-pit ignitor patch cannot install.");

        private static readonly MethodInfo GetChunkAtBlockPosMethod =
            AccessTools.Method(typeof(IBlockAccessor), nameof(IBlockAccessor.GetChunkAtBlockPos), new Type[] { typeof(BlockPos) })
            ?? throw new InvalidOperationException(
                "[shipwright] IBlockAccessor.GetChunkAtBlockPos(BlockPos) not found -- VS API drift. M5.10-B charcoal-pit WalkPit patch cannot install.");

        private static readonly MethodInfo ResolveNearestPlayerOverride =
            AccessTools.Method(typeof(ShipCharcoalPitPatches), nameof(ResolveNearestPlayerForBe))
            ?? throw new InvalidOperationException(
                "[shipwright] ResolveNearestPlayerForBe not found -- M5.10-B transpiler splice impossible. Build is broken.");

        private static readonly MethodInfo GetChunkAtBlockPosOverride =
            AccessTools.Method(typeof(ShipCharcoalPitPatches), nameof(GetChunkAtBlockPosForBe))
            ?? throw new InvalidOperationException(
                "[shipwright] GetChunkAtBlockPosForBe not found -- M5.10-B transpiler splice impossible. Build is broken.");

        // -- Patch 1: BlockEntityCharcoalPit.OnServerTick NearestPlayer fallback. --
        // Replaces the 'IWorldAccessor.NearestPlayer(double,double,double)' callvirt with a
        // static helper that also receives the block entity ('this') as its last argument.
        [HarmonyTranspiler]
        [HarmonyPatch(typeof(BlockEntityCharcoalPit), "OnServerTick")]
        public static IEnumerable<CodeInstruction> TranspileOnServerTick(IEnumerable<CodeInstruction> instructions)
        {
            foreach (var instruction in instructions)
            {
                // The replaced callvirt already has the world, x, y and z on the stack. Adding
                // 'this' matches the helper's signature (world, x, y, z, be), so the stack stays
                // balanced without any other changes.
                if (instruction.Calls(NearestPlayerMethod))
                {
                    // Push 'this' (BlockEntity) as the helper's last argument. MoveLabelsFrom
                    // keeps any branch-target labels on the new Ldarg_0 so branches into this
                    // instruction stay valid.
                    yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction);
                    yield return new CodeInstruction(OpCodes.Call, ResolveNearestPlayerOverride);
                }
                else
                {
                    yield return instruction;
                }
            }
        }

        // Static helper invoked by the transpiled OnServerTick to determine which player is
        // 'near' the charcoal pit. Main-world positions (subDimId < 1000000) go straight to
        // world.NearestPlayer(x, y, z). For pits inside a chunky-ship mini-dim, the
        // coordinates are resolved through the ship's Dimension to world coords and the
        // query is run there. If the ship cannot be located, the original query runs unchanged.
        public static IPlayer ResolveNearestPlayerForBe(IWorldAccessor world, double x, double y, double z, BlockEntity be)
        {
            if (world == null) return null;
            // X and Z are floored rather than truncated, so negative fractional coordinates map to
            // the correct block column.
            int subDimId = Dimensions.SubDimensionIdForPos((int)Math.Floor(x), (int)Math.Floor(z));
            if (subDimId < 1000000)
            {
                return world.NearestPlayer(x, y, z);
            }

            // The pit lives inside a chunky-ship mini-dim; querying NearestPlayer with the
            // raw mini-dim coords would search the wrong part of the world.
            if (!BlockPosShipResolver.TryGetShipBySubDimId(world, subDimId, out var ship) || ship?.Dimension == null)
            {
                return world.NearestPlayer(x, y, z);
            }

            // Translate mini-dim coords to world-space coords via the ship's Dimension.
            var center = MiniDimCoords.OffsetToWorld(x, y, z, ship.Dimension);
            return world.NearestPlayer(center.X, center.Y, center.Z);
        }

        // -- Patch 2: BlockEntityCharcoalPit.WalkPit GetChunkAtBlockPos fix. --
        // WalkPit calls 'IBlockAccessor.GetChunkAtBlockPos' with positions that may lie in a
        // mini-dim. Replaces that callvirt with a static helper that also receives the block
        // entity, so mini-dim positions can be resolved separately.
        [HarmonyTranspiler]
        [HarmonyPatch(typeof(BlockEntityCharcoalPit), "WalkPit")]
        public static IEnumerable<CodeInstruction> TranspileWalkPit(IEnumerable<CodeInstruction> instructions)
        {
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(GetChunkAtBlockPosMethod))
                {
                    // As in OnServerTick, the accessor and pos are already on the stack. Pushing
                    // 'this' completes the (accessor, pos, be) call.
                    yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction);
                    yield return new CodeInstruction(OpCodes.Call, GetChunkAtBlockPosOverride);
                }
                else
                {
                    yield return instruction;
                }
            }
        }

        // Static helper for the WalkPit transpile. Main-world positions use the original
        // accessor call. Mini-dim positions are looked up through MiniDimChunkLoadHelper
        // using the block entity's world; null is returned when no world is available.
        public static IWorldChunk GetChunkAtBlockPosForBe(IBlockAccessor accessor, BlockPos pos, BlockEntity be)
        {
            // Returning null matches a chunk that is not loaded, so WalkPit handles it the way it
            // already handles missing chunks.
            if (accessor == null || pos == null) return null;
            int subDimId = Dimensions.SubDimensionIdForPos(pos.X, pos.Z);
            if (subDimId < 1000000)
            {
                return accessor.GetChunkAtBlockPos(pos);
            }

            // Mini-dim chunks are read through the block entity's world rather than the given
            // accessor.
            if (be?.Api?.World == null) return null;
            return MiniDimChunkLoadHelper.GetChunkForBe(be.Api.World, pos);
        }
    }

    public static class ShipCharcoalPitPatchInstaller
    {
        private const string HarmonyId = "rentevo.shipwright.charcoalpit";
        private static Harmony harmony;

        public static void Install(ICoreServerAPI sapi)
        {
            // If patching throws, the field is reset to null so a later Install can try again.
            // Other features keep running.
            if (harmony != null) return;
            try
            {
                harmony = new Harmony(HarmonyId);
                harmony.CreateClassProcessor(typeof(ShipCharcoalPitPatches)).Patch();
                sapi.Logger.Notification(
                    "[shipwright] Charcoal-pit mini-dim patches installed (M5.10 Shard B): " +
                    "WalkPit chunk lookup + OnServerTick NearestPlayer fallback are now mini-dim " +
                    "aware. Pits on a chunky-ship deck will now ignite + complete their burn.");
            }
            catch (Exception ex)
            {
                sapi.Logger.Error(
                    "[shipwright] Charcoal-pit patch failed to install: {0}\nCharcoal pits on a chunky-ship deck will continue to stall on the WalkPit chunk lookup / NearestPlayer fallback. Other Shipwright features unaffected.\n{1}",
                    ex.Message, ex.StackTrace);
                harmony = null;
            }
        }

        public static void Uninstall()
        {
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }
    }
}
