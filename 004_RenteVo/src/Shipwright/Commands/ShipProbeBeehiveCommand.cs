using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using RenteVo.Commands;
using RenteVo.Shipwright.Behaviors;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Commands
{
    /// <summary>
    /// `/ra ship probe-beehive &lt;shipid&gt;`.
    ///
    /// Deep on-demand reflection dump of every BlockEntityBeehive inside the ship's
    /// mini-dimension, for when bee popping doesn't fire on a ship: it reads the
    /// in-game state to decide if it's:
    ///
    /// - timing issue (lastCheckedAtTotalHours in future, harvestableAt still future,
    ///   cooldownUntilTotalHours preventing pop)
    /// - wood-source provider result issue (TryGetHarvestable returning null because
    ///   skepToPop never got populated by OnScanComplete)
    /// - climate source issue (MiniDimSampleHelper says warm enough but actual TemperatureC ≤ 0)
    /// - empty-skep scan-radius issue (HivePopSize &le; 0 because nearby deck doesn't have
    ///   the bee-shop physical block)
    ///
    /// Output covers all of: cached climate (vanilla GetClimateAt vs MiniDimSampleHelper wrapper),
    /// scan timing state, hive population state, harvestable target, nearby-flower counts.
    /// </summary>
    public static class ShipProbeBeehiveCommand
    {
        // Reflection sources for vanilla BlockEntityBeehive private fields. These have
        // no public API (no GetHarvestableState, no IsScanning accessor) so we read them
        // directly via cached FieldInfo.
        private static readonly FieldInfo F_LastChecked = AccessTools.Field(typeof(BlockEntityBeehive), "lastCheckedAtTotalHours");
        /// <summary>
        /// Each lookup yields null if the field name is absent from BlockEntityBeehive; every read
        /// below checks for null and prints NaN or -1 instead of throwing.
        /// </summary>
        private static readonly FieldInfo F_HarvestableAt = AccessTools.Field(typeof(BlockEntityBeehive), "harvestableAtTotalHours");
        private static readonly FieldInfo F_Cooldown = AccessTools.Field(typeof(BlockEntityBeehive), "cooldownUntilTotalHours");
        private static readonly FieldInfo F_BeginPopStart = AccessTools.Field(typeof(BlockEntityBeehive), "beginPopStartTotalHours");
        private static readonly FieldInfo F_PopHiveAfterHours = AccessTools.Field(typeof(BlockEntityBeehive), "popHiveAfterHours");
        private static readonly FieldInfo F_Activity = AccessTools.Field(typeof(BlockEntityBeehive), "activityLevel");
        private static readonly FieldInfo F_Roomness = AccessTools.Field(typeof(BlockEntityBeehive), "roomness");
        private static readonly FieldInfo F_IsWild = AccessTools.Field(typeof(BlockEntityBeehive), "isWildHive");
        private static readonly FieldInfo F_HivePopSize = AccessTools.Field(typeof(BlockEntityBeehive), "hivePopSize");
        private static readonly FieldInfo F_QuantityFlowers = AccessTools.Field(typeof(BlockEntityBeehive), "quantityNearbyFlowers");
        private static readonly FieldInfo F_QuantityHives = AccessTools.Field(typeof(BlockEntityBeehive), "quantityNearbyHives");
        private static readonly FieldInfo F_EmptySkeps = AccessTools.Field(typeof(BlockEntityBeehive), "emptySkeps");
        private static readonly FieldInfo F_SkepToPop = AccessTools.Field(typeof(BlockEntityBeehive), "skepToPop");

        /// <summary>
        /// Walks the ship's hull box in its mini-dimension and appends one report block per
        /// distinct beehive. The full text is also written to the server log.
        /// </summary>
        public static TextCommandResult HandleProbeBeehive(TextCommandCallingArgs args)
        {
            var player = args.Caller.Player as IServerPlayer;
            if (player == null)
                return TestOutput.Error("This command must be run by an in-game player.");

            var sapi = player.Entity?.Api as ICoreServerAPI;
            if (sapi == null)
                return TestOutput.Error("Could not resolve server API.");

            if (args.ArgCount < 1 || !(args[0] is string rawInput))
                return TestOutput.Error("Usage: /ra ship probe-beehive <shipid>. Use /ra ship list to find ship ids.");

            // The resolver supplies the error text, so the reply passes it through unchanged.
            if (!ShipIdResolver.TryResolve(rawInput, out long entityId, out string err))
                return TestOutput.Error(err);

            var e = sapi.World.GetEntityById(entityId);
            if (!(e is EntityChunkyShip ship))
                return TestOutput.Error(
                    $"Entity #{entityId} is not an EntityChunkyShip or not loaded. " +
                    $"Use /ra ship list to find ship ids.");

            var dim = ship.Dimension;
            if (dim == null)
                return TestOutput.Error($"Ship #{entityId} has no associated mini-dimension.");

            var sb = new StringBuilder();
            double totalHours = sapi.World.Calendar.TotalHours;
            double totalDays = sapi.World.Calendar.TotalDays;

            sb.AppendLine($"Beehive probe for ship #{entityId}:");
            sb.AppendLine($"  Calendar.TotalHours = {totalHours:F4}  TotalDays = {totalDays:F4}");
            sb.AppendLine($"  worldmap.MapSizeY = {sapi.World.BlockAccessor.MapSizeY}  " +
                          $"(mini-dim deck BEs sit at Y~8192-8210; pre-M5.17-G WalkBlocks " +
                          $"clamps to MapSizeY before applying the dim*1024 chunk-Y offset)");

            // Walk every block in the ship's hull box at dim=1; AdjustPosForSubDimension
            // translates the local-array iteration coord to the actual overworld address
            // the world stores, then SetDimension(1) signals mini-dim addressing.
            // (Iterating localArray coords with AdjustPosForSubDimension WITHOUT
            // SetDimension(1) makes the world treat them as overworld coords and never
            // find the BE.)
            var cuboid = ship.GetBehavior<EntityBehaviorShipPhysics>()?.HullBounds;
            // Without a physics behaviour or hull bounds, a 32x16x32 box from the origin is
            // scanned instead.
            int minX = cuboid?.MinX ?? 0;
            int minY = cuboid?.MinY ?? 0;
            int minZ = cuboid?.MinZ ?? 0;
            int maxX = cuboid?.MaxX ?? 32;
            int maxY = cuboid?.MaxY ?? 16;
            int maxZ = cuboid?.MaxZ ?? 32;

            int found = 0;
            var pos = new BlockPos(0, 0, 0, 0);
            // Track which BEs we've already probed — multilevel hives can register
            // at multiple block positions (lower half + upper half).
            var seen = new HashSet<long>();

            // Upper bounds are exclusive, so a block lying exactly on MaxX, MaxY or MaxZ is not
            // visited.
            for (int x = minX; x < maxX; x++)
            {
                for (int y = minY; y < maxY; y++)
                {
                    for (int z = minZ; z < maxZ; z++)
                    {
                        // The position is reused across iterations. It has to be reset, translated
                        // and then tagged with dimension 1 every time, in that order, or the
                        // lookup addresses the overworld.
                        pos.Set(x, y, z);
                        dim.AdjustPosForSubDimension(pos);
                        pos.SetDimension(1);
                        var be = dim.GetBlockEntity(pos);
                        if (be is BlockEntityBeehive hive)
                        {
                            // The key is an XOR of each coordinate times a large constant. Two
                            // different hives could hash to the same key, in which case the second
                            // is skipped. Both halves of a multiblock hive report the same
                            // hive.Pos, so that hive is listed once.
                            long posKey = hive.Pos.X * 73856093L ^ hive.Pos.Y * 19349663L ^ hive.Pos.Z * 83492791L;
                            if (!seen.Add(posKey)) continue;
                            found++;
                            AppendHiveBlock(sb, hive, sapi, totalHours, totalDays);
                        }
                    }
                }
            }

            // An empty result still succeeds, so a probe on a ship with no hives is not reported
            // as a failure.
            if (found == 0)
                sb.AppendLine("  (No BlockEntityBeehive found on this ship.)");
            else
            {
                sb.AppendLine();
                sb.AppendLine($"-- Summary: {found} beehive(s) probed. --");
            }

            // TrimEnd removes the trailing newline left by the last AppendLine.
            string text = sb.ToString().TrimEnd();
            CommandLogHelper.DumpToServerLog(sapi, "ship/probe-beehive", text);
            return TestOutput.Success(text);
        }

        private static void AppendHiveBlock(
            StringBuilder sb,
            BlockEntityBeehive hive,
            ICoreServerAPI sapi,
            double totalHours,
            double totalDays)
        {
            var pos = hive.Pos;
            // Converts world coordinates back to local array coordinates. With id 4097, gridX is 1
            // and gridZ is 1, so X 24600 gives localX 24600 - (8192 + 16384) = 24.
            int id = Vintagestory.API.Config.Dimensions.SubDimensionIdForPos(pos.X, pos.Z);
            int gridX = id % 4096;
            int gridZ = id / 4096;
            int localX = pos.X - (8192 + gridX * 16384);
            int localY = pos.Y - 8192;
            int localZ = pos.Z - (8192 + gridZ * 16384);

            sb.AppendLine();
            sb.AppendLine($"BE {hive.GetType().Name} @ offset ({pos.X}, {pos.Y}, {pos.Z}) " +
                          $"local-array ({localX}, {localY}, {localZ})  " +
                          $"pos.dimension={pos.dimension}");

            // Climate cache comparison.
            // (a) Raw vanilla GetClimateAt — has the bug for sub-dim BEs
            // (b) Routed helper (what BEs actually use)
            var rawClimate = sapi.World.BlockAccessor.GetClimateAt(pos, EnumGetClimateMode.ForSuppliedDate_TemperatureOnly, totalDays);
            // Both climate readings use the same date and mode, so any difference between them
            // comes only from how the position is routed.
            var adjustedClimate = MiniDimSampleHelper.GetClimateForBe(
                sapi.World, pos, EnumGetClimateMode.ForSuppliedDate_TemperatureOnly, totalDays, "BlockEntityBeehive-probe");
            sb.AppendLine($"  climate-raw (vanilla GetClimateAt): temp={FormatTemp(rawClimate)}");
            sb.AppendLine($"  climate-helper (M5.17-B routed):    temp={FormatTemp(adjustedClimate)}");

            // Wild/Domestic
            bool isWild = F_IsWild != null ? (bool)F_IsWild.GetValue(hive) : false;
            sb.AppendLine($"  isWildHive={isWild}  Harvestable={hive.Harvestable}");

            // Activity/Roomness (set by OnScanComplete; 0/0 means scan returned zero score)
            float activity = F_Activity != null ? (float)F_Activity.GetValue(hive) : float.NaN;
            float roomness = F_Roomness != null ? (float)F_Roomness.GetValue(hive) : float.NaN;
            // The marker is placed only when activity is at or below zero. A NaN activity fails
            // that comparison and gets no marker.
            string gateNote = activity <= 0f ? "  <-- SCAN GATE BLOCKED" : "";
            sb.AppendLine($"  activityLevel={activity:F4}{gateNote}  roomness={roomness:F2}");

            // Scan timing
            double lastChecked = F_LastChecked != null ? (double)F_LastChecked.GetValue(hive) : double.NaN;
            double harvestableAt = F_HarvestableAt != null ? (double)F_HarvestableAt.GetValue(hive) : double.NaN;
            double cooldown = F_Cooldown != null ? (double)F_Cooldown.GetValue(hive) : double.NaN;
            double beginPopStart = F_BeginPopStart != null ? (double)F_BeginPopStart.GetValue(hive) : double.NaN;
            float popAfter = F_PopHiveAfterHours != null ? (float)F_PopHiveAfterHours.GetValue(hive) : float.NaN;
            // A negative "h ago" value means lastChecked lies in the future. A NaN field carries
            // NaN through every derived value.
            sb.AppendLine($"  lastCheckedAtTotalHours = {lastChecked:F2}  ({totalHours - lastChecked:F2}h ago)");
            // The custom format always shows a sign: 3.5 prints "+3.50" and -2 prints "-2.00".
            sb.AppendLine($"  harvestableAtTotalHours = {harvestableAt:F2}  ({harvestableAt - totalHours:+0.00;-0.00}h from now)");
            sb.AppendLine($"  cooldownUntilTotalHours = {cooldown:F2}  ({cooldown - totalHours:+0.00;-0.00}h from now)");
            sb.AppendLine($"  beginPopStartTotalHours = {beginPopStart:F2}  popHiveAfterHours = {popAfter:F2}");

            // Population state
            object hivePopSizeRaw = F_HivePopSize != null ? F_HivePopSize.GetValue(hive) : null;
            int quantFlowers = F_QuantityFlowers != null ? (int)F_QuantityFlowers.GetValue(hive) : -1;
            int quantHives = F_QuantityHives != null ? (int)F_QuantityHives.GetValue(hive) : -1;
            // -1 covers both a missing field and a value that does not implement ICollection; a
            // genuinely empty list prints 0.
            int emptySkepsCount = F_EmptySkeps != null
                ? (F_EmptySkeps.GetValue(hive) as ICollection)?.Count ?? -1
                : -1;
            sb.AppendLine($"  hivePopSize={hivePopSizeRaw}  quantityNearbyFlowers={quantFlowers}  " +
                          $"quantityNearbyHives={quantHives}  emptySkeps.Count={emptySkepsCount}");

            // Hive-block state (Harvestable=true means there's a pop-here candidate)
            var hiveBlock = sapi.World.BlockAccessor.GetBlock(pos);
            string blockCode = hiveBlock == null ? "(null)" : hiveBlock.Code?.ToString() ?? "<null code>";
            sb.AppendLine($"  block-at-Pos: {blockCode}");

            // Target skep (if any)
            if (F_SkepToPop?.GetValue(hive) is BlockPos skepTarget)
            {
                var skepBlock = sapi.World.BlockAccessor.GetBlock(skepTarget);
                string skepCode = skepBlock == null ? "(null)" : skepBlock.Code?.ToString() ?? "<null code>";
                // Applies the same local-coordinate conversion as the hive itself, so the two can
                // be compared directly.
                int skepID = Vintagestory.API.Config.Dimensions.SubDimensionIdForPos(skepTarget.X, skepTarget.Z);
                int skepGridX = skepID % 4096;
                int skepGridZ = skepID / 4096;
                int skepLocalX = skepTarget.X - (8192 + skepGridX * 16384);
                int skepLocalY = skepTarget.Y - 8192;
                int skepLocalZ = skepTarget.Z - (8192 + skepGridZ * 16384);
                sb.AppendLine($"  skepToPop: ({skepTarget.X}, {skepTarget.Y}, {skepTarget.Z}) " +
                              $"local-array ({skepLocalX}, {skepLocalY}, {skepLocalZ}) dim={skepTarget.dimension}  " +
                              $"block-at-target: {skepCode}");
            }
            else
            {
                sb.AppendLine("  skepToPop: (null -- next OnScanComplete will pick a fresh target from emptySkeps)");
            }
        }

        /// <summary>
        /// Only the temperature is printed, which matches the TemperatureOnly mode used for both
        /// readings.
        /// </summary>
        private static string FormatTemp(ClimateCondition? climate)
        {
            if (climate == null) return "(null)";
            return $"{climate.Temperature:F2}C";
        }
    }
}
