using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using RenteVo.Shipwright.Util;
using RenteVo.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;               // ParticlePoolQuads / ParticleGeneric
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Installs the client-side weather-particle heightmap patches so that
    /// rain particles stop at chunky-ship hulls instead of falling through.
    /// </summary>
    public static class ShipWeatherParticleHeightmapPatchInstaller
    {
        /// <summary>
        /// This ID covers both the spawn prefix and the TickNow transpiler, so one UnpatchAll
        /// removes both.
        /// </summary>
        private const string HarmonyId = "rentevo.shipwright.weatherparticleheightmap";
        private static Harmony? harmony;
        private static ICoreClientAPI? clientApi;

        internal static ICoreClientAPI? GetClientApi()
        {
            return clientApi;
        }

        public static void Install(ICoreClientAPI capi)
        {
            if (harmony != null) return;

            try
            {
                // The API is stored before patching because the spawn prefix reads it through
                // GetClientApi and returns early while it is null.
                clientApi = capi;
                harmony = new Harmony(HarmonyId);
                harmony.CreateClassProcessor(typeof(ShipWeatherHeightmapPoolSpawnPrefix)).Patch();
                // If this second patch throws, the catch nulls harmony without unpatching, so the
                // spawn prefix from the line above can stay applied.
                harmony.CreateClassProcessor(typeof(ShipWeatherParticleTickDeathCheckPatch)).Patch();
                ModLog.Info(capi.Logger,
                    "[shipwright] M5.9-G v3 weather-particle heightmap patch installed. " +
                    "Rain particles will no longer fall through chunky-ship hulls. " +
                    "Toggle VerboseLogging for per-promotion [ship-rain] diagnostics.");
            }
            catch (Exception ex)
            {
                ModLog.Error(capi.Logger,
                    $"M5.9-G weather-particle heightmap patch failed to install: {ex.Message}. " +
                    "Rain will continue to fall visually through ship decks; other Shipwright " +
                    $"features unaffected.\n{ex.StackTrace}");
                harmony = null;
                // Nulling the API also turns the spawn prefix into a no-op if it was applied
                // before the failure.
                clientApi = null;
            }
        }

        public static void Uninstall()
        {
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
            clientApi = null;
        }
    }

    /// <summary>
    /// Prefix on <c>ParticlePoolQuads.SpawnParticles</c>: for weather
    /// particle spawns, promotes each cell of the weather props'
    /// 16x16 <c>lowResRainHeightMap</c> to the roof Y of any nearby
    /// chunky ship covering that cell, so rain drops die at the ship's
    /// hull instead of falling through to the ground below.
    /// </summary>
    [HarmonyPatch(typeof(ParticlePoolQuads), "SpawnParticles",
        new[] { typeof(Vintagestory.API.Common.IParticlePropertiesProvider) })]
    public static class ShipWeatherHeightmapPoolSpawnPrefix
    {
        // Time-dedup: at most one promotion per DedupeWindowMs; further
        // calls within the window are skipped.
        private static long lastPromoteTickMs;
        // At 50 ms, repeated spawn calls promote the heightmap at most about 20 times a second.
        private const long DedupeWindowMs = 50L;

        // Rate-limit for the [ship-rain] diagnostic log: at most one
        // line per 1000 ms, and only when VerboseLogging is on. The
        // counters below tick on every promotion and are never reset.
        private static long lastDebugLogMs;
        public static long DiagCellsModified;
        public static long DiagPromotionFires;

        [HarmonyPrefix]
        public static void Prefix(Vintagestory.API.Common.IParticlePropertiesProvider particleProperties)
        {
            // Only weather particle spawns carry the rain heightmap; every other spawn passes
            // through untouched.
            if (particleProperties is not WeatherParticleProps wp) return;

            // Dedup: if a promotion already happened within
            // DedupeWindowMs, skip this call.
            long now = Environment.TickCount64;
            // The timestamp is stored only after all early returns pass, so a call that bails out
            // does not start a new dedup window.
            if (now - lastPromoteTickMs < DedupeWindowMs) return;

            var cApi = ShipWeatherParticleHeightmapPatchInstaller.GetClientApi();
            if (cApi == null) return;

            var playerEntity = cApi.World.Player?.Entity;
            if (playerEntity == null) return;

            // The heightmap is expected to be int[16,16]; a wrong-sized
            // heightmap OR an unset centerPos would index out of bounds.
            int[,] heightmap = wp.lowResRainHeightMap;
            BlockPos centerPos = wp.centerPos;
            if (heightmap == null || centerPos == null) return;
            if (heightmap.GetLength(0) != 16 || heightmap.GetLength(1) != 16) return;

            var nearbyShips = ShipwrightProximity.FindNearbyShipsThreadSafe(
                cApi.World, playerEntity.Pos.X, playerEntity.Pos.Z);
            // The result is indexed at [0] in the diagnostic log, so a non-null list is assumed to
            // hold at least one ship.
            if (nearbyShips == null) return;

            // The dedup window starts here, once the inputs are known to be usable.
            lastPromoteTickMs = now;

            // Min/max scan of the original heightmap only runs when
            // VerboseLogging is on; it feeds the diagnostic log below.
            int origMin = int.MaxValue, origMax = int.MinValue;
            bool _diagDebugOn = RenteVoModSystem.Config.VerboseLogging;
            DiagPromotionFires++;

            if (_diagDebugOn)
            {
                for (int fx = 0; fx < 16; fx++)
                for (int fz = 0; fz < 16; fz++)
                {
                    int oldH = heightmap[fx, fz];
                    if (oldH < origMin) origMin = oldH;
                    if (oldH > origMax) origMax = oldH;
                }
            }
            int cellsModifiedThisBatch = 0;

            // Each cell covers 4 blocks and cell 8 sits on centerPos, so the grid spans from 32
            // blocks before the center to 28 blocks after it. For example, cellX 0 gives
            // centerPos.X - 32 and cellX 15 gives centerPos.X + 28.
            for (int cellX = 0; cellX < 16; cellX++)
            {
                int offsetFromWpCx = (cellX - 8) * 4;
                int worldX = centerPos.X + offsetFromWpCx;

                for (int cellZ = 0; cellZ < 16; cellZ++)
                {
                    int offsetFromWpCz = (cellZ - 8) * 4;
                    int worldZ = centerPos.Z + offsetFromWpCz;

                    int oldHeight = heightmap[cellX, cellZ];
                    int newHeight = oldHeight;

                    // Heights are only ever raised, taking the highest roof among the ships that
                    // cover the cell, and vanilla terrain above a ship is kept.
                    foreach (var ship in nearbyShips)
                    {
                        if (!MiniDimSampleHelper.TryGetShipRoofYAtWorldXZ(
                            cApi.World, worldX, worldZ, ship, out int shipRoofY)) continue;
                        if (shipRoofY > newHeight) newHeight = shipRoofY;
                    }

                    if (newHeight > oldHeight)
                    {
                        // The heightmap is changed in place, so the raised value stays until the
                        // game rewrites the array.
                        heightmap[cellX, cellZ] = newHeight;
                        cellsModifiedThisBatch++;
                    }
                }
            }

            // Only emit when at least one cell was actually modified,
            // VerboseLogging is on, and the 1000 ms rate cap allows it.
            DiagCellsModified += cellsModifiedThisBatch;
            if (cellsModifiedThisBatch > 0 && _diagDebugOn
                && (now - lastDebugLogMs) >= 1000L)
            {
                lastDebugLogMs = now;
                int newMin = int.MaxValue, newMax = int.MinValue;
                for (int fx = 0; fx < 16; fx++)
                for (int fz = 0; fz < 16; fz++)
                {
                    int nh = heightmap[fx, fz];
                    if (nh < newMin) newMin = nh;
                    if (nh > newMax) newMax = nh;
                }
                // The log shows only the first ship's positions, even when the cells were raised
                // by other ships.
                var firstShip = nearbyShips[0];
                double shipDimY = firstShip.Dimension?.CurrentPos?.Y ?? double.NaN;
                ModLog.Debug(cApi.Logger,
                    "[ship-rain] heightmap promotion: " +
                    $"player.Y={playerEntity.Pos.Y:F1} ship.Pos.Y={firstShip.Pos.Y:F1} " +
                    $"dim.CurrentPos.Y={shipDimY:F1} | " +
                    $"orig heightmap [{origMin}..{origMax}] -> " +
                    $"new [{newMin}..{newMax}] | " +
                    $"cells modified this batch: {cellsModifiedThisBatch} | " +
                    $"cumulative: fires={DiagPromotionFires} " +
                    $"cellsModified={DiagCellsModified}");
            }
        }
    }

    /// <summary>
    /// Transpiler patch on <c>ParticleGeneric.TickNow</c> that replaces
    /// the first <see cref="IBlockAccessor.GetRainMapHeightAt(int, int)"/>
    /// call with a static helper returning
    /// <c>lowResRainHeightMap[cell] + 4</c> when that is above the
    /// vanilla rain-map height, and the vanilla height otherwise.
    ///
    /// <para>The helper reads
    /// <c>WeatherSimulationParticles.lowResRainHeightMap</c> and
    /// <c>centerPos</c> reference-only (no writes).</para>
    /// </summary>
    [HarmonyPatch(typeof(ParticleGeneric), "TickNow")]
    public static class ShipWeatherParticleTickDeathCheckPatch
    {
        // Margin added above the promoted heightmap cell.
        private const int RainDeathSafetyMargin = 4;

        // Heightmap and center position captured on first use and
        // reused afterwards.
        private static int[,]? cachedHeightmapRef;
        private static BlockPos? cachedCenterPosRef;

        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> Transpile(
            IEnumerable<CodeInstruction> instructions)
        {
            // Splice exactly once: only the first matching call is
            // replaced.
            bool spliced = false;

            foreach (var ins in instructions)
            {
                // Only the first GetRainMapHeightAt call in TickNow is replaced; any later calls
                // keep the vanilla behaviour.
                if (!spliced && ins.Calls(RainMapMethod))
                {
                    // The helper takes the same (IBlockAccessor, int, int)
                    // stack arguments; replace the call and carry over
                    // branch labels / exception blocks.
                    var stub = new CodeInstruction(OpCodes.Call,
                        OverrideMethod);
                    // Without the labels, jumps that targeted the original call would point at
                    // nothing and the method would be invalid.
                    stub.labels.AddRange(ins.labels);
                    stub.blocks.AddRange(ins.blocks);
                    yield return stub;
                    spliced = true;
                }
                else
                {
                    yield return ins;
                }
            }
        }

        /// <summary>
        /// Replacement target for the
        /// <see cref="IBlockAccessor.GetRainMapHeightAt(int, int)"/> call
        /// in <c>ParticleGeneric.TickNow</c>. Returns the heightmap cell
        /// plus the safety margin when the cell is above the vanilla
        /// height, otherwise the vanilla height.
        /// </summary>
        public static int OverrideRainMapHeightForParticle(
            IBlockAccessor blockAccess, int worldX, int worldZ)
        {
            // The vanilla height is always queried first; it is the fallback for every early
            // return below.
            int playerBaseline = blockAccess.GetRainMapHeightAt(worldX, worldZ);

            // Resolve the heightmap reference once and reuse it.
            if (cachedHeightmapRef == null)
            {
                // Both fields are read once, and later calls reuse these references. This holds
                // only while the game keeps mutating the same array and BlockPos instances.
                cachedHeightmapRef = HeightmapField.GetValue(null) as int[,];
                cachedCenterPosRef = CenterPosField.GetValue(null) as BlockPos;
                // If the heightmap field is null, nothing is cached, so the read is retried on the
                // next call.
                if (cachedHeightmapRef == null) return playerBaseline;
            }
            var centerPos = cachedCenterPosRef;
            if (centerPos == null) return playerBaseline;

            // index = (worldX - center.X) / 4 + 8 in 16x16 coords.
            int worldOffsetX = worldX - centerPos.X;
            int worldOffsetZ = worldZ - centerPos.Z;
            // Integer division rounds toward zero, so offsets from -3 to +3 all map to cell 8. For
            // example, offset -5 gives -1 + 8 = cell 7.
            int cellX = worldOffsetX / 4 + 8;
            int cellZ = worldOffsetZ / 4 + 8;
            // Positions outside the 16x16 window fall back to vanilla rather than indexing out of
            // range.
            if (cellX < 0 || cellX >= 16 || cellZ < 0 || cellZ >= 16)
            {
                return playerBaseline;
            }

            int heightmapY = cachedHeightmapRef[cellX, cellZ];
            if (heightmapY <= playerBaseline)
            {
                return playerBaseline;
            }

            // For example, a promoted cell of 70 over vanilla 62 returns 74.
            return heightmapY + RainDeathSafetyMargin;
        }

        /// <summary>
        /// These lookups throw while the type initializer runs, so the error surfaces when Harmony
        /// first touches the class, inside the installer's catch.
        /// </summary>
        private static readonly MethodInfo RainMapMethod =
            AccessTools.Method(typeof(IBlockAccessor), nameof(IBlockAccessor.GetRainMapHeightAt),
                new[] { typeof(int), typeof(int) })
            ?? throw new InvalidOperationException(
                "[shipwright] IBlockAccessor.GetRainMapHeightAt(int, int) " +
                "not found -- VS API drift. M5.9-G v3 particle tick " +
                "patch cannot install.");

        private static readonly MethodInfo OverrideMethod =
            AccessTools.Method(typeof(ShipWeatherParticleTickDeathCheckPatch),
                nameof(OverrideRainMapHeightForParticle))
            ?? throw new InvalidOperationException(
                "[shipwright] OverrideRainMapHeightForParticle not found " +
                "-- transpiler splice impossible. Build is broken.");

        private static readonly FieldInfo HeightmapField =
            AccessTools.Field(typeof(WeatherSimulationParticles),
                "lowResRainHeightMap")
            ?? throw new InvalidOperationException(
                "[shipwright] WeatherSimulationParticles.lowResRainHeightMap " +
                "not found -- VS API drift. M5.9-G v3 cannot install.");

        private static readonly FieldInfo CenterPosField =
            AccessTools.Field(typeof(WeatherSimulationParticles),
                "centerPos")
            ?? throw new InvalidOperationException(
                "[shipwright] WeatherSimulationParticles.centerPos " +
                "not found -- VS API drift. M5.9-G v3 cannot install.");
    }
}
