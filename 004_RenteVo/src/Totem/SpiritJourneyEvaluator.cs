/*
 * Evaluate builds one context per call through BuildContext and hands that same snapshot to each
 * condition in definition order, then wraps the results with the definition's dimmer flag.
 * BuildContext takes position, calendar, climate, light and wind from the world and its block
 * accessor, storm and precipitation from their mod systems, and the nearest structure from the map
 * region. Missing sources fall back to neutral values instead of failing.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Totem;

/// <summary>
/// Reads the player's surroundings once into a JourneyEvalContext (climate, light, wind, weather,
/// temporal storm, calendar, posture, held item, nearest generated structure) and runs a stage's
/// conditions against it.
/// </summary>
public static class SpiritJourneyEvaluator
{
    /// <summary>
    /// Only floor sitting counts, and a null entity is treated as not seated.
    /// </summary>
    public static bool IsSeated(EntityPlayer entity) => entity != null && entity.Controls.FloorSitting;

    public static JourneyEvalResult Evaluate(EntityPlayer entity, IWorldAccessor world, JourneyStageDefinition definition)
    {
        // A null definition, or one without conditions, passes without reading the world at all.
        if (definition == null || definition.Conditions.Count == 0) return JourneyEvalResult.TrivialPass;
        var ctx = BuildContext(entity, world);
        var results = new List<ConditionResult>(definition.Conditions.Count);
        foreach (IJourneyCondition c in definition.Conditions) results.Add(c.Evaluate(ctx));
        return new JourneyEvalResult(results, definition.ConditionsAreDimmers);
    }

    public static JourneyEvalContext BuildContext(EntityPlayer entity, IWorldAccessor world)
    {
        Vec3d pos = entity.Pos.XYZ;
        BlockPos bpos = entity.Pos.AsBlockPos;
        IBlockAccessor ba = world.BlockAccessor;
        // A null climate or wind reading falls back to a fresh default object, so the field reads
        // below do not throw.
        ClimateCondition climate = ba.GetClimateAt(bpos) ?? new ClimateCondition();
        Vec3d wind = ba.GetWindSpeedAt(pos) ?? new Vec3d();
        // Either mod system may be absent; precipitation then reads 0 and the storm fields report
        // no storm.
        var storm = world.Api.ModLoader.GetModSystem<SystemTemporalStability>();
        var weather = world.Api.ModLoader.GetModSystem<WeatherSystemBase>();
        // This is the code path without its domain; the part before the first dash becomes
        // HeldItemFirstCode, e.g. a path such as axe-copper gives axe, which the timbersaw pool's
        // held-item condition asks for.
        string held = entity.RightHandItemSlot?.Itemstack?.Collectible?.Code?.Path;
        var (structureCode, structureDistance) = NearestStructure(world, pos);
        // With no health behavior or a non-positive maximum, the fraction stays 1, which
        // HealthCondition counts as unhurt.
        var health = entity.GetBehavior<EntityBehaviorHealth>();
        return new JourneyEvalContext
        {
            PlayerPos = pos,
            // The entity's yaw is 0 facing north (-Z) and a quarter turn faces west; the facing
            // conditions count from east, north at a quarter turn.
            PlayerYaw = (float)GameMath.Mod(entity.Pos.Yaw + Math.PI / 2, 2 * Math.PI),
            SeaLevel = world.SeaLevel,
            AltitudeAboveSeaLevel = pos.Y - world.SeaLevel,
            HourOfDay = world.Calendar.HourOfDay,
            MoonPhase = world.Calendar.MoonPhase,
            MoonPhaseHalo = RenteVoModSystem.Config?.SkyClock?.MoonPhaseHalo ?? 0,
            Season = world.Calendar.GetSeason(bpos),
            Temperature = climate.Temperature,
            Rainfall = climate.WorldgenRainfall,
            ForestDensity = climate.ForestDensity,
            GeologicActivity = climate.GeologicActivity,
            PrecipitationIntensity = weather?.GetPrecipitation(pos) ?? 0f,
            WindSpeed = wind.Length(),
            WindVector = wind,
            SunLightLevel = ba.GetLightLevel(bpos, EnumLightLevelType.OnlySunLight),
            BlockLightLevel = ba.GetLightLevel(bpos, EnumLightLevelType.OnlyBlockLight),
            IsTemporalStormActive = storm?.StormData?.nowStormActive == true,
            TemporalStormStrength = storm?.StormData?.nowStormActive == true ? storm.StormData.stormGlitchStrength : 0f,
            IsSitting = IsSeated(entity),
            HealthFraction = health != null && health.MaxHealth > 0 ? health.Health / health.MaxHealth : 1f,
            HeldItemCode = held,
            HeldItemFirstCode = held?.Split('-')[0],
            NearestStructureCode = structureCode,
            NearestStructureDistance = structureDistance,
        };
    }

    /// <summary>The closest generated structure in the player's map region, by distance to its box centre.</summary>
    private static (string code, double distance) NearestStructure(IWorldAccessor world, Vec3d pos)
    {
        // Map regions are read only through the server API; anywhere else the result is no
        // structure at distance double.MaxValue.
        if (world.Api is not ICoreServerAPI sapi) return (null, double.MaxValue);
        int size = sapi.WorldManager.RegionSize;
        // Integer division maps the position to region coordinates, e.g. X 1000 with a region size
        // of 512 gives region 1. Only this one region is searched.
        IMapRegion region = sapi.WorldManager.GetMapRegion((int)pos.X / size, (int)pos.Z / size);
        string code = null;
        double best = double.MaxValue;
        if (region?.GeneratedStructures == null) return (code, best);
        foreach (GeneratedStructure s in region.GeneratedStructures)
        {
            if (s?.Location == null) continue;
            // Distance is horizontal only, measured from the player to the centre of the
            // structure's box.
            double dx = (s.Location.X1 + s.Location.X2) / 2.0 - pos.X, dz = (s.Location.Z1 + s.Location.Z2) / 2.0 - pos.Z;
            double d = Math.Sqrt(dx * dx + dz * dz);
            if (d < best) { best = d; code = s.Code; }
        }
        return (code, best);
    }
}
