/*
 * Records a point-in-time diagnostic snapshot of a ship entity and saves or loads it as indented
 * JSON under the server's mod data folder. Capture reads the ship's pose and motion, scans every
 * cell of a search box inside the ship's mini-dimension to count solid blocks, block entities and
 * summed density, then adds engine-reported mass, physics-behavior readings, hull-surface and
 * cavity results. Two SHA-256 digests over sorted, fixed-width encodings let two snapshots be
 * compared for identical content regardless of scan order. WriteToDisk and LoadFromDisk share
 * ResolveSnapshotPath, which turns a snapshot name into a JSON file path inside the snapshots
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using RenteVo.Shipwright.Behaviors;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Common;

namespace RenteVo.Shipwright.Util;

/// <summary>
/// Every property also carries an explicit JsonProperty name, and with the default snake-case
/// strategy those explicit names are used unchanged, so the JSON keys are exactly the attribute
/// strings.
/// </summary>
[JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
public sealed class ShipSnapshot
{
    /// <summary>
    /// Set to 1 both here and in Capture; a loaded file keeps whatever number it was written with.
    /// </summary>
    [JsonProperty("snapshot_format_version")]
    public int SnapshotFormatVersion { get; set; } = 1;

    /// <summary>
    /// Filled by Capture with the round-trip "O" format, an ISO 8601 timestamp with fractional
    /// seconds and offset.
    /// </summary>
    [JsonProperty("captured_at_utc")]
    public string CapturedAtUtc { get; set; } = "";

    [JsonProperty("captured_at_server_tick_ms")]
    public long CapturedAtServerTickMs { get; set; }

    [JsonProperty("ra_mod_version")]
    public string RaModVersion { get; set; } = "";

    [JsonProperty("vs_version")]
    public string VsVersion { get; set; } = "";

    [JsonProperty("snapshot_name")]
    public string SnapshotName { get; set; } = "";

    [JsonProperty("ship_id")]
    public long ShipId { get; set; }

    [JsonProperty("sub_dim_id")]
    public int SubDimId { get; set; }

    /// <summary>
    /// Always assigned by Capture, but stays null on an object deserialized from JSON that lacks
    /// this key.
    /// </summary>
    [JsonProperty("world_pos")]
    public SnapshotWorldPos WorldPos { get; set; } = null!;

    [JsonProperty("world_motion")]
    public Vec3dData? WorldMotion { get; set; }

    [JsonProperty("search_bounds")]
    public CuboidData SearchBounds { get; set; } = null!;

    /// <summary>
    /// Half-open box around the solid cells actually found, or all -1 when the scan found none.
    /// </summary>
    [JsonProperty("hit_bounds")]
    public CuboidData? HitBounds { get; set; }

    [JsonProperty("search_bounds_source")]
    public string SearchBoundsSource { get; set; } = "";

    [JsonProperty("solid_cells")]
    public long SolidCells { get; set; }

    [JsonProperty("block_entities")]
    public long BlockEntities { get; set; }

    /// <summary>
    /// The initial empty dictionary is replaced by Capture with the per-type counts from the scan.
    /// </summary>
    [JsonProperty("be_types")]
    public Dictionary<string, int>? BeTypes { get; set; } = new();

    [JsonProperty("walk_mass_kg")]
    public double WalkMassKg { get; set; }

    [JsonProperty("engine_total_mass_kg")]
    public double? EngineTotalMassKg { get; set; }

    /// <summary>
    /// Walk mass minus engine mass; null whenever the engine mass could not be read.
    /// </summary>
    [JsonProperty("engine_total_mass_drift_kg")]
    public double? EngineTotalMassDriftKg { get; set; }

    [JsonProperty("center_of_mass")]
    public Vec3dData? CenterOfMass { get; set; }

    [JsonProperty("hull_blocks_initialized")]
    public bool? HullBlocksInitialized { get; set; }

    [JsonProperty("physics_diagnostic")]
    public SnapshotPhysicsDiagnostic? PhysicsDiagnostic { get; set; }

    [JsonProperty("hull_surface_snapshot")]
    public SnapshotHullSurface? HullSurfaceSnapshot { get; set; }

    [JsonProperty("cavity_snapshot")]
    public SnapshotCavity? CavitySnapshot { get; set; }

    [JsonProperty("block_cell_content_hash_sha256")]
    public string BlockCellContentHashSha256 { get; set; } = "";

    /// <summary>
    /// Throws InvalidOperationException when the caller has no entity with a server API or the ship
    /// has no mini-dimension; otherwise returns a fully built snapshot. The scan cost grows with
    /// the search box volume, which is 65 × 33 × 65 = 139,425 cells for the fallback window.
    /// </summary>
    public static ShipSnapshot Capture(IServerPlayer caller, EntityChunkyShip ship, string name)
    {
        if (caller.Entity?.Api is not ICoreServerAPI api)
        {
            throw new System.InvalidOperationException("Could not resolve server API.");
        }

        var snap = new ShipSnapshot
        {
            SnapshotFormatVersion = 1,
            CapturedAtUtc = System.DateTime.UtcNow.ToString("O"),
            CapturedAtServerTickMs = api.World.ElapsedMilliseconds,
            RaModVersion = "0.1-dev",
            VsVersion = "unknown",
            SnapshotName = name,
            ShipId = ship.EntityId,
            SubDimId = ship.WatchedAttributes.GetInt("dim", -1),
        };

        snap.WorldPos = new SnapshotWorldPos
        {
            X = ship.Pos.X,
            Y = ship.Pos.Y,
            Z = ship.Pos.Z,
            YawRad = ship.Pos.Yaw,
            PitchRad = ship.Pos.Pitch,
            RollRad = ship.Pos.Roll,
        };

        snap.WorldMotion = new Vec3dData
        {
            X = ship.Pos.Motion.X,
            Y = ship.Pos.Motion.Y,
            Z = ship.Pos.Motion.Z,
        };

        var miniDim = ship.Dimension
            ?? throw new System.InvalidOperationException($"Ship #{ship.EntityId} has no associated mini-dimension.");

        var physicsBehavior = ship.GetBehavior<EntityBehaviorShipPhysics>();

        // Without a physics behavior or hull bounds, a fixed window from (-32,-16,-32) up to but
        // not including (33,17,33) is scanned instead.
        var searchBounds = physicsBehavior?.HullBounds
            ?? new Cuboidi(-32, -16, -32, 33, 17, 33);
        bool isSearchBoundsFromHullBounds = physicsBehavior?.HullBounds != null;

        snap.SearchBounds = new CuboidData
        {
            X1 = searchBounds.X1,
            Y1 = searchBounds.Y1,
            Z1 = searchBounds.Z1,
            X2 = searchBounds.X2,
            Y2 = searchBounds.Y2,
            Z2 = searchBounds.Z2,
        };
        snap.SearchBoundsSource = isSearchBoundsFromHullBounds ? "M2_HullBounds" : "fallback_fixed_window";

        // One BlockPos is reused for every cell to avoid allocating inside the triple loop; it is
        // fully reset by Set each iteration.
        var blockPos = new BlockPos(0, 0, 0, 0);
        long cells = 0;
        long beCount = 0;
        double walkMass = 0.0;

        int minX = int.MaxValue, minY = int.MaxValue, minZ = int.MaxValue;
        int maxX = int.MinValue, maxY = int.MinValue, maxZ = int.MinValue;

        var beByTypeDict = new Dictionary<string, int>();
        var cellContentList = new List<(int, int, int, int, double)>();

        // Upper bounds are exclusive, so X2, Y2 and Z2 name the first coordinate outside the box
        // on each axis.
        for (int x = searchBounds.X1; x < searchBounds.X2; x++)
        {
            for (int y = searchBounds.Y1; y < searchBounds.Y2; y++)
            {
                for (int z = searchBounds.Z1; z < searchBounds.Z2; z++)
                {
                    // The ship-local coordinate is adjusted for the sub-dimension and tagged with
                    // dimension 1 before the read, so InternalY below reflects that dimension.
                    blockPos.Set(x, y, z);
                    miniDim.AdjustPosForSubDimension(blockPos);
                    blockPos.SetDimension(1);

                    var block = miniDim.GetBlockOrNull(blockPos.X, blockPos.InternalY, blockPos.Z, 1);
                    // Block id 0 counts as empty, so both null and id 0 are skipped.
                    if (block != null && block.BlockId != 0)
                    {
                        cells++;
                        walkMass += block.MaterialDensity;
                        // The stored coordinates are the loop's ship-local values, not the
                        // adjusted storage position, so the content hash does not change with
                        // where the mini-dimension is stored.
                        cellContentList.Add((x, y, z, block.BlockId, block.MaterialDensity));

                        if (x < minX) minX = x;
                        if (y < minY) minY = y;
                        if (z < minZ) minZ = z;
                        if (x > maxX) maxX = x;
                        if (y > maxY) maxY = y;
                        if (z > maxZ) maxZ = z;

                        // Block entities are only looked up on solid cells, so one on an id-0 cell
                        // is not counted.
                        var be = miniDim.GetBlockEntity(blockPos);
                        if (be != null)
                        {
                            beCount++;
                            // Keys are the runtime class name of the block entity, so distinct
                            // subclasses are counted separately.
                            string type = be.GetType().Name;
                            if (!beByTypeDict.ContainsKey(type)) beByTypeDict[type] = 0;
                            beByTypeDict[type]++;
                        }
                    }
                }
            }
        }

        snap.SolidCells = cells;
        snap.BlockEntities = beCount;
        snap.BeTypes = beByTypeDict;
        snap.WalkMassKg = walkMass;

        if (cells > 0)
        {
            // Adding 1 to the maxima keeps the same half-open convention as the search box; a
            // single block at (0,0,0) gives X1=0, X2=1.
            snap.HitBounds = new CuboidData
            {
                X1 = minX,
                Y1 = minY,
                Z1 = minZ,
                X2 = maxX + 1,
                Y2 = maxY + 1,
                Z2 = maxZ + 1,
            };
        }
        else
        {
            // Sentinel for an empty scan, since the min/max trackers still hold int.MaxValue and
            // int.MinValue.
            snap.HitBounds = new CuboidData { X1 = -1, Y1 = -1, Z1 = -1, X2 = -1, Y2 = -1, Z2 = -1 };
        }

        // The cast yields null when the dimension is not a BlockAccessorMovable, and the
        // center-of-mass step below then leaves CenterOfMass null.
        var movable = miniDim as BlockAccessorMovable;
        var enginTotalMassKg = ShipBlockAccessorReflection.TryReadTotalMass(movable);
        // The engine value is multiplied by 1000 before being stored in the kilogram field; a
        // missing value leaves both engine mass fields null.
        snap.EngineTotalMassKg = enginTotalMassKg.HasValue ? enginTotalMassKg.Value * 1000.0 : null;
        // Positive drift means the scan's summed density exceeds the engine's mass; for example, a
        // walk of 5200 against an engine reading of 5.0 gives 5200 - 5000 = 200.
        snap.EngineTotalMassDriftKg = snap.EngineTotalMassKg.HasValue ? walkMass - snap.EngineTotalMassKg.Value : null;

        var com = movable?.CenterOfMass;
        if (com != null)
        {
            snap.CenterOfMass = new Vec3dData { X = com.X, Y = com.Y, Z = com.Z };
        }

        snap.HullBlocksInitialized = ShipBlockAccessorReflection.TryReadHullBoundsInitialized(physicsBehavior);

        // Diagnostic values are copied only when the physics behavior exists; otherwise the field
        // stays null.
        if (physicsBehavior != null)
        {
            snap.PhysicsDiagnostic = new SnapshotPhysicsDiagnostic
            {
                LastDisplacedVolumeBlocks = physicsBehavior.LastDisplacedVolumeBlocks,
                LastChiselDisplacementCorrectionM3 = physicsBehavior.LastChiselDisplacementCorrectionM3,
                LastChiselBeCount = physicsBehavior.LastChiselBeCount,
                LastChiselTrueMassKg = physicsBehavior.LastChiselTrueMassKg,
                LastChiselTotalVoxelVolumeM3 = physicsBehavior.LastChiselTotalVoxelVolumeM3,
                ChiselMassCorrectionKg = physicsBehavior.ChiselMassCorrectionKg,
                VerticalVelocity = physicsBehavior.VerticalVelocity,
                CurrentWaveAmplitude = physicsBehavior.CurrentWaveAmplitude,
                LastTotalMassKg = physicsBehavior.LastTotalMassKg,
                LastCorrectedMassKg = physicsBehavior.LastCorrectedMassKg
            };
        }

        // The surface must be built first because the cavity integration consumes it, together
        // with the same search box and the ship's world Y.
        var surface = HullSurfaceIntegrator.Build(miniDim, searchBounds);
        var cavity = EnclosedCavityIntegrator.IntegrateAirPockets(
            surface,
            searchBounds,
            ship.Pos.Y
        );

        snap.HullSurfaceSnapshot = new SnapshotHullSurface
        {
            SolidCellCount = surface.SolidCells.Count,
            AdjacencyCount = surface.Adjacency.Count,
            FacePlusYCount = surface.FacePlusY.Count,
            FaceMinusYCount = surface.FaceMinusY.Count,
            FacePlusXCount = surface.FacePlusX.Count,
            FaceMinusXCount = surface.FaceMinusX.Count,
            FacePlusZCount = surface.FacePlusZ.Count,
            FaceMinusZCount = surface.FaceMinusZ.Count,
            TopVoxelColumnCount = surface.TopVoxelShipRelativeY.Count,
            SurfaceContentHashSha256 = ComputeHullSurfaceHash(surface)
        };

        snap.CavitySnapshot = new SnapshotCavity
        {
            SealedCellCount = cavity.SealedCellCount,
            DisplacedVolumeM3 = cavity.DisplacedVolumeM3,
            SealedMinArrayY = cavity.SealedMinArrayY,
            SealedMaxArrayY = cavity.SealedMaxArrayY
        };

        // Hashes the cells collected during the scan, so it covers only non-empty cells inside the
        // search box.
        snap.BlockCellContentHashSha256 = ComputeCellContentHash(cellContentList);

        return snap;
    }

    /// <summary>
    /// Produces a lowercase hex SHA-256 over the surface in a fixed order: sorted solid cells,
    /// sorted adjacency entries, the six face lists in +Y, -Y, +X, -X, +Z, -Z order each sorted by
    /// X, Y, Z, then the top-voxel map. Sorting makes the digest independent of the collections'
    /// enumeration order, and big-endian fixed widths make it independent of machine byte order.
    /// </summary>
    private static string ComputeHullSurfaceHash(HullSurfaceResult surface)
    {
        using var hasher = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        // Three reusable stack buffers sized for one 8-byte id, three 4-byte ints and an 8-byte
        // key plus an 8-byte double.
        Span<byte> b8 = stackalloc byte[8];
        Span<byte> b12 = stackalloc byte[4 + 4 + 4];
        Span<byte> b16 = stackalloc byte[8 + 8];

        foreach (long cell in surface.SolidCells.OrderBy(x => x).ToList())
        {
            System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(b8, cell);
            hasher.AppendData(b8);
        }

        // Each adjacency entry contributes 9 bytes: the 8-byte cell id followed by its one-byte
        // mask.
        foreach (var kvp in surface.Adjacency.OrderBy(x => x.Key).ThenBy(x => x.Value).ToList())
        {
            (long cell, byte mask) = kvp;
            System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(b8, cell);
            hasher.AppendData(b8);
            hasher.AppendData(new byte[] { mask });
        }

        var faceLists = new[]
        {
            surface.FacePlusY, surface.FaceMinusY, surface.FacePlusX,
            surface.FaceMinusX, surface.FacePlusZ, surface.FaceMinusZ
        };

        foreach (var faceList in faceLists)
        {
            foreach (var v in faceList.OrderBy(v => v.X).ThenBy(v => v.Y).ThenBy(v => v.Z).ToList())
            {
                System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(b12.Slice(0, 4), v.X);
                System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(b12.Slice(4, 4), v.Y);
                System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(b12.Slice(8, 4), v.Z);
                hasher.AppendData(b12.Slice(0, 12));
            }
        }

        // Each entry contributes 16 bytes: the packed XZ key and the double Y, both big-endian.
        foreach (var kvp in surface.TopVoxelShipRelativeY.OrderBy(x => x.Key).ThenBy(x => x.Value).ToList())
        {
            (long packedXz, double y) = kvp;
            System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(b16.Slice(0, 8), packedXz);
            System.Buffers.Binary.BinaryPrimitives.WriteDoubleBigEndian(b16.Slice(8, 8), y);
            hasher.AppendData(b16);
        }

        var hash = hasher.GetCurrentHash();
        return System.Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Each cell contributes 24 bytes: x, y, z and block id as big-endian ints, then density as a
    /// big-endian double. Sorting by x, then y, then z is a total order here because the scan
    /// visits each coordinate once.
    /// </summary>
    private static string ComputeCellContentHash(List<(int, int, int, int, double)> cells)
    {
        using var hasher = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        Span<byte> buffer = stackalloc byte[4 + 4 + 4 + 4 + 8];

        foreach (var cell in cells.OrderBy(c => c.Item1).ThenBy(c => c.Item2).ThenBy(c => c.Item3).ToList())
        {
            (int x, int y, int z, int blockId, double density) = cell;
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(buffer.Slice(0, 4), x);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(buffer.Slice(4, 4), y);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(buffer.Slice(8, 4), z);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(buffer.Slice(12, 4), blockId);
            System.Buffers.Binary.BinaryPrimitives.WriteDoubleBigEndian(buffer.Slice(16, 8), density);
            hasher.AppendData(buffer);
        }

        var hash = hasher.GetCurrentHash();
        return System.Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Writes to a ".tmp" sibling first and then moves it over the target with overwrite enabled,
    /// so an existing snapshot is only replaced after the new text has been written in full. Throws
    /// ArgumentException when the name resolves outside the snapshots folder.
    /// </summary>
    public void WriteToDisk(ICoreServerAPI sapi)
    {
        string dataPath = sapi.GetOrCreateDataPath(Path.Combine("ModData", "rentevo", "snapshots"));
        string filePath = ResolveSnapshotPath(dataPath, SnapshotName)
            ?? throw new ArgumentException($"Invalid snapshot name '{SnapshotName}'.");
        string tmpPath = filePath + ".tmp";

        var settings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            ContractResolver = new DefaultContractResolver
            {
                NamingStrategy = new SnakeCaseNamingStrategy()
            }
        };

        string json = JsonConvert.SerializeObject(this, settings);

        // Encoding.UTF8 writes a byte order mark; File.ReadAllText in LoadFromDisk skips it when
        // reading back.
        using (var writer = new StreamWriter(tmpPath, false, System.Text.Encoding.UTF8))
        {
            writer.Write(json);
        }

        File.Move(tmpPath, filePath, true);
    }

    /// <summary>
    /// Returns null when the name resolves outside the snapshots folder or no such file exists; the
    /// folder itself is created if missing, even when only loading.
    /// </summary>
    public static ShipSnapshot? LoadFromDisk(ICoreServerAPI sapi, string name)
    {
        string dataPath = sapi.GetOrCreateDataPath(Path.Combine("ModData", "rentevo", "snapshots"));
        string? filePath = ResolveSnapshotPath(dataPath, name);

        if (filePath == null || !File.Exists(filePath))
        {
            return null;
        }

        string json = File.ReadAllText(filePath, System.Text.Encoding.UTF8);

        var settings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver
            {
                NamingStrategy = new SnakeCaseNamingStrategy()
            }
        };

        return JsonConvert.DeserializeObject<ShipSnapshot>(json, settings);
    }

    /// <summary>
    /// Builds "&lt;name&gt;.json" under the data path, normalizes it, and returns it only if it
    /// still starts with the base folder plus a trailing separator. A name such as "../x"
    /// normalizes to a path outside the folder and yields null, and the added separator keeps a
    /// sibling folder whose name merely begins with the same text from matching.
    /// </summary>
    private static string? ResolveSnapshotPath(string dataPath, string name)
    {
        string basePath = Path.GetFullPath(dataPath);
        string baseWithSep = Path.EndsInDirectorySeparator(basePath) ? basePath : basePath + Path.DirectorySeparatorChar;
        string filePath = Path.GetFullPath(Path.Combine(basePath, $"{name}.json"));
        return filePath.StartsWith(baseWithSep, StringComparison.Ordinal) ? filePath : null;
    }

    /// <summary>
    /// Uses the same relative folder as WriteToDisk and LoadFromDisk, so the three must be changed
    /// together.
    /// </summary>
    public static string GetSnapshotsDirectory(ICoreServerAPI sapi)
    {
        return sapi.GetOrCreateDataPath(Path.Combine("ModData", "rentevo", "snapshots"));
    }

    /// <summary>
    /// Position copied from the entity's Pos, with yaw, pitch and roll stored as radians.
    /// </summary>
    public sealed class SnapshotWorldPos
    {
        [JsonProperty("x")]
        public double X { get; set; }

        [JsonProperty("y")]
        public double Y { get; set; }

        [JsonProperty("z")]
        public double Z { get; set; }

        [JsonProperty("yaw_rad")]
        public double YawRad { get; set; }

        [JsonProperty("pitch_rad")]
        public double PitchRad { get; set; }

        [JsonProperty("roll_rad")]
        public double RollRad { get; set; }
    }

    /// <summary>
    /// Plain x, y, z triple used for motion and center of mass.
    /// </summary>
    public sealed class Vec3dData
    {
        [JsonProperty("x")]
        public double X { get; set; }

        [JsonProperty("y")]
        public double Y { get; set; }

        [JsonProperty("z")]
        public double Z { get; set; }
    }

    /// <summary>
    /// Integer box whose second corner is exclusive, matching how Capture scans the search box and
    /// fills the hit box.
    /// </summary>
    public sealed class CuboidData
    {
        [JsonProperty("x1")]
        public int X1 { get; set; }

        [JsonProperty("y1")]
        public int Y1 { get; set; }

        [JsonProperty("z1")]
        public int Z1 { get; set; }

        [JsonProperty("x2")]
        public int X2 { get; set; }

        [JsonProperty("y2")]
        public int Y2 { get; set; }

        [JsonProperty("z2")]
        public int Z2 { get; set; }
    }

    /// <summary>
    /// Values copied from the physics behavior's properties at capture time, without recomputation.
    /// </summary>
    public sealed class SnapshotPhysicsDiagnostic
    {
        [JsonProperty("last_displaced_volume_blocks")]
        public double LastDisplacedVolumeBlocks { get; set; }

        [JsonProperty("last_chisel_displacement_correction_m3")]
        public double LastChiselDisplacementCorrectionM3 { get; set; }

        [JsonProperty("last_chisel_be_count")]
        public int LastChiselBeCount { get; set; }

        [JsonProperty("last_chisel_true_mass_kg")]
        public double LastChiselTrueMassKg { get; set; }

        [JsonProperty("last_chisel_total_voxel_volume_m3")]
        public double LastChiselTotalVoxelVolumeM3 { get; set; }

        [JsonProperty("chisel_mass_correction_kg")]
        public double ChiselMassCorrectionKg { get; set; }

        [JsonProperty("vertical_velocity")]
        public double VerticalVelocity { get; set; }

        [JsonProperty("current_wave_amplitude")]
        public double CurrentWaveAmplitude { get; set; }

        [JsonProperty("last_total_mass_kg")]
        public double LastTotalMassKg { get; set; }

        [JsonProperty("last_corrected_mass_kg")]
        public double LastCorrectedMassKg { get; set; }
    }

    /// <summary>
    /// Counts of each collection in the hull surface result plus the digest from
    /// ComputeHullSurfaceHash.
    /// </summary>
    public sealed class SnapshotHullSurface
    {
        [JsonProperty("solid_cell_count")]
        public long SolidCellCount { get; set; }

        [JsonProperty("adjacency_count")]
        public long AdjacencyCount { get; set; }

        [JsonProperty("face_plus_y_count")]
        public long FacePlusYCount { get; set; }

        [JsonProperty("face_minus_y_count")]
        public long FaceMinusYCount { get; set; }

        [JsonProperty("face_plus_x_count")]
        public long FacePlusXCount { get; set; }

        [JsonProperty("face_minus_x_count")]
        public long FaceMinusXCount { get; set; }

        [JsonProperty("face_plus_z_count")]
        public long FacePlusZCount { get; set; }

        [JsonProperty("face_minus_z_count")]
        public long FaceMinusZCount { get; set; }

        [JsonProperty("top_voxel_column_count")]
        public long TopVoxelColumnCount { get; set; }

        [JsonProperty("surface_content_hash_sha256")]
        public string SurfaceContentHashSha256 { get; set; } = "";
    }

    /// <summary>
    /// Sealed-cavity results copied from the cavity integration at capture time.
    /// </summary>
    public sealed class SnapshotCavity
    {
        [JsonProperty("sealed_cell_count")]
        public long SealedCellCount { get; set; }

        [JsonProperty("displaced_volume_m3")]
        public double DisplacedVolumeM3 { get; set; }

        [JsonProperty("sealed_min_array_y")]
        public int SealedMinArrayY { get; set; }

        [JsonProperty("sealed_max_array_y")]
        public int SealedMaxArrayY { get; set; }
    }
}
