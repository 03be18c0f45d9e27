using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Totem.Altar
{
    /// <summary>
    /// Animated altar transformation. Two phases:
    ///
    /// Phase 1 — Solid fill. Every 50 ms up to 20 altar positions, nearest to the center
    /// first, are replaced by a chiseled block filled with solid sand voxels and tagged as
    /// altar floor. Star-line cells additionally get their chisel metadata stamped and
    /// their voxel state cached for carving.
    ///
    /// Phase 2 — Trench carving. Every 80 ms up to 8 trench voxel columns are carved two
    /// layers deep in the cached voxel state of star-line cells, the five lines advancing
    /// round-robin. Touched blocks are flushed to their BEMicro once per tick.
    /// </summary>
    public static class AltarTransformAnimation
    {
        private const int Phase1BlocksPerTick = 20;
        private const int Phase1TickMs = 50;
        private const int Phase2ColumnsPerTick = 8;
        private const int Phase2TickMs = 80;
        /// <summary>Play chisel sound every N columns carved.</summary>
        private const int SoundEveryNColumns = 8;

        private static readonly AssetLocation ChiselSound1 = new("game", "sounds/player/knap1");
        private static readonly AssetLocation ChiselSound2 = new("game", "sounds/player/knap2");

        private enum AnimPhase { PlacingSolid, Carving, Restoring }

        private class AnimState
        {
            public ICoreServerAPI Sapi;
            public BlockPos DiasPos;
            public List<PlaceJob> Phase1Jobs;
            public List<CarveStep> CarveSteps;
            public Dictionary<long, StarLineBlock> StarLineLookup;
            public Action<int> OnComplete;

            public AnimPhase Phase;
            public long TickListenerId;
            public int Phase1Cursor;
            public int Phase2Cursor;
            public int TotalTransformed;
            public int ColumnsSinceSound;

            /// <summary>
            /// Per-block voxel state. Carves mutate the Voxels array here and are flushed
            /// to the BEMicro once per tick for every block touched in that tick.
            /// </summary>
            public Dictionary<long, BlockVoxelState> BlockVoxels;
        }

        private class BlockVoxelState
        {
            public BoolArray16x16x16 Voxels;
            public byte[,,] Materials;
            public int SandBlockId;
            /// <summary>The BEMicro instance, cached so we don't re-resolve it every tick.</summary>
            public BlockEntityMicroBlock BeMicro;
        }

        private struct CarveStep
        {
            public long BlockKey;   // packed XZ
            public BlockPos Pos;    // for sound position
            public int VoxelX;      // 0-15
            public int VoxelZ;      // 0-15
        }

        private struct PlaceJob
        {
            public BlockPos Pos;
            public int SandBlockId;
            public int ChiseledBlockId;
            public bool IsStarLine;
            public StarLineBlock SlbData; // non-null only when IsStarLine
            public BlockPos DiasPos;      // altar center, for BEDias tagging
        }

        // ================================================================
        // Public entry point (forward transform)
        // ================================================================

        /// <summary>
        /// Start the animated transformation. Calls <paramref name="onComplete"/> when done
        /// with the total number of blocks transformed.
        /// </summary>
        public static void Start(
            ICoreServerAPI sapi,
            PentagramGeometry geometry,
            BlockPos diasPos,
            Action<int> onComplete)
        {
            var chiseledBlock = sapi.World.GetBlock(new AssetLocation("game", "chiseledblock"));
            // With no chiseled block the callback still runs with 0, so the caller always hears
            // back exactly once.
            if (chiseledBlock == null)
            {
                sapi.Logger.Error("[RenteVo] AltarTransformAnimation: could not resolve game:chiseledblock. Animation aborted.");
                // Returns before any listener is registered, so nothing is left to clean up.
                onComplete(0);
                return;
            }
            int chiseledId = chiseledBlock.BlockId;

            var starLineLookup = new Dictionary<long, StarLineBlock>();
            foreach (var slb in geometry.StarLineBlocks)
            {
                long key = PackXZ(slb.Position.X, slb.Position.Z);
                starLineLookup[key] = slb;
            }

            var accessor = sapi.World.BlockAccessor;
            var phase1Jobs = new List<PlaceJob>(geometry.AllAltarPositions.Count);

            foreach (var pos in geometry.AllAltarPositions)
            {
                // A missing block gives id 0; that id is then used as the only material of the
                // chiseled block.
                int originalSandId = accessor.GetBlock(pos)?.BlockId ?? 0;
                long key = PackXZ(pos.X, pos.Z);
                bool isStarLine = starLineLookup.ContainsKey(key);
                // A miss leaves slb null, which matches IsStarLine being false.
                starLineLookup.TryGetValue(key, out StarLineBlock? slb);

                phase1Jobs.Add(new PlaceJob
                {
                    Pos = pos.Copy(),
                    SandBlockId = originalSandId,
                    ChiseledBlockId = chiseledId,
                    IsStarLine = isStarLine,
                    SlbData = slb,
                    DiasPos = diasPos
                });
            }

            int cx = geometry.Center.X, cz = geometry.Center.Z;
            // Sorting by squared distance keeps exact integer ordering without a square root. Ties
            // keep no fixed order, because List.Sort is not stable.
            phase1Jobs.Sort((a, b) =>
            {
                int da = (a.Pos.X - cx) * (a.Pos.X - cx) + (a.Pos.Z - cz) * (a.Pos.Z - cz);
                int db = (b.Pos.X - cx) * (b.Pos.X - cx) + (b.Pos.Z - cz) * (b.Pos.Z - cz);
                return da.CompareTo(db);
            });

            var carveSteps = BuildCarveSteps(geometry, starLineLookup, phase1Jobs);

            var state = new AnimState
            {
                Sapi = sapi,
                DiasPos = diasPos,
                Phase1Jobs = phase1Jobs,
                CarveSteps = carveSteps,
                StarLineLookup = starLineLookup,
                OnComplete = onComplete,
                Phase = AnimPhase.PlacingSolid,
                Phase1Cursor = 0,
                Phase2Cursor = 0,
                TotalTransformed = 0,
                ColumnsSinceSound = 0,
                BlockVoxels = new()
            };

            state.TickListenerId = sapi.Event.RegisterGameTickListener(
                (dt) => OnTick(state), Phase1TickMs);

            sapi.Logger.Event(
                "[RenteVo] Animated altar transformation started at center {0}. {1} blocks, {2} star-line, {3} carve steps.",
                geometry.Center, phase1Jobs.Count, starLineLookup.Count, carveSteps.Count);
        }

        // ================================================================
        // Carve-step building (shared between forward and reverse)
        // ================================================================

        private static List<CarveStep> BuildCarveSteps(
            PentagramGeometry geometry,
            Dictionary<long, StarLineBlock> starLineLookup,
            List<PlaceJob> phase1Jobs)
        {
            // 5-way round-robin by line index, sorted by distance from corresponding vertex.
            var byLine = new List<List<StarLineBlock>>();
            for (int i = 0; i < 5; i++)
                byLine.Add(new List<StarLineBlock>());
            foreach (var slb in geometry.StarLineBlocks)
                byLine[slb.LineIndex].Add(slb);

            for (int lineIdx = 0; lineIdx < 5; lineIdx++)
            {
                var vertex = geometry.Vertices[lineIdx];
                // Each line is carved outward from its own vertex, Vertices[lineIdx], so Vertices
                // must hold at least five entries and every LineIndex must lie in 0..4 or indexing
                // throws.
                byLine[lineIdx].Sort((a, b) =>
                {
                    int da = (a.Position.X - vertex.X) * (a.Position.X - vertex.X)
                           + (a.Position.Z - vertex.Z) * (a.Position.Z - vertex.Z);
                    int db = (b.Position.X - vertex.X) * (b.Position.X - vertex.X)
                           + (b.Position.Z - vertex.Z) * (b.Position.Z - vertex.Z);
                    return da.CompareTo(db);
                });
            }

            var perLineSteps = new List<List<CarveStep>>();
            for (int lineIdx = 0; lineIdx < 5; lineIdx++)
            {
                var steps = new List<CarveStep>();
                foreach (var slb in byLine[lineIdx])
                {
                    var columns = ComputeTrenchColumns(slb.LineAngle, slb.TrenchOffsetVoxels);

                    if (slb.IsIntersection)
                    {
                        var cols2 = ComputeTrenchColumns(slb.SecondLineAngle, slb.SecondTrenchOffsetVoxels);
                        columns.AddRange(cols2);
                    }

                    double cosA = Math.Cos(slb.LineAngle);
                    double sinA = Math.Sin(slb.LineAngle);
                    // Orders each block's columns by their projection onto the line direction, so
                    // carving sweeps along the line instead of row by row. For an intersection the
                    // second line's columns are sorted on the first line's axis too, and a column
                    // on both lines appears twice; clearing or setting it twice has the same
                    // result.
                    columns.Sort((a, b) =>
                    {
                        double proj_a = a.vx * cosA + a.vz * sinA;
                        double proj_b = b.vx * cosA + b.vz * sinA;
                        return proj_a.CompareTo(proj_b);
                    });

                    long blockKey = PackXZ(slb.Position.X, slb.Position.Z);
                    foreach (var (vx, vz) in columns)
                    {
                        steps.Add(new CarveStep
                        {
                            BlockKey = blockKey,
                            Pos = slb.Position,
                            VoxelX = vx,
                            VoxelZ = vz
                        });
                    }
                }
                perLineSteps.Add(steps);
            }

            var merged = new List<CarveStep>();
            int maxSteps = 0;
            foreach (var steps in perLineSteps)
                if (steps.Count > maxSteps) maxSteps = steps.Count;

            // Interleaves the five lines one step at a time: round r takes step r from line 0,
            // then 1 through 4. Shorter lines simply drop out once used up, so all five trenches
            // grow together and the longest one finishes last.
            for (int round = 0; round < maxSteps; round++)
            {
                for (int lineIdx = 0; lineIdx < 5; lineIdx++)
                {
                    if (round < perLineSteps[lineIdx].Count)
                        merged.Add(perLineSteps[lineIdx][round]);
                }
            }

            return merged;
        }

        private static List<(int vx, int vz)> ComputeTrenchColumns(float lineAngle, float trenchOffsetVoxels)
        {
            double cosA = Math.Cos(lineAngle);
            double sinA = Math.Sin(lineAngle);
            // A half-width of 1 voxel takes every centre within one unit of the line, giving a
            // trench about two voxels wide.
            double halfWidth = 1.0;

            var columns = new List<(int, int)>();
            for (int vx = 0; vx < 16; vx++)
            {
                for (int vz = 0; vz < 16; vz++)
                {
                    double px = vx + 0.5;
                    double pz = vz + 0.5;
                    // Signed perpendicular distance of the voxel centre from a line through the
                    // block at lineAngle, shifted by trenchOffsetVoxels. Example: angle 0 and
                    // offset -8 give |pz - 8|, so rows vz 7 and 8 (centres 7.5 and 8.5) pass and
                    // the trench is two voxels wide along X.
                    double dist = Math.Abs(-px * sinA + pz * cosA + trenchOffsetVoxels);
                    if (dist <= halfWidth)
                        columns.Add((vx, vz));
                }
            }
            return columns;
        }

        // ================================================================
        // Tick router + Phases 1/2 (forward)
        // ================================================================

        private static void OnTick(AnimState state)
        {
            switch (state.Phase)
            {
                case AnimPhase.PlacingSolid:
                    OnTickPhase1(state);
                    break;
                case AnimPhase.Carving:
                    OnTickPhase2(state);
                    break;
                case AnimPhase.Restoring:
                    OnTickRestore(state);
                    break;
            }
        }

        private static void OnTickPhase1(AnimState state)
        {
            var world = state.Sapi.World;
            var accessor = world.BlockAccessor;

            for (int i = 0; i < Phase1BlocksPerTick && state.Phase1Cursor < state.Phase1Jobs.Count; i++)
            {
                var job = state.Phase1Jobs[state.Phase1Cursor];
                state.Phase1Cursor++;

                // SetBlock must come first so the chiseled block entity exists before it is filled
                // and tagged.
                accessor.SetBlock(job.ChiseledBlockId, job.Pos);

                // Initialize solid sand from the start — player never sees empty interior.
                InitializeSolidSandFloor(accessor, job.Pos, job.SandBlockId);
                StampAltarFloorAttribute(accessor, job.Pos);

                if (job.IsStarLine)
                {
                    StarLineChiseler.StampMetadata(world, job.Pos, job.SlbData.LineAngle,
                        job.SlbData.IsIntersection, job.SlbData.LineIndex, job.DiasPos);

                    long key = PackXZ(job.Pos.X, job.Pos.Z);
                    // The voxel cache starts as a solid fill, matching what
                    // InitializeSolidSandFloor just wrote. The carving phase edits this copy and
                    // never reads the block entity back.
                    if (accessor.GetBlockEntity(job.Pos) is BlockEntityMicroBlock beMicro)
                    {
                        var voxels = new BoolArray16x16x16();
                        StarLineChiseler.FillSolid(voxels);
                        state.BlockVoxels[key] = new BlockVoxelState
                        {
                            Voxels = voxels,
                            Materials = new byte[16, 16, 16],
                            SandBlockId = job.SandBlockId,
                            BeMicro = beMicro
                        };
                    }
                }

                state.TotalTransformed++;
            }

            if (state.Phase1Cursor >= state.Phase1Jobs.Count)
            {
                state.Sapi.Logger.Event(
                    "[RenteVo] Phase 1 complete: {0} solid sand blocks placed. Starting Phase 2 (trench carving).",
                    state.TotalTransformed);

                // Tick listeners have a fixed interval, so moving from 50 ms to 80 ms means
                // removing this listener and registering a new one. The Phase switch makes sure
                // the next tick runs the carving code.
                state.Sapi.Event.UnregisterGameTickListener(state.TickListenerId);
                state.Phase = AnimPhase.Carving;
                state.TickListenerId = state.Sapi.Event.RegisterGameTickListener(
                    (dt) => OnTick(state), Phase2TickMs);
            }
        }

        private static void OnTickPhase2(AnimState state)
        {
            var world = state.Sapi.World;

            // Track which blocks had columns carved this tick so we can flush once at the end.
            var touchedBlocks = new HashSet<long>();

            for (int i = 0; i < Phase2ColumnsPerTick && state.Phase2Cursor < state.CarveSteps.Count; i++)
            {
                var step = state.CarveSteps[state.Phase2Cursor];
                state.Phase2Cursor++;

                // Star-line cells whose microblock was not found in Phase 1 have no cached state,
                // so their steps are consumed but carve nothing. They still use up one of the
                // eight slots this tick.
                if (!state.BlockVoxels.TryGetValue(step.BlockKey, out var bvState) || bvState == null)
                    continue;

                // Carve 2 voxel-layers deep (Y=15 and Y=14) for this column.
                for (int y = 0; y < 2; y++)
                {
                    // Clears the top two layers of the column, Y=15 and Y=14.
                    int voxelY = 15 - y;
                    bvState.Voxels[step.VoxelX, voxelY, step.VoxelZ] = false;
                }

                touchedBlocks.Add(step.BlockKey);

                // The counter lives in the animation state, so it carries across ticks; a sound
                // plays on every eighth carved column, not once per tick.
                state.ColumnsSinceSound++;
                if (state.ColumnsSinceSound >= SoundEveryNColumns)
                {
                    state.ColumnsSinceSound = 0;
                    // Next(2) yields 0 or 1, so each of the two sounds is picked with even chance.
                    var snd = world.Rand.Next(2) > 0 ? ChiselSound1 : ChiselSound2;
                    world.PlaySoundAt(snd, step.Pos.X + 0.5, step.Pos.Y + 0.5, step.Pos.Z + 0.5,
                        range: 12f, volume: 1f);
                }
            }

            // Flush all touched blocks once per tick — a single mesh rebuild per block per
            // tick regardless of how many columns were carved.
            foreach (var key in touchedBlocks)
            {
                if (!state.BlockVoxels.TryGetValue(key, out var bvState) || bvState == null)
                    continue;
                // BlockIds is reset before SetData, so the chiseled block keeps the original sand
                // block as its only material.
                bvState.BeMicro.BlockIds = new[] { bvState.SandBlockId };
                bvState.BeMicro.SetData(bvState.Voxels, bvState.Materials);
            }

            if (state.Phase2Cursor >= state.CarveSteps.Count)
            {
                state.Sapi.Event.UnregisterGameTickListener(state.TickListenerId);

                state.Sapi.Logger.Event(
                    "[RenteVo] Phase 2 complete: {0} carve steps executed. Animation finished.",
                    state.CarveSteps.Count);

                // The cache is emptied before the callback runs, so late ticks or the callback
                // itself find no voxel state left to flush.
                state.BlockVoxels.Clear();
                state.OnComplete(state.TotalTransformed);
            }
        }

        /// <summary>
        /// X goes in the high 32 bits and Z in the low 32 bits as unsigned values, so negative
        /// coordinates keep distinct keys. Y is dropped, so two altar cells at the same XZ but
        /// different heights share one key and the later one overwrites the earlier in every
        /// lookup.
        /// </summary>
        private static long PackXZ(int x, int z) => ((long)(uint)x << 32) | (uint)z;

        /// <summary>
        /// Replace the voxel data on a BlockEntityMicroBlock with all-solid voxels.
        /// The result is visually identical to a solid FullBlock but now has a mutable BE
        /// layer for trench-carving.
        /// </summary>
        private static void InitializeSolidSandFloor(IBlockAccessor accessor, BlockPos pos, int sandBlockId)
        {
            if (accessor.GetBlockEntity(pos) is not BlockEntityMicroBlock be) return;

            be.BlockIds = new[] { sandBlockId };

            var voxels = new BoolArray16x16x16();
            var materials = new byte[16, 16, 16];
            // Mark every voxel as solid. BoolArray16x16x16 defaults to false (0),
            // so we explicitly set all entries to true.
            for (int x = 0; x < 16; x++)
                for (int y = 0; y < 16; y++)
                    for (int z = 0; z < 16; z++)
                        voxels[x, y, z] = true;

            be.SetData(voxels, materials);

            if (be is BlockEntityChisel beChisel)
            {
                // 4096 is 16×16×16, the full voxel count of one solid block.
                beChisel.AvailMaterialQuantities = new ushort[] { 4096 };
            }
        }

        /// <summary>
        /// Stamp the altar-floor name on the BEMicro and mark it dirty so the change is
        /// saved and redrawn on the client. Does nothing if no BEMicro exists at
        /// <paramref name="pos"/>.
        /// </summary>
        private static void StampAltarFloorAttribute(IBlockAccessor accessor, BlockPos pos)
        {
            var be = accessor.GetBlockEntity(pos);
            if (be is not BlockEntityMicroBlock beMicro) return;
            beMicro.BlockName = "ra:altar-floor";
            be.MarkDirty(redrawOnClient: true);
        }

        // ================================================================
        // Phase 3 — Reverse transformation (called from Dias consecration)
        // ================================================================

        /// <summary>
        /// Animated reverse: refill trench voxels in the reverse order of the forward
        /// carve, setting each bit instead of clearing it. Runs via OnTickRestore with
        /// Phase = Restoring.
        /// </summary>
        public static void StartReverse(
            ICoreServerAPI sapi,
            PentagramGeometry geometry,
            Action onComplete)
        {
            var starLineLookup = new Dictionary<long, StarLineBlock>();
            foreach (var slb in geometry.StarLineBlocks)
            {
                long key = PackXZ(slb.Position.X, slb.Position.Z);
                starLineLookup[key] = slb;
            }

            // Capture the current voxels, materials and block ids of every star-line cell.
            var accessor = sapi.World.BlockAccessor;
            var blockVoxels = new Dictionary<long, BlockVoxelState>();
            foreach (var slb in geometry.StarLineBlocks)
            {
                // Star-line cells that no longer hold a microblock are skipped; their steps later
                // find no entry in BlockVoxels and are passed over without sound reset.
                if (accessor.GetBlockEntity(slb.Position) is not BlockEntityMicroBlock beMicro) continue;

                long key = PackXZ(slb.Position.X, slb.Position.Z);
                // Reads back the block's current voxels instead of assuming a solid fill, so any
                // change a player made outside the trench is kept; only the trench bits are set
                // again.
                beMicro.ConvertToVoxels(out BoolArray16x16x16 voxels, out byte[,,] materials);
                // An empty or null BlockIds gives 0 as the material id, and that id is written
                // back on every flush.
                int sandBlockId = beMicro.BlockIds is { Length: > 0 } ? beMicro.BlockIds[0] : 0;
                blockVoxels[key] = new BlockVoxelState
                {
                    Voxels = voxels,
                    Materials = materials,
                    SandBlockId = sandBlockId,
                    BeMicro = beMicro
                };
            }

            // The reverse builds the same steps from the same geometry and then plays them
            // backwards. The phase1Jobs argument is not read by BuildCarveSteps, so an empty list
            // is enough.
            var carveSteps = BuildCarveSteps(geometry, starLineLookup, new List<PlaceJob>());

            // Reverse so the player sees the inverse of the forward animation.
            var reversedSteps = new List<CarveStep>();
            // The restore order is the exact reverse of the carve order, so the last column carved
            // is the first one filled.
            for (int i = carveSteps.Count - 1; i >= 0; i--)
                reversedSteps.Add(carveSteps[i]);

            var state = new AnimState
            {
                Sapi = sapi,
                DiasPos = geometry.Center,
                Phase1Jobs = new List<PlaceJob>(),
                CarveSteps = reversedSteps,
                StarLineLookup = starLineLookup,
                OnComplete = (_) => onComplete(),
                Phase = AnimPhase.Restoring,
                Phase1Cursor = 0,
                Phase2Cursor = 0,
                TotalTransformed = 0,
                ColumnsSinceSound = 0,
                BlockVoxels = blockVoxels
            };

            state.TickListenerId = sapi.Event.RegisterGameTickListener(
                (dt) => OnTick(state), Phase2TickMs);

            sapi.Logger.Event(
                "[RenteVo] Reverse altar animation started at center {0}. {1} restore steps.",
                geometry.Center, reversedSteps.Count);
        }

        /// <summary>
        /// Tick body for the reverse animation. Same batching and chisel sounds as
        /// OnTickPhase2 but sets bits instead of clearing them.
        /// </summary>
        private static void OnTickRestore(AnimState state)
        {
            var world = state.Sapi.World;
            var touchedBlocks = new HashSet<long>();

            for (int i = 0; i < Phase2ColumnsPerTick && state.Phase2Cursor < state.CarveSteps.Count; i++)
            {
                var step = state.CarveSteps[state.Phase2Cursor];
                state.Phase2Cursor++;

                if (!state.BlockVoxels.TryGetValue(step.BlockKey, out var bvState) || bvState == null)
                    continue;

                // Set exactly the bits the forward path cleared.
                for (int y = 0; y < 2; y++)
                {
                    int voxelY = 15 - y;
                    bvState.Voxels[step.VoxelX, voxelY, step.VoxelZ] = true;
                }

                touchedBlocks.Add(step.BlockKey);
                state.ColumnsSinceSound++;
                if (state.ColumnsSinceSound >= SoundEveryNColumns)
                {
                    state.ColumnsSinceSound = 0;
                    var snd = world.Rand.Next(2) > 0 ? ChiselSound1 : ChiselSound2;
                    world.PlaySoundAt(snd, step.Pos.X + 0.5, step.Pos.Y + 0.5, step.Pos.Z + 0.5,
                        range: 12f, volume: 1f);
                }
            }

            // Flush all touched blocks once per tick (single mesh rebuild per block per tick).
            foreach (var key in touchedBlocks)
            {
                if (!state.BlockVoxels.TryGetValue(key, out var bvState) || bvState == null)
                    continue;
                bvState.BeMicro.BlockIds = new[] { bvState.SandBlockId };
                bvState.BeMicro.SetData(bvState.Voxels, bvState.Materials);
            }

            if (state.Phase2Cursor >= state.CarveSteps.Count)
            {
                state.Sapi.Event.UnregisterGameTickListener(state.TickListenerId);
                state.Sapi.Logger.Event(
                    "[RenteVo] Reverse animation complete: {0} restore steps executed. Pentagram erased.",
                    state.CarveSteps.Count);

                state.BlockVoxels.Clear();
                // TotalTransformed stays 0 in the reverse run, and the wrapper drops it anyway.
                state.OnComplete(state.TotalTransformed);
            }
        }
    }
}
