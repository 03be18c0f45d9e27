using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// BlockEntityPacketDim transpiler (SERVER).
    ///
    /// ServerSystemBlockSimulation.HandleBlockEntityPacket constructs a 3-arg
    /// BlockPos(int x, int y, int z) from the client-supplied packet coords
    /// and uses it for the server-side block-entity lookup. The 3-arg ctor
    /// leaves dimension=0, so the server sees a dim-0 pos while the actual BE
    /// lives in the mini-dimension.
    ///
    /// Without this patch, mini-dim chisel edits (and other BE packets)
    /// silently no-op on the server.
    ///
    /// Approach: a Harmony transpiler on HandleBlockEntityPacket inserts a
    /// helper call right after the BlockPos construction. The helper reads
    /// pos.dimension at runtime and promotes 0 -> 1 when the XZ lies in the
    /// sub-dimension band.
    /// </summary>
    public static class BlockEntityPacketDimAwareTranspiler
    {
        /// <summary>
        /// This throws during type initialisation when the ctor is missing. Install's catch then
        /// reports it instead of the patch silently doing nothing.
        /// </summary>
        private static readonly ConstructorInfo BlockPos3ArgCtor =
            typeof(BlockPos).GetConstructor(new[] { typeof(int), typeof(int), typeof(int) })
            ?? throw new InvalidOperationException(
                "[shipwright M5.20-C] BlockPos(int,int,int) ctor not found -- VS API drift. " +
                "BlockEntityPacketDimAwareTranspiler cannot install.");

        private static readonly MethodInfo HelperMethod =
            typeof(BlockEntityPacketDimAwareTranspiler).GetMethod(
                nameof(PromoteDimIfMiniDim),
                BindingFlags.Static | BindingFlags.Public)
            ?? throw new InvalidOperationException(
                "[shipwright M5.20-C] PromoteDimIfMiniDim helper not found -- build is broken.");

        // Diagnostics. Carried as counters rather than logged traces because
        // BlockEntityPacket is client-to-server volume (chisel edits, container
        // opens).
        public static long PromotionsApplied;
        public static long FastPathPassThrough;

        /// <summary>
        /// Runtime helper called from the transpiled IL. Promotes pos to dim=1
        /// when pos.dimension is 0 and the XZ lies in the sub-dimension band.
        /// </summary>
        public static BlockPos PromoteDimIfMiniDim(BlockPos? pos)
        {
            // A null pos is handed back as-is, keeping the IL stack shape unchanged.
            if (pos is null) return pos!;
            // Any non-zero dimension, including values other than 1, is left alone and is never
            // overwritten.
            if (pos.dimension != 0) { FastPathPassThrough++; return pos; }  // already explicit
            if (Dimensions.SubDimensionIdForPos(pos.X, pos.Z) < 1000000)
            {
                FastPathPassThrough++; return pos;
            }
            pos.dimension = 1;
            PromotionsApplied++;
            return pos;
        }

        public static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
        {
            int matchCount = 0;
            foreach (var ci in instructions)
            {
                // The original instruction is yielded first, so the helper call lands right after
                // the newobj and consumes its result.
                yield return ci;
                // The newobj BlockPos(int,int,int) is expected exactly once in
                // the method; the helper call takes the new BlockPos off the
                // stack and pushes it back promoted.
                if (ci.opcode == OpCodes.Newobj && ci.operand is ConstructorInfo ctor
                    && ctor == BlockPos3ArgCtor)
                {
                    matchCount++;
                    yield return new CodeInstruction(OpCodes.Call, HelperMethod);
                }
            }
            // These checks run only after the whole method has been enumerated. A throw here
            // aborts Harmony's patch, which the installer then logs.
            if (matchCount == 0)
                throw new InvalidOperationException(
                    "[shipwright M5.20-C] BlockEntityPacketDimAwareTranspiler: ZERO matches " +
                    "for newobj BlockPos(int,int,int) in HandleBlockEntityPacket -- " +
                    "VS internals shifted. Patch is a no-op; investigate before re-deploying.");
            if (matchCount > 1)
                throw new InvalidOperationException(
                    $"[shipwright M5.20-C] BlockEntityPacketDimAwareTranspiler: {matchCount} matches " +
                    $"for newobj BlockPos(int,int,int) in HandleBlockEntityPacket -- expected 1. " +
                    "Each call would be rewritten; verify intent before re-deploying.");
        }
    }

    /// <summary>
    /// Installer for the HandleBlockEntityPacket transpiler.
    /// </summary>
    public static class ShipBlockEntityPacketDimPatchInstaller
    {
        private const string HarmonyId = "rentevo.shipwright.blockentitypacketdim";
        private static Harmony? harmony;

        public static void Install(ICoreServerAPI sapi)
        {
            if (harmony is not null) return;

            // Unlike the other installers, the instance is created outside the try and kept after
            // a failure. A second Install call then returns early without retrying.
            harmony = new Harmony(HarmonyId);
            try
            {
                var sblType = AccessTools.TypeByName(
                    "Vintagestory.Server.ServerSystemBlockSimulation")
                    ?? throw new InvalidOperationException(
                        "[shipwright M5.20-C] could not resolve ServerSystemBlockSimulation type");

                var target = AccessTools.Method(sblType, "HandleBlockEntityPacket")
                    ?? throw new InvalidOperationException(
                        "[shipwright M5.20-C] could not resolve HandleBlockEntityPacket");

                var transp = new HarmonyMethod(
                    AccessTools.Method(typeof(BlockEntityPacketDimAwareTranspiler), nameof(BlockEntityPacketDimAwareTranspiler.Transpile))!);
                harmony.Patch(target, transpiler: transp);

                sapi.Logger?.Notification(
                    "[Shipwright M5.20-C] BlockEntityPacketDim installed -- chisel edits " +
                    "(and all BE packets) on mini-dim ships now reach the correct " +
                    "server-side BE.");
            }
            catch (Exception ex)
            {
                sapi.Logger?.Error(
                    "[Shipwright M5.20-C] ShipBlockEntityPacketDimPatchInstaller failed to apply patches: " +
                    ex.Message + "\n" + ex.StackTrace);
            }
        }

        public static void Uninstall()
        {
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }
    }
}
