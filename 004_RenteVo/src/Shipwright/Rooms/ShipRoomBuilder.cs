using System;
using System.Collections.Generic;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Rooms;

/// <summary>
/// Builds the per-ship <see cref="Room"/> instances and the per-cell room
/// lookup for a ship's mini-dimension.
///
/// <para>Inputs:
/// <list type="bullet">
///   <item><see cref="HullSurfaceResult.SolidCells"/> — shell block cells.</item>
///   <item>Hull world bounds (<c>hullBounds</c>) — the expanded footprint,
///         already including the +1 outer ring.</item>
/// </list>
/// Interior cells = those inside the hull bounds but not in
/// <c>SolidCells</c>; flood-fill via 6-neighbour BFS labels connected
/// components. Each component → one <see cref="Room"/>:
/// <list type="bullet">
///   <item><c>PosInRoom</c> bitmap covering the component's bounding box.</item>
///   <item><c>ExitCount</c> = 0 for interior rooms. Every component that
///         touches the hull boundary belongs to the single outdoor room,
///         which uses <c>ExitCount = 10</c>.</item>
///   <item><c>SkylightCount</c> / <c>NonSkylightCount</c> — one count per
///         (x, z) column, split by the sunlight level at the column's top
///         cell.</item>
///   <item><c>CoolingWallCount</c> / <c>NonCoolingWallCount</c> from
///         <see cref="Block.GetRetention"/> queries against the
///         <see cref="IMiniDimension"/> for adjacent solid cells.</item>
///   <item><c>IsSmallRoom</c> from the component's bounding box spans.</item>
/// </list>
/// </para>
/// </summary>
public static class ShipRoomBuilder
{
    /// <summary>
    /// Cardinal offsets used for both the in-room BFS and the per-face
    /// retention queries. Pairs a direction <-> facing for GetRetention.
    /// </summary>
    private static readonly (int dx, int dy, int dz, BlockFacing face)[] Neighbors =
    {
        (-1, 0, 0, BlockFacing.WEST),
        ( 1, 0, 0, BlockFacing.EAST),
        ( 0, 0,-1, BlockFacing.NORTH),
        ( 0, 0, 1, BlockFacing.SOUTH),
        ( 0,-1, 0, BlockFacing.DOWN),
        ( 0, 1, 0, BlockFacing.UP),
    };

    /// <summary>
    /// Run diagnostic counters per <see cref="BuildAll"/> invocation (reset
    /// at the top of the call) for the ceiling-hole ROOM-EDGE rule —
    /// Gate-3 fire/no-fire frequencies, per-rejection categories.
    /// </summary>
    /// <remarks>
    /// Diagnostic only — no runtime impact. Counters preserve their values
    /// after <see cref="BuildAll"/> returns so the caller can format and log
    /// after the fact.
    /// </remarks>
    public static int DiagPushesEvaluated;
    public static int DiagGate1FailedCount;       // Gate 1 let the push through (head space solid or bbox edge)
    public static int DiagGate2FiredCount;        // Gate 2 fired (ladder / trapdoor / door)
    public static int DiagGate3FiredCount;        // Gate 3 fired AND suppressed
    public static int DiagGate3NotFiredCount;     // Gate 3 evaluated but did NOT suppress
    public static int DiagGate3RejectedHoleHitCap;       // flood-fill hit MaxDoorClusterSize before terminating
    public static int DiagGate3RejectedBboxTooBig;       // hole bbox exceeds 6x3 envelope
    public static int DiagGate3RejectedNoExtension;      // entire lower flood already within hole footprint
    /// <summary>Up to 30 sample fire descriptions, A/B debugging aid.</summary>
    public static readonly List<string> DiagFireDescriptions = new();
    /// <summary>Up to 30 sample rejects in the y>=10 / interior bucket. Distinct from
    /// fires so it is visible WHY high-Y holes failed to qualify.</summary>
    public static readonly List<string> DiagHighYRejectDescriptions = new();

    /// <summary>Reset diagnostic counters before each BuildAll run.</summary>
    private static void ResetDiagnosticCounters()
    {
        DiagPushesEvaluated = 0;
        DiagGate1FailedCount = 0;
        DiagGate2FiredCount = 0;
        DiagGate3FiredCount = 0;
        DiagGate3NotFiredCount = 0;
        DiagGate3RejectedHoleHitCap = 0;
        DiagGate3RejectedBboxTooBig = 0;
        DiagGate3RejectedNoExtension = 0;
        DiagFireDescriptions.Clear();
        DiagHighYRejectDescriptions.Clear();
        DiagBboxRejectDescriptions.Clear();
    }

    /// <summary>
    /// Entry point. Returns the ship's room list, the per-cell index, and
    /// the canonical outdoor room (or null if no cell qualifies as outdoor).
    ///
    /// <para><b>Block-aware retention.</b> Caller passes a
    /// <see cref="IMiniDimension"/> so cooling-wall counts are queried from
    /// the actual ship blueprint, not hardcoded from a shell-block id.</para>
    ///
    /// <para><b>Ceiling-hole ROOM-EDGE rule.</b> Optional
    /// <paramref name="isLadderOrStair"/> and <paramref name="isTrapdoorOrDoor"/>
    /// predicates let the caller plumb block-aware adjacency checks. When a
    /// dimension is given and a predicate is null, a default predicate
    /// reading that dimension is used. When both are null, the door-
    /// shaped-hole detector still runs (it is purely geometric); when one
    /// or both are provided, Gate 2 short-circuits obvious cases before
    /// running the per-hole flood-fills (which are the dominant cost).</para>
    /// </summary>
    /// <param name="surface">Hull surface from <c>HullSurfaceIntegrator</c>.</param>
    /// <param name="hullBounds">Expanded hull bounds (with the +1 outer ring).</param>
    /// <param name="subDimensionId">
    /// Sub-dimension slot — determines the origin of the ship inside the
    /// mini-dimension.
    /// </param>
    /// <param name="dim">Mini-dimension snapshot to query for retention, light and block checks.</param>
    /// <param name="isLadderOrStair">
    /// Optional block predicate for Gate 2 (ladder/stair).
    /// </param>
    /// <param name="isTrapdoorOrDoor">
    /// Optional block predicate for Gate 2 (trapdoor/door). Same
    /// optional/null semantics as <paramref name="isLadderOrStair"/>.
    /// </param>
    public static ShipRooms BuildAll(
        HullSurfaceResult surface,
        Cuboidi hullBounds,
        int subDimensionId,
        IMiniDimension? dim = null,
        Func<int, int, int, bool>? isLadderOrStair = null,
        Func<int, int, int, bool>? isTrapdoorOrDoor = null)
    {
        // Counters are reset before the early returns, so values from an earlier run never survive
        // into a call that returns ShipRooms.Empty.
        ResetDiagnosticCounters();
        if (surface == null) return ShipRooms.Empty;
        if (hullBounds == null || hullBounds.SizeX <= 0 || hullBounds.SizeY <= 0 || hullBounds.SizeZ <= 0)
            return ShipRooms.Empty;

        // A null SolidCells set is treated as empty, so every cell inside the bounds is air and
        // everything floods into one edge-touching outdoor component.
        IReadOnlySet<long> shell = surface.SolidCells ?? new HashSet<long>();

        // Self-wire optional adjacency predicates from the dim when the
        // caller hasn't plumbed their own.
        int subCol = subDimensionId % 4096;
        // Worked example: subDimensionId 4097 gives subCol 1 and subRow 1, so originX = 8192 +
        // 16384 = 24576, originY = 8192 and originZ = 24576.
        int subRow = subDimensionId / 4096;
        int originX = 8192 + subCol * 16384;
        int originY = 8192;
        int originZ = 8192 + subRow * 16384;
        if (dim != null)
        {
            // The lambdas capture dim and the origin, so these predicates take hull-local
            // coordinates and translate them to mini-dimension coordinates on every call.
            isLadderOrStair ??= (lx, ly, lz) => DefaultIsLadderOrStair(lx, ly, lz, dim, originX, originY, originZ);
            isTrapdoorOrDoor ??= (lx, ly, lz) => DefaultIsTrapdoorOrDoor(lx, ly, lz, dim, originX, originY, originZ);
        }

        // Flood-fill labels — each cell records the room component it
        // belongs to.
        var flood = new Dictionary<long, int>();
        var components = new List<List<long>>();
        var componentBounds = new List<(int minX, int minY, int minZ, int maxX, int maxY, int maxZ)>();
        var componentTouchesEdge = new List<bool>();
        var clusterCache = new Dictionary<long, FloodCluster>();
        // FloodCluster does not override equality, so this key matches only the same cached
        // cluster instances, not clusters with equal contents.
        var extensionResultCache = new Dictionary<(FloodCluster hole, FloodCluster claimed), bool>();

        Queue<long> queue = new();

        int xmin = hullBounds.MinX;
        int ymin = hullBounds.MinY;
        int zmin = hullBounds.MinZ;
        int xmax = hullBounds.MaxX; // exclusive
        int ymax = hullBounds.MaxY; // exclusive
        int zmax = hullBounds.MaxZ; // exclusive
        // Inclusive maxima for the edge test (BFS reaches into xmax-1 etc.).
        int xmaxIn = xmax - 1;
        int ymaxIn = ymax - 1;
        int zmaxIn = zmax - 1;

        // Scanning y outermost seeds each component at its lowest layer first, so BFS mostly
        // climbs through ceiling holes with dy = +1 pushes, which is the only direction the
        // ROOM-EDGE check inspects.
        for (int y = ymin; y < ymax; y++)
        for (int z = zmin; z < zmax; z++)
        for (int x = xmin; x < xmax; x++)
        {
            long key = HullSurfaceIntegrator.PackKey(x, y, z);
            if (shell.Contains(key)) continue;
            // Cells held back by the ceiling-hole rule stay unclaimed and can seed their own
            // component here when the scan reaches them.
            if (flood.ContainsKey(key)) continue; // already claimed

            // New component — BFS across air cells. The ceiling-hole
            // suppression branch keeps a cell out of the component when
            // the ROOM-EDGE rule triggers.
            int compId = components.Count;
            var cells = new List<long>();
            bool touchesEdge = false;
            int minCx = x, minCy = y, minCz = z, maxCx = x, maxCy = y, maxCz = z;

            queue.Clear();
            queue.Enqueue(key);
            // Cells are labelled when they are enqueued, not when they are dequeued, so no cell
            // can be queued twice.
            flood[key] = compId;

            while (queue.Count > 0)
            {
                long cur = queue.Dequeue();
                HullSurfaceIntegrator.UnpackKey(cur, out int cx, out int cy, out int cz);
                cells.Add(cur);

                // The else-if is enough because every extent starts at the seed cell, so one cell
                // can only widen one side of each axis.
                if (cx < minCx) minCx = cx; else if (cx > maxCx) maxCx = cx;
                if (cy < minCy) minCy = cy; else if (cy > maxCy) maxCy = cy;
                if (cz < minCz) minCz = cz; else if (cz > maxCz) maxCz = cz;

                // The edge test uses the inclusive maxima. A component counts as outdoor when any
                // of its cells lies on the outermost layer of the bounds, which is the +1 outer
                // ring.
                if (cx == xmin || cx == xmaxIn || cy == ymin || cy == ymaxIn || cz == zmin || cz == zmaxIn)
                {
                    touchesEdge = true;
                }

                foreach (var (dx, dy, dz, _) in Neighbors)
                {
                    int nx = cx + dx, ny = cy + dy, nz = cz + dz;
                    if (nx < xmin || nx >= xmax) continue;
                    if (ny < ymin || ny >= ymax) continue;
                    if (nz < zmin || nz >= zmax) continue;
                    long nk = HullSurfaceIntegrator.PackKey(nx, ny, nz);
                    if (shell.Contains(nk)) continue;
                    if (flood.ContainsKey(nk)) continue;

                    // ── Ceiling-hole ROOM-EDGE check (push-time branch) ──
                    // Only upward pushes (dy == +1) from the lower air cell
                    // into a hole in the ceiling are checked. When
                    // suppressed, the neighbour is left unclaimed so it can
                    // start its own component later.
                    if (dy == +1 && ShouldSuppressCeilingHole(
                            cx, cy, cz,
                            hullBounds,
                            shell,
                            isLadderOrStair, isTrapdoorOrDoor,
                            clusterCache, extensionResultCache))
                    {
                        // A suppressed neighbour is not marked, so a later push from another cell
                        // of the same component, including a sideways one, can still claim it.
                        continue;
                    }

                    flood[nk] = compId;
                    queue.Enqueue(nk);
                }
            }

            components.Add(cells);
            componentBounds.Add((minCx, minCy, minCz, maxCx, maxCy, maxCz));
            componentTouchesEdge.Add(touchesEdge);
        }

        // ── Build Room instances ─────────────────────────────────────
        var rooms = new Room[components.Count];
        var interiorList = new List<Room>();
        var outdoorCells = new List<long>();

        // Canonical outdoor collector — every cell of every component that
        // touches the hull-bounds edge belongs to the single outdoor room.
        for (int i = 0; i < components.Count; i++)
        {
            // Every edge-touching component is merged into one cell list, so separate outside
            // pockets share a single outdoor Room.
            if (componentTouchesEdge[i])
            {
                outdoorCells.AddRange(components[i]);
            }
        }

        Room? outdoor = null;
        if (outdoorCells.Count > 0)
        {
            // outdoor stays null only when no component touches the edge.
            outdoor = BuildOutdoorRoom(outdoorCells, hullBounds, originX, originY, originZ);
        }

        for (int i = 0; i < components.Count; i++)
        {
            if (componentTouchesEdge[i])
            {
                // This is never null here, because any edge component added its cells to
                // outdoorCells, and that made outdoor non-null.
                rooms[i] = outdoor!; // same instance for every edge component
                continue;
            }

            var b = componentBounds[i];
            var room = BuildIndoorRoom(
                components[i],
                b,
                shell,
                hullBounds,
                originX, originY, originZ,
                dim);
            rooms[i] = room;
            interiorList.Add(room);
        }

        // Per-cell index keyed by the packed hull cell.
        var cellToRoom = new Dictionary<long, Room>(flood.Count);
        for (int i = 0; i < components.Count; i++)
        {
            var r = rooms[i];
            if (r == null) continue;
            foreach (long k in components[i])
            {
                // Edge components map to the shared outdoor instance, so several disjoint cell
                // sets can resolve to the same Room.
                cellToRoom[k] = r;
            }
        }

        return new ShipRooms
        {
            Rooms = interiorList,
            OutdoorRoom = outdoor,
            CellToRoom = cellToRoom,
            SubDimensionId = subDimensionId,
            Bounds = hullBounds
        };
    }

    // ──────────────── Room construction helpers ──────────────── //

    private static Room BuildIndoorRoom(
        List<long> cells,
        (int minX, int minY, int minZ, int maxX, int maxY, int maxZ) bounds,
        IReadOnlySet<long> solidCells,
        Cuboidi hullBounds,
        int originX, int originY, int originZ,
        IMiniDimension? dim)
    {
        int xSpan = bounds.maxX - bounds.minX + 1;
        int ySpan = bounds.maxY - bounds.minY + 1;
        int zSpan = bounds.maxZ - bounds.minZ + 1;
        // Worked example: spans 3 x 2 x 5 give 30 bits, and (30 + 7) / 8 = 4 bytes. The trailing
        // bits of the last byte stay zero.
        int bytes = (xSpan * ySpan * zSpan + 7) / 8;

        byte[] posInRoom = new byte[bytes];

        int localMinX = bounds.minX;
        int localMinY = bounds.minY;
        int localMinZ = bounds.minZ;

        // Populate PosInRoom bitmap. Bit index = ((y - minY) * zSpan + (z - minZ)) * xSpan + (x - minX).
        foreach (long key in cells)
        {
            HullSurfaceIntegrator.UnpackKey(key, out int cx, out int cy, out int cz);
            int lx = cx - localMinX;
            int ly = cy - localMinY;
            int lz = cz - localMinZ;
            // Worked example: with xSpan 3 and zSpan 5, local cell (2, 1, 4) has index (1 * 5 + 4)
            // * 3 + 2 = 29, which is bit 5 of byte 3.
            int idx = (ly * zSpan + lz) * xSpan + lx;
            // Cells come from the component's own bounding box, so idx always stays below xSpan *
            // ySpan * zSpan.
            posInRoom[idx / 8] |= (byte)(1 << (idx % 8));
        }

        // Cooling/non-cooling wall counts — per direction, look up the
        // adjacent shell block and consult its heat retention.
        // Block lookup uses the global mini-dimension coords (cx + originX,
        // cy + originY, cz + originZ); the cell key under test is local.
        int coolingWalls = 0;
        int nonCoolingWalls = 0;
        if (dim != null)
        {
            foreach (long key in cells)
            {
                HullSurfaceIntegrator.UnpackKey(key, out int cx, out int cy, out int cz);
                foreach (var (dx, dy, dz, facing) in Neighbors)
                {
                    int nx = cx + dx, ny = cy + dy, nz = cz + dz;
                    // Only shell cells are queried. Air neighbours and cells outside the bounds
                    // that are not in the shell set add nothing.
                    long nk = HullSurfaceIntegrator.PackKey(nx, ny, nz);
                    if (!solidCells.Contains(nk)) continue;
                    // The final argument 1 places the position in dimension 1, and InternalY is
                    // the Y used for the block lookup in that dimension.
                    var blockPos = new BlockPos(nx + originX, ny + originY, nz + originZ, 1);
                    var block = dim.GetBlockOrNull(blockPos.X, blockPos.InternalY, blockPos.Z, 1);
                    if (block == null || block.Id == 0) continue;
                    // GetRetention takes the facing pointing INTO THIS cell
                    // (i.e. the opposite of where the shell is).
                    int retention = block.GetRetention(blockPos, facing.Opposite, EnumRetentionType.Heat);
                    // Walls are weighted by how strong their retention is. A value of -3 adds 3
                    // cooling walls, and a value of +2 adds 2 non-cooling walls.
                    if (retention == 0) continue;
                    // A shell block beside several room cells is counted once for each adjacent
                    // face, not once per block.
                    if (retention < 0) coolingWalls += -retention;
                    else               nonCoolingWalls += retention;
                }
            }
        }

        // Skylight / non-skylight split per (x, z) column: the topmost cell
        // of each column counts as skylit when its sunlight level reaches
        // the threshold. Without a dimension every column is non-skylit.
        int skylight = 0;
        int nonSkylight = 0;
        if (dim != null)
        {
            var columnTops = new Dictionary<(int x, int z), int>();
            foreach (long key in cells)
            {
                HullSurfaceIntegrator.UnpackKey(key, out int cx, out int cy, out int cz);
                var column = (cx, cz);
                // This keeps only the highest air cell in each (x, z) column, so each column adds
                // exactly one count to skylight or non-skylight.
                if (!columnTops.TryGetValue(column, out int topY) || cy > topY)
                {
                    columnTops[column] = cy;
                }
            }

            const int skylightThreshold = 14;
            foreach (var entry in columnTops)
            {
                var (colX, colZ) = entry.Key;
                var topPos = new BlockPos(colX + originX, entry.Value + originY, colZ + originZ, 1);
                // Sunlight is sampled at the top air cell itself, not at the block above it.
                if (dim.GetLightLevel(topPos, EnumLightLevelType.OnlySunLight) >= skylightThreshold) skylight++;
                else                                                                                  nonSkylight++;
            }
        }
        else
        {
            var columns = new HashSet<(int x, int z)>();
            foreach (long key in cells)
            {
                HullSurfaceIntegrator.UnpackKey(key, out int cx, out _, out int cz);
                columns.Add((cx, cz));
            }
            // With no dimension, the column count still fills NonSkylightCount, so the sum of the
            // two counts equals the column count in both branches.
            nonSkylight = columns.Count;
        }

        // Small-room flag: every span ≤ 7. Compact compartments of at most
        // 150 cells may stretch a single axis to 9.
        bool isSmall = xSpan <= 7 && ySpan <= 7 && zSpan <= 7;
        // Worked example: a 9 x 5 x 6 room with 140 cells is small, but the same box with 200
        // cells is not. A room with two axes at 8 or 9 is never small.
        if (!isSmall && cells.Count <= 150)
        {
            isSmall = (xSpan <= 9 && ySpan <= 7 && zSpan <= 7)
                   || (xSpan <= 7 && ySpan <= 9 && zSpan <= 7)
                   || (xSpan <= 7 && ySpan <= 7 && zSpan <= 9);
        }

        // ExitCount=0 — interior rooms have no dimension exit.
        var loc = new Cuboidi(
            bounds.minX + originX, bounds.minY + originY, bounds.minZ + originZ,
            bounds.maxX + originX, bounds.maxY + originY, bounds.maxZ + originZ);

        return new Room
        {
            ExitCount = 0,
            IsSmallRoom = isSmall,
            SkylightCount = skylight,
            NonSkylightCount = nonSkylight,
            CoolingWallCount = coolingWalls,
            NonCoolingWallCount = nonCoolingWalls,
            Location = loc,
            PosInRoom = posInRoom,
            AnyChunkUnloaded = 0
        };
    }

    private static Room BuildOutdoorRoom(
        List<long> outdoorCells,
        Cuboidi hullBounds,
        int originX, int originY, int originZ)
    {
        // Outdoor bitmap is sized to the entire hull bounds; only the
        // outdoor cells are marked.
        int spanX = hullBounds.SizeX;
        int spanY = hullBounds.SizeY;
        int spanZ = hullBounds.SizeZ;
        // The outdoor bitmap covers the whole hull box, so its index uses the hull minima and
        // sizes, not a component's own box.
        int bytes = (spanX * spanY * spanZ + 7) / 8;
        byte[] posInRoom = new byte[bytes];

        foreach (long key in outdoorCells)
        {
            HullSurfaceIntegrator.UnpackKey(key, out int x, out int y, out int z);
            int lx = x - hullBounds.MinX;
            int ly = y - hullBounds.MinY;
            int lz = z - hullBounds.MinZ;
            int idx = (ly * spanZ + lz) * spanX + lx;
            posInRoom[idx / 8] |= (byte)(1 << (idx % 8));
        }

        // ExitCount=10 — default outdoor canonical exit count.
        var loc = new Cuboidi(
            hullBounds.MinX + originX, hullBounds.MinY + originY, hullBounds.MinZ + originZ,
            hullBounds.MaxX - 1 + originX, hullBounds.MaxY - 1 + originY, hullBounds.MaxZ - 1 + originZ);

        return new Room
        {
            ExitCount = 10,
            IsSmallRoom = false,
            SkylightCount = outdoorCells.Count,
            NonSkylightCount = 0,
            CoolingWallCount = 0,
            NonCoolingWallCount = 0,
            Location = loc,
            PosInRoom = posInRoom,
            AnyChunkUnloaded = 0
        };
    }

    // ──────────────── Ceiling-hole ROOM-EDGE helpers ──────────────── //

    /// <summary>
    /// Sample-only buffer for runtime debugging — every large/jagged hole
    /// reject in the interior high-Y bucket gets a short description.
    /// </summary>
    public static readonly List<string> DiagBboxRejectDescriptions = new();

    /// <summary>
    /// Maximum number of diagnostic descriptions to retain per run, per
    /// outcome bucket.
    /// </summary>
    public const int MaxLoggedDiagEntries = 30;

    /// <summary>
    /// Hole-shape envelope: the hole flood is capped at
    /// <see cref="MaxDoorClusterSize"/> cells and its footprint must fit
    /// long ≤ 6 AND short ≤ 3.
    /// </summary>
    private const int MaxDoorClusterSize = 32;
    private const int MaxDoorFootprintLong = 6;
    private const int MaxDoorFootprintShort = 3;
    /// <summary>Flood cap for the air cluster below a hole.</summary>
    private const int MaxCellsForFlood = 100;

    /// <summary>
    /// ROOM-EDGE suppression decision for a freshly-pushed up-face BFS step.
    /// Walks gates in order:
    ///   Gate 1 — <c>(x, y+2, z)</c> must be air and inside the bounds;
    ///            otherwise the push is allowed.
    ///   Gate 2 — block-aware check for a ladder / stair beside the lower
    ///            cell, or a trapdoor / door in the hole or the cell above.
    ///   Gate 3 — door-shaped-hole flood-fill check (cluster-cached).
    /// </summary>
    private static bool ShouldSuppressCeilingHole(
        int lowerX, int lowerY, int lowerZ,
        Cuboidi hullBounds,
        IReadOnlySet<long> solidCells,
        Func<int, int, int, bool>? isLadderOrStair,
        Func<int, int, int, bool>? isTrapdoorOrDoor,
        Dictionary<long, FloodCluster> clusterCache,
        Dictionary<(FloodCluster hole, FloodCluster claimed), bool> extensionResultCache)
    {
        // ── DIAGNOSTIC ──
        DiagPushesEvaluated++;

        // Gate 1 — head space must stay air. The push direction is +y, so
        // the (x, y+2, z) cell lies one above the hole cell. If it is
        // solid, the push is allowed unconditionally.
        int holeX = lowerX, holeY = lowerY + 1, holeZ = lowerZ;
        int aboveX = lowerX,  aboveY = lowerY + 2, aboveZ = lowerZ;

        // Only the top of the bounds is checked. aboveY is lowerY + 2, so it can never drop below
        // MinY.
        if (aboveY >= hullBounds.MaxY)
        {
            // The (x, y+2, z) cell is beyond the bbox edge — the push is
            // allowed.
            DiagGate1FailedCount++; // 'allowed by bbox edge' falls into the same envelope tally
            return false;
        }

        if (solidCells.Contains(HullSurfaceIntegrator.PackKey(aboveX, aboveY, aboveZ)))
        {
            DiagGate1FailedCount++;
            return false;
        }

        // Gate 2 — ladder/stair/trapdoor/door adjacency SUPPRESSION.
        // If either predicate is provided AND one fires, this is a
        // deliberate access opening through the ceiling. Suppress
        // unconditionally before paying for the per-hole flood-fill cost.
        if (isLadderOrStair != null)
        {
            // 4 candidate cells: 1-cell W/E/N/S of the LOWER cell (push origin).
            if (isLadderOrStair(lowerX - 1, lowerY, lowerZ)) { DiagGate2FiredCount++; return true; }
            if (isLadderOrStair(lowerX + 1, lowerY, lowerZ)) { DiagGate2FiredCount++; return true; }
            if (isLadderOrStair(lowerX,     lowerY, lowerZ - 1)) { DiagGate2FiredCount++; return true; }
            if (isLadderOrStair(lowerX,     lowerY, lowerZ + 1)) { DiagGate2FiredCount++; return true; }
        }

        if (isTrapdoorOrDoor != null)
        {
            // A door or trapdoor is looked for in the hole cell and in the head-space cell above
            // it.
            if (isTrapdoorOrDoor(holeX,  holeY,  holeZ))  { DiagGate2FiredCount++; return true; }
            if (isTrapdoorOrDoor(aboveX, aboveY, aboveZ)) { DiagGate2FiredCount++; return true; }
        }

        // Gate 3 — door-shaped-hole flood-fill detector.
        bool result = HoleIsDoorShaped(holeX, holeY, holeZ, lowerX, lowerY, lowerZ,
            hullBounds, solidCells, clusterCache, extensionResultCache);
        if (result)
        {
            DiagGate3FiredCount++;
            // Gate 3 is reached only when no Gate 2 predicate fired, so its counters never include
            // pushes already suppressed by Gate 2.
            return result;
        }
        DiagGate3NotFiredCount++;
        return result;
    }

    /// <summary>
    /// Gate-3 detector: returns true iff the hole's flood at its own y plane
    /// stays within the size cap and the 6x3 footprint envelope, and the
    /// air flood at the lower cell's y plane is larger and reaches an
    /// (x, z) column outside the hole's footprint.
    /// </summary>
    private static bool HoleIsDoorShaped(
        int holeX, int holeY, int holeZ,
        int lowerX, int lowerY, int lowerZ,
        Cuboidi hullBounds,
        IReadOnlySet<long> solidCells,
        Dictionary<long, FloodCluster> clusterCache,
        Dictionary<(FloodCluster hole, FloodCluster claimed), bool> extensionResultCache)
    {
        // Cluster 1: hole flood at y=holeY, capped at MaxDoorClusterSize.
        var holeCluster = GetOrFloodCluster(holeX, holeY, holeZ, hullBounds, solidCells, MaxDoorClusterSize, clusterCache);
        // A hole cluster that hits its cap is rejected before the footprint test, so the footprint
        // of a capped, partial flood is never used.
        if (holeCluster.HitCap)
        {
            // Too many air cells in the hole plane → not a door. REJECT.
            DiagGate3RejectedHoleHitCap++;
            // Sample interior-bound rejects for diagnosis.
            if (lowerY >= 10
                && lowerX >= hullBounds.MinX + 4 && lowerX <= hullBounds.MaxX - 5
                && lowerZ >= hullBounds.MinZ + 4 && lowerZ <= hullBounds.MaxZ - 5
                && DiagHighYRejectDescriptions.Count < MaxLoggedDiagEntries)
            {
                DiagHighYRejectDescriptions.Add(
                    $"hole-hitcap reject: push lower=({lowerX},{lowerY},{lowerZ}) " +
                    $"-> hole=({holeX},{holeY},{holeZ}) " +
                    $"holeSize>={MaxDoorClusterSize} (flood hit cap)"
                    );
            }
            return false;
        }

        int holeSpanX = holeCluster.XMax - holeCluster.XMin + 1;
        int holeSpanZ = holeCluster.ZMax - holeCluster.ZMin + 1;
        // Worked example: a 5 x 2 hole passes the envelope, but a 4 x 4 hole fails because its
        // short side is 4, which is more than 3.
        int longAxis = Math.Max(holeSpanX, holeSpanZ);
        int shortAxis = Math.Min(holeSpanX, holeSpanZ);
        if (longAxis > MaxDoorFootprintLong || shortAxis > MaxDoorFootprintShort)
        {
            // Hole bbox exceeds the 6x3 footprint envelope (long ≤ 6 AND
            // short ≤ 3). REJECT.
            DiagGate3RejectedBboxTooBig++;
            if (lowerY >= 10
                && lowerX >= hullBounds.MinX + 4 && lowerX <= hullBounds.MaxX - 5
                && lowerZ >= hullBounds.MinZ + 4 && lowerZ <= hullBounds.MaxZ - 5
                && DiagBboxRejectDescriptions.Count < MaxLoggedDiagEntries)
            {
                DiagBboxRejectDescriptions.Add(
                    $"bbox-too-big reject: push lower=({lowerX},{lowerY},{lowerZ}) " +
                    $"-> hole=({holeX},{holeY},{holeZ}) " +
                    $"holeSize={holeCluster.Cells.Count}cells " +
                    $"bbox=X:{holeCluster.XMin}..{holeCluster.XMax} " +
                    $"Z:{holeCluster.ZMin}..{holeCluster.ZMax} " +
                    $"(longAxis={longAxis}, shortAxis={shortAxis}, envelope={MaxDoorFootprintLong}x{MaxDoorFootprintShort})");
            }
            return false;
        }

        // Cluster 2: the air cluster BELOW the hole, seeded at the push
        // origin; the cap protects against BFS explosion through a massive
        // open room.
        var lowerCluster = GetOrFloodCluster(lowerX, lowerY, lowerZ, hullBounds, solidCells, MaxCellsForFlood, clusterCache);

        // Cache key for memoised extension result.
        var cacheKey = (holeCluster, lowerCluster);
        // The memo holds one result per hole/lower cluster pair, so every push between the same
        // two clusters gets the first answer.
        if (extensionResultCache.TryGetValue(cacheKey, out bool memoised))
        {
            return memoised;
        }

        // If the lower cluster is no larger than the hole cluster, no
        // extension exists at all.
        if (lowerCluster.Cells.Count <= holeCluster.Cells.Count)
        {
            DiagGate3RejectedNoExtension++;
            extensionResultCache[cacheKey] = false;
            return false;
        }

        // Walk the lower cluster — does it contain cells whose (x, z) is
        // NOT in the hole's footprint?
        bool hasExtension = false;
        foreach (long cell in lowerCluster.Cells)
        {
            HullSurfaceIntegrator.UnpackKey(cell, out int cx, out int cy, out int cz);
            // Packing with y = 0 builds the same key form as XZSet, so the lower plane's cells can
            // be compared by column alone.
            long holeKey = HullSurfaceIntegrator.PackKey(cx, 0, cz);
            if (!holeCluster.XZSet.Contains(holeKey))
            {
                hasExtension = true;
                break;
            }
        }

        if (!hasExtension)
        {
            DiagGate3RejectedNoExtension++;
        }
        else if (DiagFireDescriptions.Count < MaxLoggedDiagEntries)
        {
            DiagFireDescriptions.Add(
                $"FIRE: push lower=({lowerX},{lowerY},{lowerZ})" +
                $"[{lowerCluster.Cells.Count}cells, X={lowerCluster.XMin}..{lowerCluster.XMax} Z={lowerCluster.ZMin}..{lowerCluster.ZMax}] " +
                $"-> hole=({holeX},{holeY},{holeZ})" +
                $"[{holeCluster.Cells.Count}cells, X={holeCluster.XMin}..{holeCluster.XMax} Z={holeCluster.ZMin}..{holeCluster.ZMax}]");
        }

        // A no-extension result is memoised as false too, so repeat pushes skip the walk but do
        // not increase the reject counter again.
        extensionResultCache[cacheKey] = hasExtension;
        return hasExtension;
    }

    /// <summary>
    /// Cached 4-neighbour flood-fill from a given seed cell at the given
    /// y / max-size cap, scoped to the hull bounds. Returns the cluster
    /// as a <see cref="FloodCluster"/>; result memoised in
    /// <paramref name="clusterCache"/> under every cell it contains.
    /// </summary>
    private static FloodCluster GetOrFloodCluster(
        int seedX, int seedY, int seedZ,
        Cuboidi hullBounds,
        IReadOnlySet<long> solidCells,
        int maxCells,
        Dictionary<long, FloodCluster> clusterCache)
    {
        long seedKey = HullSurfaceIntegrator.PackKey(seedX, seedY, seedZ);
        // The cache is keyed by cell alone. A cluster flooded under one cap is returned for any
        // later seed inside it, whatever maxCells that later call passes.
        if (clusterCache.TryGetValue(seedKey, out var cached))
        {
            return cached;
        }

        // The flood works in the seed's y plane only. Cell keys all use seedY, and queue entries
        // carry only x and z.
        var cellSet = new HashSet<long>();
        var xzSet = new HashSet<long>();
        var queue = new Queue<(int x, int z)>(maxCells);
        bool hitCap = false;

        cellSet.Add(seedKey);
        xzSet.Add(HullSurfaceIntegrator.PackKey(seedX, 0, seedZ));
        queue.Enqueue((seedX, seedZ));

        int xMin = seedX, xMax = seedX, zMin = seedZ, zMax = seedZ;
        int processed = 0;

        // 4-neighbour flood-fill on x and z only, within
        // [hullBounds.MinX, MaxX) and [hullBounds.MinZ, MaxZ).
        var offsets = new (int dx, int dz)[]
        {
            (-1, 0), (1, 0), (0, -1), (0, 1),
        };

        FloodCluster result;
        while (queue.Count > 0)
        {
            // The cap counts dequeued cells. A cluster with exactly maxCells cells finishes
            // without setting HitCap, while a larger one sets it with cells still queued.
            if (processed >= maxCells)
            {
                hitCap = true;
                break;
            }
            var (x, z) = queue.Dequeue();
            processed++;

            if (x < xMin) xMin = x; else if (x > xMax) xMax = x;
            if (z < zMin) zMin = z; else if (z > zMax) zMax = z;

            foreach (var (dx, dz) in offsets)
            {
                int nx = x + dx, nz = z + dz;
                if (nx < hullBounds.MinX || nx >= hullBounds.MaxX) continue;
                if (nz < hullBounds.MinZ || nz >= hullBounds.MaxZ) continue;
                long nk = HullSurfaceIntegrator.PackKey(nx, seedY, nz);
                if (solidCells.Contains(nk)) continue;
                // Cells are added to cellSet when they are enqueued. After a capped flood, Cells
                // can hold more than maxCells entries, including some that were never expanded.
                if (cellSet.Add(nk))
                {
                    // The seed is not checked against solidCells. Only neighbours are, so the seed
                    // is always part of its own cluster.
                    xzSet.Add(HullSurfaceIntegrator.PackKey(nx, 0, nz));
                    queue.Enqueue((nx, nz));
                }
            }
        }

        // XMin through ZMax cover only the dequeued cells. Cells still queued when the cap hit are
        // in Cells but outside these bounds.
        result = new FloodCluster(cellSet, xzSet, hitCap, xMin, xMax, zMin, zMax);

        // Memoise every cell in the cluster — same flood, same answer.
        foreach (long k in cellSet)
        {
            // Every member cell, even a queued cell that was never expanded, maps to this same
            // instance, so a later seed there reuses the partial result.
            clusterCache[k] = result;
        }

        return result;
    }

    /// <summary>
    /// Cached flood-fill result. Cluster object held by reference in
    /// the cache; memoisation is by identity, not by re-computation.
    /// </summary>
    private sealed class FloodCluster
    {
        /// <summary>All hull-bounded, solid-free cells reachable from the
        /// seed via 4-neighbour flood-fill at the seed's y plane.</summary>
        public HashSet<long> Cells { get; }
        /// <summary>Same flood projected to 2D (x, z) with y normalised to
        /// 0. Used for foot-print membership checks against lower
        /// clusters.</summary>
        public HashSet<long> XZSet { get; }
        public bool HitCap { get; }
        public int XMin { get; }
        public int XMax { get; }
        public int ZMin { get; }
        public int ZMax { get; }

        public FloodCluster(HashSet<long> cells, HashSet<long> xzSet, bool hitCap,
                            int xMin, int xMax, int zMin, int zMax)
        {
            Cells = cells;
            XZSet = xzSet;
            HitCap = hitCap;
            XMin = xMin;
            XMax = xMax;
            ZMin = zMin;
            ZMax = zMax;
        }
    }

    /// <summary>
    /// Bound-check helper — true iff (x, y, z) is a hull-bounds-eligible
    /// air cell (in bounds AND not in shell).
    /// </summary>
    private static bool IsInBoundsAndAir(int x, int y, int z, Cuboidi hullBounds, IReadOnlySet<long> solidCells)
    {
        if (x < hullBounds.MinX || x >= hullBounds.MaxX) return false;
        if (y < hullBounds.MinY || y >= hullBounds.MaxY) return false;
        if (z < hullBounds.MinZ || z >= hullBounds.MaxZ) return false;
        long k = HullSurfaceIntegrator.PackKey(x, y, z);
        return !solidCells.Contains(k);
    }

    /// <summary>
    /// Default ladder/stair predicate — wired against <paramref name="dim"/>
    /// when the caller doesn't supply their own. Treats any climbable block
    /// or any block whose path contains "stair" as one.
    /// </summary>
    private static bool DefaultIsLadderOrStair(int x, int y, int z, IMiniDimension dim,
        int originX, int originY, int originZ)
    {
        var blockPos = new BlockPos(x + originX, y + originY, z + originZ, 1);
        var block = dim.GetBlockOrNull(blockPos.X, blockPos.InternalY, blockPos.Z, 1);
        // An air block with id 0, or a missing block, is never a ladder or stair.
        if (block == null || block.Id == 0) return false;
        if (block.Climbable) return true;
        string path = block.Code?.Path ?? string.Empty;
        // Any block whose code path contains "stair", in any letter case, counts as a stair.
        if (path.IndexOf("stair", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    /// <summary>
    /// Default trapdoor/door predicate. Matches <see cref="BlockTrapdoor"/>
    /// and <see cref="BlockDoor"/>, plus path-content fallbacks
    /// ("trapdoor", "door") for custom variants.
    /// </summary>
    private static bool DefaultIsTrapdoorOrDoor(int x, int y, int z, IMiniDimension dim,
        int originX, int originY, int originZ)
    {
        var blockPos = new BlockPos(x + originX, y + originY, z + originZ, 1);
        var block = dim.GetBlockOrNull(blockPos.X, blockPos.InternalY, blockPos.Z, 1);
        if (block == null || block.Id == 0) return false;
        if (block is BlockTrapdoor) return true;
        if (block is BlockDoor)     return true;
        string path = block.Code?.Path ?? string.Empty;
        // String-content match catches mod variants.
        if (path.IndexOf("trapdoor", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        // Any path containing "door" also matches "trapdoor", so every block whose path contains
        // "door" in any letter case fires Gate 2.
        if (path.IndexOf("door", StringComparison.OrdinalIgnoreCase) >= 0)     return true;
        return false;
    }
}
