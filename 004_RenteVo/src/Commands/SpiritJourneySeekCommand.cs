/*
 * Handles the seek command. It resolves a totem and stage, builds that stage's condition list, and
 * splits the conditions into two groups: those that can be checked from map-region data and those
 * that cannot. It then scores each loaded map region that can be sampled by how many of the
 * checkable conditions its centre sample meets. It keeps the highest score, preferring the region
 * nearer the player on a tie, reports it relative to the world spawn, and teleports the player
 * there. TrySampleRegion reads the climate, forest and terrain maps, EvaluateAgainstSample tests
 * one condition against those readings, and RegionCandidate carries the current best region
 * through the loop. The other conditions only reach the player as text from DescribeNonSeekable.
 */
using System.Collections.Generic;
using System.Text;
using RenteVo.Systems;
using RenteVo.Totem;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Commands;

public static class SpiritJourneySeekCommand
{
    // Climate constants for surface biomes
    private const float TEMP_MIN_C = -20f;
    /// <summary>
    /// Together with TEMP_MIN_C this maps a climate byte of 0..255 linearly onto -20..40 C. For
    /// example, a byte of 128 gives 128/255*60-20, about 10.1 C.
    /// </summary>
    private const float TEMP_RANGE_C = 60f;   // full climate-map swing (= maxTemperature - minTemperature)

    public static TextCommandResult HandleSeek(TextCommandCallingArgs args)
    {
        // The cast yields null both when the caller has no entity and when the API is not the
        // server one, so either case stops here.
        ICoreServerAPI sapi = args.Caller.Entity?.Api as ICoreServerAPI;
        if (sapi is null) return CommandFeedback.Err(args, "Server API unavailable.", "sj/seek");
        IServerPlayer player = args.Caller.Player as IServerPlayer;
        if (player?.Entity is null) return CommandFeedback.Err(args, "Must be run by a player.", "sj/seek");

        // On failure GetManager returns null and hands back the error result through err, which is
        // returned unchanged.
        SpiritJourneyManager manager = SpiritJourneyTestCommands.GetManager(args, "sj/seek", out TextCommandResult err);
        if (manager is null) return err;

        string totemCode = SpiritJourneyTestCommands.ResolveTotem(args, 0, out err);
        if (totemCode is null) return err;
        // Failure is signalled by err being non-null rather than by a special index, so err must
        // be checked here. The index is zero-based, which is why every message shows stageIndex +
        // 1.
        int stageIndex = SpiritJourneyTestCommands.ResolveStageArg(args, 1, manager, player.PlayerUID, totemCode, out err);
        if (err is not null) return err;

        JourneyStageDefinition stageDef = SpiritJourneyDefinitionFactory.BuildStageDefinition(totemCode, stageIndex);

        // Split conditions into location-scannable vs non-location
        List<IJourneyCondition> locationConds = new List<IJourneyCondition>();
        List<string> nonLocationConds = new List<string>();
        // Each condition lands in exactly one list. Seekable ones stay as objects for scoring,
        // while the rest are kept only as display strings.
        foreach (IJourneyCondition cond in stageDef.Conditions)
        {
            if (IsSeekable(cond))
                locationConds.Add(cond);
            else
                nonLocationConds.Add(DescribeNonSeekable(cond));
        }

        // The verbose log shortens type names by removing "Condition", so TemperatureCondition is
        // logged as Temperature.
        if (RenteVoModSystem.Config.VerboseLogging)
        {
            StringBuilder condList = new StringBuilder();
            for (int i = 0; i < locationConds.Count; i++)
            {
                if (i > 0) condList.Append(", ");
                condList.Append(locationConds[i].GetType().Name.Replace("Condition", ""));
            }
            sapi.Logger.Notification(
                $"[RA Totem] Seek: {totemCode} stage {stageIndex + 1} -- " +
                $"{locationConds.Count} seekable ({condList}), {nonLocationConds.Count} non-seekable");
        }

        // With nothing to score against map data, the command replies with the non-location
        // conditions only and does not teleport the player.
        if (locationConds.Count == 0)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"{totemCode} Stage {stageIndex + 1} has no " +
                          "location-scannable conditions.");
            if (nonLocationConds.Count > 0)
            {
                sb.AppendLine("Temporal / player conditions:");
                foreach (string mc in nonLocationConds)
                    sb.AppendLine($"  * {mc}");
            }
            return CommandFeedback.Ok(args, sb.ToString(), "sj/seek");
        }

        // Only regions currently loaded on the server are candidates, so areas never generated or
        // already unloaded cannot be found.
        Dictionary<long, IMapRegion> regions = sapi.WorldManager.AllLoadedMapRegions;
        int regionSize = sapi.WorldManager.RegionSize;
        int seaLevel = sapi.World.SeaLevel;

        if (RenteVoModSystem.Config.VerboseLogging)
            sapi.Logger.Notification(
                $"[RA Totem] Seek: scanning {regions.Count} loaded map regions...");

        double playerX = player.Entity.Pos.X;
        double playerZ = player.Entity.Pos.Z;
        EntityPos spawn = sapi.World.DefaultSpawnPosition;

        RegionCandidate bestCandidate = null;

        foreach (KeyValuePair<long, IMapRegion> entry in regions)
        {
            IMapRegion region = entry.Value;
            // The dictionary key is converted to region grid coordinates and scaled to blocks. For
            // example, with regionSize 512 and region X 3, absMinX is 1536 and the centre is 1792.
            Vec3i regionPos = sapi.WorldManager.MapRegionPosFromIndex2D(entry.Key);
            int absMinX = regionPos.X * regionSize;
            int absMinZ = regionPos.Z * regionSize;
            double regionCenterX = absMinX + regionSize / 2.0;
            double regionCenterZ = absMinZ + regionSize / 2.0;
            // Regions without usable climate data are skipped entirely and never become
            // candidates.
            if (!TrySampleRegion(
                    region, regionSize, seaLevel,
                    out float tempBaseline,
                    out float rainfall,
                    out float forestDensity,
                    out double altitudeAboveSea))
            {
                continue;
            }

            // Score: how many location conditions this region satisfies
            int score = 0;
            foreach (IJourneyCondition cond in locationConds)
            {
                if (EvaluateAgainstSample(cond, tempBaseline, rainfall, forestDensity,
                                          altitudeAboveSea, region))
                {
                    score++;
                }
            }

            // Coordinates in this log are relative to the world spawn, matching the final output,
            // rather than absolute block positions.
            if (score > 0 && RenteVoModSystem.Config.VerboseLogging)
            {
                int distX2 = (int)System.Math.Floor(regionCenterX - spawn.X);
                int distZ2 = (int)System.Math.Floor(regionCenterZ - spawn.Z);
                sapi.Logger.Notification(
                    $"[RA Totem] Seek: region ({distX2},{distZ2}) " +
                    $"score={score}/{locationConds.Count} " +
                    $"temp={tempBaseline:F1}C rain={rainfall:F2} " +
                    $"forest={forestDensity:F2} alt={altitudeAboveSea:F0}");
            }

            // The squared horizontal distance to the player is used only for comparison, so no
            // square root is needed per region. Height is ignored.
            double distSq = (regionCenterX - playerX) * (regionCenterX - playerX) +
                            (regionCenterZ - playerZ) * (regionCenterZ - playerZ);

            // The first sampled region is always taken even with a score of 0, so a result exists
            // whenever any region could be sampled. On an exact tie in both score and distance,
            // the region met earlier in dictionary order is kept.
            if (bestCandidate is null || score > bestCandidate.Score ||
                (score == bestCandidate.Score && distSq < bestCandidate.DistanceSq))
            {
                if (RenteVoModSystem.Config.VerboseLogging && bestCandidate is not null)
                {
                    int newDx = (int)System.Math.Floor(regionCenterX - spawn.X);
                    int newDz = (int)System.Math.Floor(regionCenterZ - spawn.Z);
                    int oldDx = (int)System.Math.Floor(bestCandidate.AbsX - spawn.X);
                    int oldDz = (int)System.Math.Floor(bestCandidate.AbsZ - spawn.Z);
                    sapi.Logger.Notification(
                        $"[RA Totem] Seek: new best at ({newDx},{newDz}) " +
                        $"score={score}/{locationConds.Count} " +
                        $"(was {bestCandidate.Score}/{locationConds.Count} at ({oldDx},{oldDz}))");
                }

                // A new candidate object replaces the old one. The sampled values are stored so
                // the output can show why this region was chosen.
                bestCandidate = new RegionCandidate
                {
                    AbsX = regionCenterX,
                    AbsZ = regionCenterZ,
                    Score = score,
                    DistanceSq = distSq,
                    TempBaseline = tempBaseline,
                    Rainfall = rainfall,
                    ForestDensity = forestDensity,
                    AltitudeAboveSea = altitudeAboveSea,
                };
            }
        }

        // This happens only when no region was loaded or every loaded region failed sampling.
        if (bestCandidate is null)
        {
            return CommandFeedback.Err(args,
                "No loaded map regions found. The world needs more exploration before seek can find matches.",
                "sj/seek");
        }

        // Relative coords from spawn for player-friendly output
        int relX = (int)System.Math.Floor(bestCandidate.AbsX - spawn.X);
        // Floor keeps negative offsets rounding toward negative infinity. For example, -0.5
        // becomes -1, not 0.
        int relZ = (int)System.Math.Floor(bestCandidate.AbsZ - spawn.Z);
        // This is the only square root taken, giving the horizontal distance from the player in
        // blocks for display.
        double dist = System.Math.Sqrt(bestCandidate.DistanceSq);

        StringBuilder output = new StringBuilder();
        output.AppendLine($"=== {totemCode} Stage {stageIndex + 1} Seek " +
                          $"({bestCandidate.Score}/{locationConds.Count} conditions) ===");
        output.AppendLine($"  Best match: X={relX} Z={relZ} " +
                          $"({dist:F0} blocks away)");
        output.AppendLine($"  Sampled: temp={bestCandidate.TempBaseline:F1}C  " +
                          $"rain={bestCandidate.Rainfall:F2}  " +
                          $"forest={bestCandidate.ForestDensity:F2}  " +
                          $"alt={bestCandidate.AltitudeAboveSea:F0}");

        // The best region may still miss some location conditions. The count is reported, but not
        // which ones, since only the total was kept.
        if (bestCandidate.Score < locationConds.Count)
        {
            output.AppendLine($"  Partial match -- {locationConds.Count - bestCandidate.Score} " +
                               "location condition(s) unmet at this region.");
            output.AppendLine("  Use /ra sj evaluate on arrival to see which.");
        }

        if (nonLocationConds.Count > 0)
        {
            output.AppendLine("Wait-for / do conditions (not location-based):");
            foreach (string desc in nonLocationConds)
                output.AppendLine($"  * {desc}");
        }

        // Teleport: chunk must be loaded at the position or the teleport
        // will walk through unloaded chunks and land anywhere.
        int tpChunkX = (int)System.Math.Floor(bestCandidate.AbsX) >> 5;
        int tpChunkZ = (int)System.Math.Floor(bestCandidate.AbsZ) >> 5;
        bool chunkLoaded = sapi.WorldManager.GetMapChunk(tpChunkX, tpChunkZ) is not null;

        if (chunkLoaded)
        {
            // If the surface height is unavailable, the fallback is one block above sea level. The
            // player is then placed one block above whichever value is used.
            int surfaceY = sapi.WorldManager.GetSurfacePosY(
                (int)bestCandidate.AbsX, (int)bestCandidate.AbsZ) ?? seaLevel + 1;
            player.Entity.TeleportToDouble(
                bestCandidate.AbsX, surfaceY + 1, bestCandidate.AbsZ);
            output.AppendLine($"  Teleported to X={relX} Y={surfaceY + 1} Z={relZ}.");
            if (RenteVoModSystem.Config.VerboseLogging)
                sapi.Logger.Notification($"[RA Totem] Seek: teleporting to surface Y={surfaceY + 1} (chunk loaded)");
        }
        else
        {
            // A fixed height 30 blocks above sea level is used because the terrain height there
            // cannot be read without the chunk.
            int safeY = seaLevel + 30;
            player.Entity.TeleportToDouble(
                bestCandidate.AbsX, safeY, bestCandidate.AbsZ);
            output.AppendLine($"  Teleported to safe altitude Y={safeY} " +
                              "(chunk was unloaded; descend to surface).");
            if (RenteVoModSystem.Config.VerboseLogging)
                sapi.Logger.Notification($"[RA Totem] Seek: teleporting to safe altitude Y={safeY} (chunk unloaded)");
        }

        output.AppendLine($"  Run /ra sj evaluate {totemCode} {stageIndex + 1} " +
                          "to verify conditions.");
        return CommandFeedback.Ok(args, output.ToString(), "sj/seek");
    }

    // -- Helpers -----------------------------------------------------------

    private static bool IsSeekable(IJourneyCondition cond) =>
        cond is AltitudeCondition         ||
        cond is TemperatureCondition       ||
        cond is RainfallCondition          ||
        cond is ForestDensityCondition     ||
        cond is StructureProximityCondition;

    /// <summary>
    /// Each bound is printed only when set, so a condition with one bound shows just that side. A
    /// type not listed falls back to its class name.
    /// </summary>
    private static string DescribeNonSeekable(IJourneyCondition cond) => cond switch
    {
        TimeOfDayCondition    t => $"Time of day: {t.MinHour:F0}-{t.MaxHour:F0}h",
        MoonPhaseCondition    m => $"Moon phase: {m.RequiredPhase}",
        SeasonCondition       s => $"Season: {s.RequiredSeason}",
        WindSpeedCondition    w =>
            $"Wind speed: {(w.MinSpeed.HasValue ? $">={w.MinSpeed:F1}" : "")} " +
            $"{(w.MaxSpeed.HasValue ? $"<={w.MaxSpeed:F1}" : "")}",
        PrecipitationCondition pr =>
            $"Precipitation: {(pr.MinIntensity.HasValue ? $">={pr.MinIntensity:F2}" : "")} " +
            $"{(pr.MaxIntensity.HasValue ? $"<={pr.MaxIntensity:F2}" : "")}",
        TemporalStormCondition ts =>
            $"Temporal storm: {(ts.RequireActive ? "must be active" : "must be inactive")}",
        LightLevelCondition   l =>
            $"Block light (torches/lamps): " +
            $"{(l.MinLevel.HasValue ? $">={l.MinLevel}" : "")} " +
            $"{(l.MaxLevel.HasValue ? $"<={l.MaxLevel}" : "")}",
        SkyAccessCondition    k =>
            k.MaxSunLight == 0
                ? "Enclosed: no sky access (dig in and seal the roof)"
                : $"Sky access: sun light <={k.MaxSunLight}",
        GeologicActivityCondition ga =>
            $"Geologic activity: {(ga.MinActivity.HasValue ? $">={ga.MinActivity:F2}" : "")} " +
            $"{(ga.MaxActivity.HasValue ? $"<={ga.MaxActivity:F2}" : "")} " +
            $"(not scannable from region data)",
        SittingCondition      _ => "Player must be sitting",
        HeldItemCondition     h => $"Hold item: {h.RequiredFirstCode}",
        FacingDirectionCondition fd =>
            $"Face direction: {fd.DirectionName ?? $"yaw {fd.TargetYaw:F1}"}",
        _ => cond.GetType().Name,
    };

    /// <summary>Sample a single map region for climate + forest + altitude data.</summary>
    private static bool TrySampleRegion(
        IMapRegion region,
        int regionSize,
        int seaLevel,
        out float tempBaseline,
        out float rainfall,
        out float forestDensity,
        out double altitudeAboveSea)
    {
        // The outputs are zeroed first so callers get defined values even when the method returns
        // false early.
        tempBaseline = 0f;
        rainfall = 0f;
        forestDensity = 0f;
        altitudeAboveSea = 0;

        IntDataMap2D climateMap = region.ClimateMap;
        // A missing or empty climate map is the only failure condition besides a sampling
        // exception, and it makes the whole region unusable.
        if (climateMap?.Data is null || climateMap.Data.Length == 0)
            return false;

        // Sample climate at normalised (0.5, 0.5) = centre of region.
        // IndexOutOfRange happens if a region map is stale (client-only data, race, etc.)
        // Skip gracefully instead of crashing the seek.
        int packed;
        try
        {
            // Normalised position (0.5, 0.5) is the region's centre, and the value is interpolated
            // between neighbouring map cells. Only this one point represents the whole region.
            packed = climateMap.GetUnpaddedColorLerpedForNormalizedPos(0.5f, 0.5f);
        }
        catch (System.IndexOutOfRangeException)
        {
            return false;
        }
        // packed: temperature in bits 16-23, rainfall in bits 8-15
        int tempByte = (packed >> 16) & 0xFF;
        int rainByte = (packed >> 8) & 0xFF;
        tempBaseline = tempByte / 255f * TEMP_RANGE_C + TEMP_MIN_C;
        rainfall = rainByte / 255f;

        // ForestMap is separate from ClimateMap -- same 0..255 range
        IntDataMap2D forestMap = region.ForestMap;
        // A missing forest map or a failed forest sample leaves density at 0 but still counts the
        // region as sampled.
        if (forestMap?.Data is not null && forestMap.Data.Length > 0)
        {
            try
            {
                int forestPacked = forestMap.GetUnpaddedColorLerpedForNormalizedPos(0.5f, 0.5f);
                // Only the lowest byte of the forest sample is used, scaled to 0..1.
                forestDensity = (forestPacked & 0xFF) / 255f;
            }
            catch (System.IndexOutOfRangeException)
            {
                forestDensity = 0f;
            }
        }

        // TerrainMap is a ushort[] -- sampled at its centre for the surface height
        ushort[] terrainMap = region.TerrainMap;
        if (terrainMap is not null && terrainMap.Length > 0)
        {
            // The terrain map is treated as square, with its side length taken from the square
            // root of its length. For example, 256 entries give a side of 16 and a centre index of
            // 8*16+8 = 136.
            int mapSize = (int)System.Math.Sqrt(terrainMap.Length);
            if (mapSize > 0)
            {
                int centerIdx = (mapSize / 2) * mapSize + (mapSize / 2);
                // This guards against a non-square length whose rounded-down side would still
                // index inside the array, and against a side length whose centre index would not.
                if (centerIdx < terrainMap.Length)
                    altitudeAboveSea = terrainMap[centerIdx] - seaLevel;
            }
        }

        return true;
    }

    /// <summary>Evaluate a seekable condition against pre-sampled region data.</summary>
    private static bool EvaluateAgainstSample(
        IJourneyCondition cond,
        float tempBaseline,
        float rainfall,
        float forestDensity,
        double altitudeAboveSea,
        IMapRegion region)
    {
        // In each range check an unset bound is ignored and set bounds are inclusive. For example,
        // MinTemperature 5 rejects a sample of 4.9 but accepts 5.0.
        switch (cond)
        {
            case AltitudeCondition alt:
                if (alt.MinAboveSeaLevel.HasValue && altitudeAboveSea < alt.MinAboveSeaLevel.Value)
                    return false;
                if (alt.MaxAboveSeaLevel.HasValue && altitudeAboveSea > alt.MaxAboveSeaLevel.Value)
                    return false;
                return true;

            case TemperatureCondition temp:
                if (temp.MinTemperature.HasValue && tempBaseline < temp.MinTemperature.Value)
                    return false;
                if (temp.MaxTemperature.HasValue && tempBaseline > temp.MaxTemperature.Value)
                    return false;
                return true;

            case RainfallCondition rain:
                if (rain.MinRainfall.HasValue && rainfall < rain.MinRainfall.Value)
                    return false;
                if (rain.MaxRainfall.HasValue && rainfall > rain.MaxRainfall.Value)
                    return false;
                return true;

            case ForestDensityCondition forest:
                if (forest.MinDensity.HasValue && forestDensity < forest.MinDensity.Value)
                    return false;
                if (forest.MaxDensity.HasValue && forestDensity > forest.MaxDensity.Value)
                    return false;
                return true;

            case StructureProximityCondition _:
                // This is met by any region that has at least one generated structure, with no
                // check on structure type or distance.
                List<GeneratedStructure> structures = region.GeneratedStructures;
                return structures is not null && structures.Count > 0;

            // Only the five types accepted by IsSeekable are scored here, and any other type would
            // simply count as unmet.
            default:
                return false;
        }
    }

    // -- Internal types ------------------------------------------------------

    private sealed class RegionCandidate
    {
        /// <summary>
        /// These are the absolute block coordinates of the region centre. They are converted to
        /// spawn-relative values only for messages.
        /// </summary>
        public double AbsX;
        public double AbsZ;
        public int Score;
        /// <summary>
        /// This is the squared horizontal distance from the player, kept only for tie-breaking and
        /// square-rooted once for output.
        /// </summary>
        public double DistanceSq;
        public float TempBaseline;
        public float Rainfall;
        public float ForestDensity;
        public double AltitudeAboveSea;
    }
}
