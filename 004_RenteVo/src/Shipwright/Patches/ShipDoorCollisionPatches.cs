using System.Collections.Generic;
using HarmonyLib;
using RenteVo.Shipwright.Util;
using RenteVo.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches;

// Vintage Story door behavior
// never registers collision on doors placed on a chunky-ship
// mini-dim deck. Players stand on the deck and "look at the door
// but there's no collision" — the player ghosts straight through.
//
// Root cause: BlockBehaviorDoor.GetCollisionBoxes / GetSelectionBoxes
// (and the trapdoor equivalents) all do
//     if (blockAccessor == null) return null;
//     BEBehaviorDoor be = blockAccessor
//         .GetBlockEntity<BlockEntity>(pos)?.GetBehavior<BEBehaviorDoor>();
//     if (be == null) return null;
//     return be.ColSelBoxes;
// On a chunky-ship mini-dim deck, ClientWorldMap.BlockAccessorFast
// indexes by game-wide chunk position and returns null for chunks
// outside its index — so GetBlockEntity returns null and the
// vanilla method short-circuits to null collision boxes.
//
// This file adds Harmony postfixes on the six query methods
// that vanilla calls when computing door collision/selection:
//     BlockBehaviorDoor.GetCollisionBoxes
//     BlockBehaviorDoor.GetSelectionBoxes
//     BlockBehaviorDoor.GetParticleCollisionBoxes
//     BlockBehaviorTrapDoor.GetCollisionBoxes
//     BlockBehaviorTrapDoor.GetSelectionBoxes
//     BlockBehaviorTrapDoor.GetParticleCollisionBoxes
// The postfix detects the "result == null" outcome and tries the
// recovery path: find the ship by the position's subDimId, resolve
// the BlockEntity at the offset pos via the ship's dimension, pull
// the door behavior, read ColSelBoxes. If the BE is found AND the
// behavior reports non-null ColSelBoxes, return those boxes in
// place of the null result.
public static class ShipDoorCollisionPatches
{
    /// <summary>
    /// Positions whose sub-dimension id is at or above this value are treated as ship-deck offsets;
    /// anything below is ordinary world terrain and is left to vanilla untouched.
    /// </summary>
    private const int MiniDimSubIdThreshold = 1000000;

    // Probe diagnostic budget: at most MaxProbeChats lines per
    // session, one per distinct (position, opened) door state.
    private const int MaxProbeChats = 15;
    /// <summary>
    /// Read without the lock as a cheap early exit, then checked again under ProbeLock, so a racing
    /// caller can at worst skip a probe, never push the count past MaxProbeChats.
    /// </summary>
    private static int ProbeDiagnosticCount;

    // Lifetime-cumulative recovery counters.
    public static long Diag_DoorRecoveryFired;
    /// <summary>
    /// Incremented without Interlocked, so under concurrent queries these counts are approximate
    /// rather than exact.
    /// </summary>
    public static long Diag_DoorRecoveryThrew;

    /// <summary>
    /// All six postfixes share one shape: they only ever replace a null vanilla result, so any
    /// non-null answer vanilla gives, including an empty array, is passed through as is.
    /// </summary>
    [HarmonyPatch(typeof(BlockBehaviorDoor), nameof(BlockBehaviorDoor.GetCollisionBoxes))]
    [HarmonyPostfix]
    public static void DoorCollisionBoxes_Postfix(
        IBlockAccessor blockAccessor,
        BlockPos pos,
        ref Cuboidf[] __result)
    {
        __result = TryRecoverFromMiniDim(blockAccessor, pos, __result,
            be => be.GetBehavior<BEBehaviorDoor>()?.ColSelBoxes,
            "door collision");
    }

    [HarmonyPatch(typeof(BlockBehaviorDoor), nameof(BlockBehaviorDoor.GetSelectionBoxes))]
    [HarmonyPostfix]
    public static void DoorSelectionBoxes_Postfix(
        IBlockAccessor blockAccessor,
        BlockPos pos,
        ref Cuboidf[] __result)
    {
        __result = TryRecoverFromMiniDim(blockAccessor, pos, __result,
            be => be.GetBehavior<BEBehaviorDoor>()?.ColSelBoxes,
            "door selection");
    }

    [HarmonyPatch(typeof(BlockBehaviorDoor), nameof(BlockBehaviorDoor.GetParticleCollisionBoxes))]
    [HarmonyPostfix]
    public static void DoorParticleCollisionBoxes_Postfix(
        IBlockAccessor blockAccessor,
        BlockPos pos,
        ref Cuboidf[] __result)
    {
        __result = TryRecoverFromMiniDim(blockAccessor, pos, __result,
            be => be.GetBehavior<BEBehaviorDoor>()?.ColSelBoxes,
            "door particle-collision");
    }

    /// <summary>
    /// Trapdoors read BEBehaviorTrapDoor rather than BEBehaviorDoor; a block entity carrying only
    /// the other behavior yields null and leaves vanilla's result alone.
    /// </summary>
    [HarmonyPatch(typeof(BlockBehaviorTrapDoor), nameof(BlockBehaviorTrapDoor.GetCollisionBoxes))]
    [HarmonyPostfix]
    public static void TrapDoorCollisionBoxes_Postfix(
        IBlockAccessor blockAccessor,
        BlockPos pos,
        ref Cuboidf[] __result)
    {
        __result = TryRecoverFromMiniDim(blockAccessor, pos, __result,
            be => be.GetBehavior<BEBehaviorTrapDoor>()?.ColSelBoxes,
            "trapdoor collision");
    }

    [HarmonyPatch(typeof(BlockBehaviorTrapDoor), nameof(BlockBehaviorTrapDoor.GetSelectionBoxes))]
    [HarmonyPostfix]
    public static void TrapDoorSelectionBoxes_Postfix(
        IBlockAccessor blockAccessor,
        BlockPos pos,
        ref Cuboidf[] __result)
    {
        __result = TryRecoverFromMiniDim(blockAccessor, pos, __result,
            be => be.GetBehavior<BEBehaviorTrapDoor>()?.ColSelBoxes,
            "trapdoor selection");
    }

    [HarmonyPatch(typeof(BlockBehaviorTrapDoor), nameof(BlockBehaviorTrapDoor.GetParticleCollisionBoxes))]
    [HarmonyPostfix]
    public static void TrapDoorParticleCollisionBoxes_Postfix(
        IBlockAccessor blockAccessor,
        BlockPos pos,
        ref Cuboidf[] __result)
    {
        __result = TryRecoverFromMiniDim(blockAccessor, pos, __result,
            be => be.GetBehavior<BEBehaviorTrapDoor>()?.ColSelBoxes,
            "trapdoor particle-collision");
    }

    // API surfaces bound by the installers. capi is only set on the
    // client; the recovery path needs its world to find the ship by
    // subDimId, and the probe uses it for player / dimension positions.
    private static ICoreClientAPI DiagnosticCapi;
    private static ILogger DiagnosticLogger;

    /// <summary>
    /// Null arguments are ignored rather than stored, so the server install (which passes a null
    /// capi) cannot wipe a client API bound earlier in the same process.
    /// </summary>
    internal static void BindDiagnosticSurfaces(ICoreClientAPI capi, ILogger logger)
    {
        if (capi != null) DiagnosticCapi = capi;
        if (logger != null) DiagnosticLogger = logger;
    }

    /// <summary>
    /// Recovery path for chunky-ship-deck doors / trapdoors whose
    /// vanilla collision/selection/particle queries return null
    /// because <see cref="BlockBehaviorDoor"/>'s implementation uses
    /// <c>blockAccessor.GetBlockEntity&lt;BlockEntity&gt;(pos)?.GetBehavior&lt;BEBehaviorDoor&gt;()</c>
    /// and ClientWorldMap.BlockAccessorFast indexes by game-wide
    /// chunk position so the lookup short-circuits to null for
    /// chunky-ship-deck chunks.
    ///
    /// The recovery finds the ship owning the position's subDimId,
    /// resolves the BlockEntity through the ship's dimension and
    /// pulls the behavior's <c>ColSelBoxes</c> off the resolved BE.
    /// If that returns a non-null array, vanilla's null result is
    /// overridden.
    ///
    /// Filtered to chunky-ship-deck offset coords only
    /// (subDimId &gt;= 1000000).
    /// </summary>
    private static Cuboidf[] TryRecoverFromMiniDim(
        IBlockAccessor blockAccessor,
        BlockPos pos,
        Cuboidf[] result,
        System.Func<BlockEntity, Cuboidf[]> getBoxesFromDoorBe,
        string callSiteTag)
    {
        // The probe runs before the null check so that non-null vanilla results on ship decks are
        // also reported, not only the failing ones.
        TryEmitProbeDiagnostic(blockAccessor, pos, result, callSiteTag, getBoxesFromDoorBe);

        if (result != null) return result;

        // Recovery: vanilla returned null. Try the mini-dim path.
        try
        {
            int subDimId = Dimensions.SubDimensionIdForPos(pos.X, pos.Z);
            // Returning the original result, not null, keeps every early exit a pure pass-through
            // of what vanilla produced.
            if (subDimId < MiniDimSubIdThreshold) return result;

            IWorldAccessor world = DiagnosticCapi?.World;
            // On a dedicated server no client API is ever bound, so recovery never happens there
            // and vanilla's null stands.
            if (world == null) return result;

            if (!BlockPosShipResolver.TryGetShipBySubDimId(world, subDimId, out EntityChunkyShip ship)
                || ship == null
                || ship.Dimension == null)
            {
                return result;
            }

            // The same offset pos is passed to the ship's dimension accessor; only the accessor
            // changes, not the coordinates.
            BlockEntity be = ship.Dimension.GetBlockEntity(pos);
            if (be == null) return result;

            Cuboidf[] recovered = getBoxesFromDoorBe(be);
            // A door entity with no boxes yet still leaves the null in place and does not count as
            // a recovery.
            if (recovered == null) return result;

            Diag_DoorRecoveryFired++;

            // Only the first five recoveries log a line and the sixth logs a single announce;
            // after that, only the counter moves, since this runs for every collision query.
            switch (_recoveryFiredBudget.Next())
            {
                case LogVerdict.Emit:
                    ShipDiagnostics.Emit(
                        $"[RA:ship/doorcoll] RECOVERY PATH fired for door at "
                        + $"offset ({pos.X}, {pos.InternalY}, {pos.Z}); "
                        + $"vanilla returned null but "
                        + $"mini-dim BE lookup succeeded.");
                    break;

                case LogVerdict.Announce:
                    ShipDiagnostics.Emit(
                        $"[RA:ship/doorcoll] recovery-fired budget of {_recoveryFiredBudget.Budget} lines spent; further recoveries are "
                        + "counted only in ShipDoorCollisionPatches.Diag_DoorRecoveryFired. "
                        + "This helper is called from six collision/selection/particle postfixes, "
                        + "so its call rate is per-entity-per-tick -- an uncapped line here is unbounded by construction.");
                    break;
            }

            return recovered;
        }
        catch (System.Exception ex)
        {
            Diag_DoorRecoveryThrew++;

            switch (_recoveryThrewBudget.Next())
            {
                case LogVerdict.Emit:
                    ShipDiagnostics.Emit(
                        $"[RA:ship/doorcoll] recovery threw: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
                    break;

                case LogVerdict.Announce:
                    ShipDiagnostics.Emit(
                        $"[RA:ship/doorcoll] recovery-threw budget of {_recoveryThrewBudget.Budget} stack traces spent; further throws "
                        + "are counted only in ShipDoorCollisionPatches.Diag_DoorRecoveryThrew. "
                        + "If that counter is climbing, the fault is systematic and the three traces above already show it.");
                    break;
            }

            // Any failure falls back to vanilla's result, so an exception here can only leave a
            // door passable, never break the collision query.
            return result;
        }
    }

    // Probe diagnostic: for chunky-ship-deck positions, reports what
    // vanilla returned, the BE / door state seen through the given
    // accessor, and the player and dimension positions. Each distinct
    // (position, opened) state is reported once, up to MaxProbeChats
    // lines per session.
    private static void TryEmitProbeDiagnostic(
        IBlockAccessor blockAccessor,
        BlockPos pos,
        Cuboidf[] result,
        string callSiteTag,
        System.Func<BlockEntity, Cuboidf[]> getBoxesFromDoorBe)
    {
        try
        {
            if (ProbeDiagnosticCount >= MaxProbeChats) return;

            int subDimId = Dimensions.SubDimensionIdForPos(pos.X, pos.Z);
            if (subDimId < MiniDimSubIdThreshold) return;

            BlockEntity be;
            // Stays null when the block entity or both door behaviors are missing; it is then
            // keyed as false in the dedupe set, so "unknown" and "closed" share one probe slot.
            bool? opened = null;
            try
            {
                be = blockAccessor.GetBlockEntity(pos);
                if (be != null)
                {
                    BEBehaviorDoor door = be.GetBehavior<BEBehaviorDoor>();
                    BEBehaviorTrapDoor trapDoor = be.GetBehavior<BEBehaviorTrapDoor>();
                    // A door behavior wins over a trapdoor behavior when a block entity carries
                    // both.
                    opened = door != null ? door.Opened : trapDoor?.Opened;
                }
            }
            catch
            {
                be = null;
            }

            int probeIndex;
            lock (ProbeLock)
            {
                if (ProbeDiagnosticCount >= MaxProbeChats) return;
                // A position that toggles gets at most two probe lines, one per opened state, and
                // repeat queries for a state already seen are dropped before the budget is spent.
                if (!ProbedDoorStates.Add((pos.X, pos.InternalY, pos.Z, opened.GetValueOrDefault()))) return;
                ProbeDiagnosticCount++;
                // Captured inside the lock so every emitted line gets a distinct index from 1 to
                // MaxProbeChats.
                probeIndex = ProbeDiagnosticCount;
            }

            string resultPhrase;
            if (result == null)
            {
                resultPhrase = "null";
            }
            else if (result.Length == 0)
            {
                resultPhrase = "empty[]";
            }
            else
            {
                // Only the first box is printed to keep the line short; the count shows how many
                // were left out.
                Cuboidf box = result[0];
                resultPhrase = $"{result.Length}box, [0]=({box.X1:F2},{box.Y1:F2},{box.Z1:F2})-({box.X2:F2},{box.Y2:F2},{box.Z2:F2})";
            }

            string bePhrase;
            if (be == null)
            {
                bePhrase = "BE=null";
            }
            else
            {
                // This reads boxes from the block entity found through the caller's accessor, not
                // the ship's dimension, so it shows what vanilla could see.
                Cuboidf[] beBoxes = getBoxesFromDoorBe(be);
                string boxesPhrase;
                if (beBoxes == null)
                {
                    boxesPhrase = "ColSelBoxes=null";
                }
                else if (beBoxes.Length == 0)
                {
                    boxesPhrase = "ColSelBoxes=empty[]";
                }
                else
                {
                    Cuboidf box = beBoxes[0];
                    boxesPhrase = $"ColSelBoxes={beBoxes.Length}box,[0]=({box.X1:F2},{box.Y1:F2},{box.Z1:F2})-({box.X2:F2},{box.Y2:F2},{box.Z2:F2})";
                }
                bePhrase = $"BE={be.GetType().Name} Opened={opened} {boxesPhrase}";
            }

            string playerPhrase = "<no-player>";
            string dimPhrase = "<no-dim>";
            try
            {
                EntityPos playerPos = DiagnosticCapi?.World?.Player?.Entity?.Pos;
                if (playerPos != null)
                {
                    playerPhrase = $"player=({playerPos.X:F1},{playerPos.Y:F1},{playerPos.Z:F1})";
                }

                // The map is looked up by subDimId, the same id taken from the position, to report
                // where that dimension currently sits in the world.
                if (DiagnosticCapi?.World?.MiniDimensions != null
                    && DiagnosticCapi.World.MiniDimensions.TryGetValue(subDimId, out IMiniDimension dim)
                    && dim != null)
                {
                    EntityPos dimPos = dim.CurrentPos;
                    dimPhrase = $"dim.CurrentPos=({dimPos.X:F1},{dimPos.Y:F1},{dimPos.Z:F1}) yaw={dimPos.Yaw:F2}";
                }
            }
            catch
            {
                // Positions are optional context for the probe line.
            }

            ShipDiagnostics.Emit(
                $"[shipwright doorcoll {probeIndex}/{MaxProbeChats}] {callSiteTag} for offset ({pos.X},{pos.InternalY},{pos.Z}) "
                + $"-> vanilla returned {resultPhrase}; {bePhrase}; {dimPhrase}; {playerPhrase}");
        }
        catch
        {
            // The probe must never break a collision query.
        }
    }

    // Per-outcome log budgets for the recovery path: 5 fired lines,
    // 3 threw stack traces, then one announce line each.
    private static readonly LogBudget _recoveryFiredBudget  = new LogBudget(5, 0L);
    /// <summary>
    /// LogBudget's second argument is passed as 0 for both budgets; its meaning is defined by
    /// LogBudget itself.
    /// </summary>
    private static readonly LogBudget _recoveryThrewBudget  = new LogBudget(3, 0L);

    /// <summary>
    /// Keyed by (X, InternalY, Z, opened); InternalY is used so positions in different dimensions
    /// sharing a visible Y stay distinct.
    /// </summary>
    private static readonly HashSet<(int, int, int, bool)> ProbedDoorStates = new HashSet<(int, int, int, bool)>();
    private static readonly object ProbeLock = new object();
}
