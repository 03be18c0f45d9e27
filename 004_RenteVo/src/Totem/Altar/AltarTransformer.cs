using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using RenteVo.Totem;

namespace RenteVo.Totem.Altar;

/// <summary>
/// Transforms a confirmed PentagramGeometry into a ChiseledBlock altar floor.
///
/// The transformer iterates every position returned by PentagramGeometry, caches
/// the original ground block ID, places a ChiseledBlock at each position, and then:
///
///   - For star-line positions (SlbData non-null): calls StarLineChiseler.CarveIndentation
///     to carve the trench and endpoint pits, then calls
///     StarLineChiseler.StampMetadata to write the DIAS linkage.
///   - For plain floor positions (SlbData null): fills the full 16x16x16 voxel array with
///     the cached sand block ID, producing a solid sand floor. No carving is applied.
///
/// Every transformed position is then stamped with the altar-floor name.
///
/// TransformFloor runs synchronously in a single call; TransformFloorStaggered spreads
/// the placement over successive game ticks.
/// </summary>
public static class AltarTransformer
{
    /// <summary>
    /// Main entry point. Transforms all blocks in the given PentagramGeometry
    /// into chiseled altar floor.
    ///
    /// For each position in geometry.AllAltarPositions:
    ///   1. Read the existing block ID (should be sand or sand-adjacent).
    ///   2. Place a ChiseledBlock at that position.
    ///   3. If the position is in geometry.StarLineBlocks: call
    ///      StarLineChiseler.CarveIndentation, then StampMetadata.
    ///   4. Otherwise: fill all chisel voxels with the cached sand block ID.
    ///   5. Stamp the altar-floor name.
    ///
    /// Returns the number of blocks transformed.
    /// </summary>
    public static int TransformFloor(
        ICoreServerAPI sapi,
        PentagramGeometry geometry,
        BlockPos diasPos)
    {
        IServerWorldAccessor world = sapi.World;
        Block? chiseledBlock = world.GetBlock(new AssetLocation("game", "chiseledblock"));

        if (chiseledBlock == null)
        {
            sapi.Logger.Error("[RenteVo] AltarTransformer: could not resolve game:chiseledblock. Transformation aborted.");
            return 0;
        }

        int chiseledBlockId = chiseledBlock.BlockId;

        // Build a fast lookup of star-line positions -> SlbData for the hot path.
        Dictionary<long, StarLineBlock> slbLookup = new Dictionary<long, StarLineBlock>();
        foreach (StarLineBlock slb in geometry.StarLineBlocks)
        {
            // Keyed by X and Z only, so if two star-line entries share a column the later one
            // overwrites the earlier, and every altar position in that column matches it whatever
            // its Y.
            long key = PackXZ(slb.Position.X, slb.Position.Z);
            slbLookup[key] = slb;
        }

        int transformed = 0;

        IBlockAccessor accessor = world.BlockAccessor;
        foreach (BlockPos altarPos in geometry.AllAltarPositions)
        {
            // Read the sand block that is currently at this position.
            int sandBlockId = accessor.GetBlock(altarPos)?.BlockId ?? 0;

            long key = PackXZ(altarPos.X, altarPos.Z);
            bool isStarLine = slbLookup.TryGetValue(key, out StarLineBlock? slbData);

            // TryGetValue alone decides the branch; the null check only satisfies the nullable
            // annotation for the out value.
            if (isStarLine && slbData != null)
            {
                TransformStarLineBlock(world, accessor, altarPos, chiseledBlockId, sandBlockId, slbData, diasPos);
            }
            else
            {
                // SetBlock must come first because InitializeSolidSandFloor and the name stamp
                // both read the block entity that this placement creates.
                accessor.SetBlock(chiseledBlockId, altarPos);
                InitializeSolidSandFloor(accessor, altarPos, sandBlockId);
            }
            // Runs after both branches so star-line and plain cells carry the same name, and it
            // marks the entity dirty once after all voxel edits.
            StampAltarFloorAttribute(accessor, altarPos);

            transformed++;
        }

        sapi.Logger.Event(
            "[RenteVo] Altar transformation complete at center {0}. {1} blocks transformed ({2} star-line, {3} plain floor).",
            geometry.Center, transformed, slbLookup.Count, transformed - slbLookup.Count);

        return transformed;
    }

    /// <summary>
    /// Transforms a single star-line position: places ChiseledBlock, carves trench/pits,
    /// and stamps DIAS metadata.
    /// </summary>
    private static void TransformStarLineBlock(
        IWorldAccessor world,
        IBlockAccessor accessor,
        BlockPos pos,
        int chiseledBlockId,
        int sandBlockId,
        StarLineBlock slbData,
        BlockPos diasPos)
    {
        // Place the ChiseledBlock first.
        accessor.SetBlock(chiseledBlockId, pos);

        // Carve the indentation into the sand-filled chiseled block.
        StarLineChiseler.CarveIndentation(
            world,
            pos,
            slbData.LineAngle,
            slbData.IsIntersection,
            sandBlockId,
            slbData.TrenchOffsetVoxels,
            slbData.SecondLineAngle,
            slbData.SecondTrenchOffsetVoxels);

        // Stamp the DIAS linkage and line data.
        StarLineChiseler.StampMetadata(world, pos, slbData.LineAngle, slbData.IsIntersection, slbData.LineIndex, diasPos);
    }

    /// <summary>
    /// Fills every chisel voxel in the block entity with the given sand block ID.
    /// This produces a solid 100% filled 16x16x16 block.
    /// The block entity is expected to already exist at this position (placed by SetBlock).
    /// </summary>
    private static void InitializeSolidSandFloor(IBlockAccessor accessor, BlockPos pos, int sandBlockId)
    {
        BlockEntity? blockEntity = accessor.GetBlockEntity(pos);

        // If the placed block produced no microblock entity, the position stays an empty chiseled
        // block and no error is logged.
        if (blockEntity is not BlockEntityMicroBlock microEntity)
        {
            return;
        }

        // A single material, so every voxel uses palette index 0, which is what the zero-filled
        // materialIDs array encodes.
        microEntity.BlockIds = new[] { sandBlockId };

        BoolArray16x16x16 voxels = new BoolArray16x16x16();
        byte[,,] materialIDs = new byte[16, 16, 16];

        for (int x = 0; x < 16; x++)
        {
            for (int y = 0; y < 16; y++)
            {
                for (int z = 0; z < 16; z++)
                {
                    // All 16 * 16 * 16 = 4096 voxels are set, which matches the 4096 material
                    // quantity recorded below.
                    voxels[x, y, z] = true;
                }
            }
        }

        microEntity.SetData(voxels, materialIDs);

        if (microEntity is BlockEntityChisel chiselEntity)
        {
            // Tracks the material inside the block as a full block's worth of voxels, one unit per
            // voxel.
            chiselEntity.AvailMaterialQuantities = new[] { (ushort)4096 };
        }
    }

    // -------------------------------------------------------------------------
    // Staggered transformation state machine
    // -------------------------------------------------------------------------

    /// <summary>
    /// Mutable state passed between successive GameTickListener invocations in the
    /// staggered transformation queue. One instance is created per call to
    /// TransformFloorStaggered and lives for the lifetime of that invocation.
    /// </summary>
    private class StaggeredTransformState
    {
        /// <summary>
        /// Assigned through the initializer in TransformFloorStaggered; the null-forgiving defaults
        /// only silence nullable warnings.
        /// </summary>
        public ICoreServerAPI Sapi = null!;
        public List<TransformJob> Jobs = null!;
        public Dictionary<long, StarLineBlock> StarLineLookup = null!;
        public Action<int> OnComplete = null!;
        public long TickListenerId;
        /// <summary>
        /// Index of the next job; it advances before the job runs, so a job that throws is not
        /// retried on the next tick.
        /// </summary>
        public int CursorIndex;
        public int TransformedCount;
        /// <summary>
        /// Counts star-line jobs processed; it also drives the every-other sound and is logged as
        /// the star-line total at the end.
        /// </summary>
        public int StarLineSoundCounter;
    }

    private readonly struct TransformJob
    {
        public BlockPos Pos { get; init; }
        public int SandBlockId { get; init; }
        public int ChiseledBlockId { get; init; }
        public bool IsStarLine { get; init; }
        public StarLineBlock? SlbData { get; init; }
        public BlockPos DiasPos { get; init; }
    }

    /// <summary>
    /// Sorts geometry positions by distance from the DIAS centre (innermost first),
    /// then queues them for placement at a rate of 3 blocks per 80 ms game tick.
    /// OnComplete is invoked on the game thread when the last block has been placed.
    /// </summary>
    public static void TransformFloorStaggered(
        ICoreServerAPI sapi,
        PentagramGeometry geometry,
        BlockPos diasPos,
        Action<int> onComplete)
    {
        // Build a fast lookup of star-line positions -> SlbData.
        Dictionary<long, StarLineBlock> slbLookup = new Dictionary<long, StarLineBlock>();
        foreach (StarLineBlock slb in geometry.StarLineBlocks)
        {
            long key = PackXZ(slb.Position.X, slb.Position.Z);
            slbLookup[key] = slb;
        }

        Block? chiseledBlock = sapi.World.GetBlock(new AssetLocation("game", "chiseledblock"));

        if (chiseledBlock == null)
        {
            sapi.Logger.Error("[RenteVo] AltarTransformer: could not resolve game:chiseledblock. Staggered transformation aborted.");
            // The callback still runs on failure, with 0, so the caller is never left waiting.
            onComplete(0);
            return;
        }

        int chiseledBlockId = chiseledBlock.BlockId;
        IBlockAccessor accessor = sapi.World.BlockAccessor;

        List<TransformJob> jobs = new List<TransformJob>(geometry.AllAltarPositions.Count);
        foreach (BlockPos altarPos in geometry.AllAltarPositions)
        {
            // Sand ids are read for every position when the call is made, not when each job runs,
            // so changes made during the stagger are not seen.
            int sandBlockId = accessor.GetBlock(altarPos)?.BlockId ?? 0;
            long key = PackXZ(altarPos.X, altarPos.Z);
            slbLookup.TryGetValue(key, out StarLineBlock? slbData);

            jobs.Add(new TransformJob
            {
                Pos = altarPos.Copy(),
                SandBlockId = sandBlockId,
                ChiseledBlockId = chiseledBlockId,
                IsStarLine = slbLookup.ContainsKey(key),
                SlbData = slbData,
                DiasPos = diasPos
            });
        }

        // Innermost-first: sort by squared horizontal distance from DIAS centre.
        int cx = geometry.Center.X;
        int cz = geometry.Center.Z;
        // Squared distance keeps the comparison in integers; List.Sort is unstable, so cells at
        // equal distance run in no fixed order.
        jobs.Sort((a, b) =>
        {
            int dxA = a.Pos.X - cx, dzA = a.Pos.Z - cz;
            int dxB = b.Pos.X - cx, dzB = b.Pos.Z - cz;
            int dA = dxA * dxA + dzA * dzA;
            int dB = dxB * dxB + dzB * dzB;
            return dA.CompareTo(dB);
        });

        StaggeredTransformState state = new StaggeredTransformState
        {
            Sapi = sapi,
            Jobs = jobs,
            StarLineLookup = slbLookup,
            OnComplete = onComplete,
            CursorIndex = 0,
            TransformedCount = 0,
            StarLineSoundCounter = 0
        };

        // At 3 blocks per 80 ms tick a 225-cell floor needs 75 ticks, about 6 seconds. The
        // listener holds the only reference to state until it unregisters itself.
        state.TickListenerId = sapi.Event.RegisterGameTickListener(
            (Action<float>)(_ => OnStaggeredTick(state)),
            StaggerTickMs,
            0);

        sapi.Logger.Event(
            "[RenteVo] Staggered altar transformation started at center {0}. {1} blocks queued, {2} star-line.",
            geometry.Center, jobs.Count, slbLookup.Count);
    }

    private const int BlocksPerTick = 3;
    private const int StaggerTickMs = 80;

    private static readonly AssetLocation ChiselSound = new AssetLocation("game", "sounds/block/chop");

    private static void OnStaggeredTick(StaggeredTransformState state)
    {
        IServerWorldAccessor world = state.Sapi.World;
        IBlockAccessor accessor = world.BlockAccessor;
        int processed = 0;

        // Caps the work per tick at BlocksPerTick while jobs remain, so the final tick may place
        // fewer.
        while (processed < BlocksPerTick && state.CursorIndex < state.Jobs.Count)
        {
            TransformJob job = state.Jobs[state.CursorIndex];
            state.CursorIndex++;

            if (job.IsStarLine)
            {
                // The IsStarLine flag came from ContainsKey on the same lookup that set SlbData,
                // so the value is non-null here.
                TransformStarLineBlock(
                    world, accessor,
                    job.Pos, job.ChiseledBlockId, job.SandBlockId,
                    job.SlbData!, job.DiasPos);

                // Play chiseling sound on the first block and every 2nd star-line block.
                if (state.StarLineSoundCounter % 2 == 0)
                {
                    world.PlaySoundAt(
                        ChiselSound,
                        job.Pos.X + 0.5,
                        job.Pos.Y + 0.5,
                        job.Pos.Z + 0.5,
                        null, true, 32f, 1f);
                }
                state.StarLineSoundCounter++;
            }
            else
            {
                accessor.SetBlock(job.ChiseledBlockId, job.Pos);
                InitializeSolidSandFloor(accessor, job.Pos, job.SandBlockId);
            }

            StampAltarFloorAttribute(accessor, job.Pos);
            state.TransformedCount++;
            processed++;
        }

        // Checked after the loop so an empty job list finishes on the first tick, still calling
        // OnComplete with 0.
        if (state.CursorIndex >= state.Jobs.Count)
        {
            state.Sapi.Event.UnregisterGameTickListener(state.TickListenerId);
            state.Sapi.Logger.Event(
                "[RenteVo] Staggered altar transformation complete. {0} blocks transformed ({1} star-line).",
                state.TransformedCount, state.StarLineSoundCounter);
            state.OnComplete(state.TransformedCount);
        }
    }

    /// <summary>
    /// Packs an (X, Z) coordinate pair into a single long for use as a dictionary key.
    /// Y is excluded because all altar positions are at the same ground level.
    /// </summary>
    private static long PackXZ(int x, int z)
    {
        // Casting through uint stops sign extension, so a negative z cannot overwrite the high
        // half. For example, x = 1 and z = -1 gives 0x00000001_FFFFFFFF.
        return ((long)((uint)x) << 32) | (uint)z;
    }

    /// <summary>
    /// Writes the altar-floor name "ra:altar-floor" into the BlockEntityMicroBlock's
    /// BlockName field and marks the block entity dirty.
    /// </summary>
    private static void StampAltarFloorAttribute(IBlockAccessor accessor, BlockPos pos)
    {
        BlockEntity? blockEntity = accessor.GetBlockEntity(pos);
        if (!(blockEntity is BlockEntityMicroBlock micro))
        {
            return;
        }
        micro.BlockName = "ra:altar-floor";
        // MarkDirty(true) also redraws the block for clients as well as flagging it to be saved.
        blockEntity.MarkDirty(true);
    }
}
