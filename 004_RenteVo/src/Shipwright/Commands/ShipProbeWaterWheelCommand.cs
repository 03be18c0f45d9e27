using System;
using System.Reflection;
using System.Text;
using HarmonyLib;
using RenteVo.Commands;
using RenteVo.Shipwright.Patches;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent.Mechanics;

namespace RenteVo.Shipwright.Commands
{
    /// <summary>
    /// <c>/ship probewaterwheel [shipid]</c> — reports the state of every <see cref="BEBehaviorMPWaterWheel"/>
    /// block placed on a chunky ship's hull. Without an id, snaps to the
    /// nearest EntityChunkyShip within 64 blocks; with
    /// an id (numeric entity EntityId OR Shipwright shipId), probes
    /// that specific ship.
    /// Reports per wheel:
    ///   - <c>IsComplete</c> from the construction behavior.
    ///   - <c>flowRate</c> stored on the BE.
    ///   - <c>dir</c> / <c>blocked</c> to see whether vanilla's trace succeeded at a
    ///     finer level than <c>flowRate</c>.
    ///   - <c>Network</c> reference (whether the wheel is currently registered as
    ///     a producer on a mechanical network).
    ///   - The wheel's world-rendered center vs. nearby liquid block positions.
    ///   - <c>ShipWaterWheelCheckWaterPrefix.Get*</c> global counters so a single
    ///     read tells us if our prefix fired at all.
    ///
    /// Does NOT call <c>CheckWater()</c> -- that could itself mutate flowRate and
    /// muddy the diagnostic snapshot. All readings are read-only.
    /// </summary>
    public static class ShipProbeWaterWheelCommand
    {
        // Nearest-ship search radius (squared distance). 64^2 = 4096.
        private const double NearestShipRangeSquared = 4096.0;

        public static TextCommandResult HandleProbeWaterWheel(TextCommandCallingArgs args)
        {
            IServerPlayer p = args.Caller.Player as IServerPlayer;
            // Console or other non-player callers are rejected because the no-id path needs a
            // player position.
            if (p is null)
            {
                return TestOutput.Error("This command must be run by an in-game player.");
            }

            ICoreServerAPI sapi = p.Entity?.Api as ICoreServerAPI;
            if (sapi is null)
            {
                return TestOutput.Error("Could not resolve server API.");
            }

            // Args are `[shipid] [reset]` — peel `reset` out first so
            // it never reaches the shipid resolver. The token can land in
            // either position: `shipprobewaterwheel reset` (arg0) OR
            // `shipprobewaterwheel 12 reset` (arg1). `reset` resets the global
            // counters after printing them. Without it, the counters
            // accumulate across probes.
            string argAt(int i) => args.ArgCount > i ? args[i] as string : null;
            string a0 = argAt(0);
            string a1 = argAt(1);
            // "reset" is matched in either of the first two positions, case-insensitively. A third
            // argument is never read.
            bool doReset =
                string.Equals(a0, "reset", StringComparison.OrdinalIgnoreCase)
                || string.Equals(a1, "reset", StringComparison.OrdinalIgnoreCase);
            // A0 only counts as a ship id when it is not "reset". A lone "reset" therefore falls
            // through to the nearest-ship search instead of failing id resolution.
            string shipIdArg =
                !string.Equals(a0, "reset", StringComparison.OrdinalIgnoreCase) ? a0 : null;

            EntityChunkyShip ship = null;
            if (!string.IsNullOrWhiteSpace(shipIdArg))
            {
                if (!Util.ShipIdResolver.TryResolve(shipIdArg, out long entityId, out string resolveError))
                {
                    return TestOutput.Error(resolveError);
                }
                Entity resolved = sapi.World.GetEntityById(entityId);
                if (resolved is null)
                {
                    return TestOutput.Error($"No entity found with id {entityId}.");
                }
                // An id that resolves to a different entity type is rejected, and the actual type
                // name is included in the error to help diagnose it.
                if (resolved is not EntityChunkyShip asShip)
                {
                    return TestOutput.Error(
                        $"Entity #{entityId} is not an EntityChunkyShip " +
                        $"(actual type: {resolved.GetType().Name}).");
                }
                ship = asShip;
            }
            else
            {
                // Snap to nearest EntityChunkyShip within 64 blocks.
                ship = FindNearestShip(sapi, p.Entity.Pos.XYZ);
                if (ship is null)
                {
                    return TestOutput.Error(
                        "No EntityChunkyShip found within 64 blocks of you. " +
                        "Specify a shipid or move closer.");
                }
            }

            IMiniDimension dim = ship.Dimension;
            // Without a mini-dimension there is no block storage to scan, so the command stops
            // here.
            if (dim is null)
            {
                return TestOutput.Error(
                    $"Ship #{ship.EntityId} has no associated mini-dimension.");
            }

            var sb = new StringBuilder();
            sb.AppendLine($"Waterwheel probe for ship #{ship.EntityId}:");
            // 57.29578 converts radians to degrees, so a yaw of 1.5708 rad is shown as 90.0deg.
            sb.AppendLine($"  Ship pose: ({ship.Pos.X:F2}, {ship.Pos.Y:F2}, {ship.Pos.Z:F2}) " +
                          $"yaw={ship.Pos.Yaw * 57.29578f:F1}deg  subDim={dim.subDimensionId}");
            sb.AppendLine();
            sb.AppendLine("-- M5.20 prefix counters --");
            sb.AppendLine($"  TotalChecks                  = {ShipWaterWheelCheckWaterPrefix.TotalChecks}");
            sb.AppendLine($"  MiniDimHits                  = {ShipWaterWheelCheckWaterPrefix.MiniDimHits}");
            sb.AppendLine($"  ShipResolveFailed            = {ShipWaterWheelCheckWaterPrefix.ShipResolveFailed}");
            sb.AppendLine($"  WorldFrameWaterFound         = {ShipWaterWheelCheckWaterPrefix.WorldFrameWaterFound}");
            sb.AppendLine($"  VelocityContributionApplied  = {ShipWaterWheelCheckWaterPrefix.VelocityContributionApplied}");
            sb.AppendLine($"  BlockedByBypassed            = {ShipWaterWheelCheckWaterPrefix.BlockedByBypassed}");
            sb.AppendLine($"  PrefixThrew                  = {ShipWaterWheelCheckWaterPrefix.PrefixThrew}");

            // Any exception counted by the prefix is called out here so that the rest of the
            // report is not trusted blindly.
            if (ShipWaterWheelCheckWaterPrefix.PrefixThrew > 0)
            {
                sb.AppendLine("  !! PrefixThrew > 0 -- check server-main.log for stack traces !!");
            }

            // Bounds for our scan.
            Cuboidi hull = ship.GetBehavior<Behaviors.EntityBehaviorShipPhysics>()?.HullBounds;
            int minX = hull?.MinX ?? 0;
            int minY = hull?.MinY ?? 0;
            int minZ = hull?.MinZ ?? 0;
            int maxX = hull?.MaxX ?? 32;
            // The scan extends 20 blocks above the hull's max Y so that blocks placed above the
            // recorded hull bounds are still checked. With no physics behavior, the fallback scan
            // is 0..32 by 0..36 by 0..32.
            int maxY = (hull?.MaxY ?? 16) + 20;
            int maxZ = hull?.MaxZ ?? 32;

            sb.AppendLine();
            sb.AppendLine($"  Hull bounds (local-array, +20 Y headroom): " +
                          $"({minX},{minY},{minZ})..({maxX},{maxY},{maxZ})");
            sb.AppendLine();

            int probed = 0;
            var mut = new BlockPos(0, 0, 0, 0);
            var seen = new System.Collections.Generic.HashSet<long>();
            // Max bounds are exclusive here, so a wheel sitting exactly on MaxX, MaxY or MaxZ is
            // not visited.
            for (int x = minX; x < maxX; x++)
            {
                for (int y = minY; y < maxY; y++)
                {
                    for (int z = minZ; z < maxZ; z++)
                    {
                        mut.Set(x, y, z);
                        // Converts the local-array cell into the sub-dimension's offset
                        // coordinates. The dimension is set to 1 afterwards because the lookup
                        // needs both the offset and the mini-dimension layer.
                        dim.AdjustPosForSubDimension(mut);
                        mut.SetDimension(1);
                        BlockEntity be = dim.GetBlockEntity(mut);
                        if (be is null) continue;
                        BEBehaviorMPWaterWheel wheel = be.GetBehavior<BEBehaviorMPWaterWheel>();
                        if (wheel is null) continue;
                        // Hashes the block entity's own position, so a wheel whose entity is
                        // reached from more than one scanned cell is reported once. Two different
                        // wheels whose hashes collide would also collapse into one line, so this
                        // counts distinct keys, not guaranteed distinct wheels.
                        long key = ((long)be.Pos.X * 73856093) ^ ((long)be.Pos.Y * 19349663) ^ ((long)be.Pos.Z * 83492791);
                        if (!seen.Add(key)) continue;
                        probed++;
                        AppendWaterWheelBlock(sb, wheel, be, ship, dim, sapi);
                    }
                }
            }

            if (probed == 0)
            {
                sb.AppendLine("  (No BEBehaviorMPWaterWheel BE found on this ship.)");
                sb.AppendLine("  (Place a waterwheel block on the deck. Vanilla code `game:waterwheel-{side}` from the survival mod.)");
            }
            else
            {
                sb.AppendLine();
                sb.AppendLine($"-- Summary: {probed} waterwheel(s) probed. --");
            }

            // The reset runs after the report is built, so the printed counters are the values
            // from before the reset.
            if (doReset)
            {
                ShipWaterWheelCheckWaterPrefix.ResetDiagnostics();
                sb.AppendLine();
                sb.AppendLine("  (counters reset)");
            }

            // The same report text goes to the server log and to the caller, so a long report that
            // gets truncated in chat can still be read in full in the log.
            string report = sb.ToString().TrimEnd();
            CommandLogHelper.DumpToServerLog(sapi, "ship/probe-waterwheel", report);
            return TestOutput.Success(report);
        }

        // ------------------------------------------------------------------
        //  Per-wheel reporter
        // ------------------------------------------------------------------

        private static readonly FieldInfo F_FlowRate =
            AccessTools.Field(typeof(BEBehaviorMPWaterWheel), "flowRate");

        private static readonly FieldInfo F_Dir =
            AccessTools.Field(typeof(BEBehaviorMPWaterWheel), "dir");

        private static readonly FieldInfo F_Blocked =
            AccessTools.Field(typeof(BEBehaviorMPWaterWheel), "blocked");

        private static readonly FieldInfo F_SuitableCount =
            AccessTools.Field(typeof(BEBehaviorMPWaterWheel), "suitablePowerSourceBlockCount");

        private static readonly FieldInfo F_Facing =
            AccessTools.Field(typeof(BEBehaviorMPWaterWheel), "facing");

        private static readonly FieldInfo F_Diameter =
            AccessTools.Field(typeof(BEBehaviorMPWaterWheel), "diameter");

        // Surfaced so a flowRate of 0 with suitableCount > 0 can be told apart
        // from vanilla's own minimum-flow gate rejecting the wheel.
        private static readonly FieldInfo F_RequiresMinFlow =
            AccessTools.Field(typeof(BEBehaviorMPWaterWheel), "requiresMinFlowSpeed");

        // Plank-completion probe. The construction behavior is read
        // through reflection so its IsComplete state can be reported.
        private static readonly FieldInfo F_BebConstructable =
            AccessTools.Field(typeof(BEBehaviorMPWaterWheel), "bebconstructable");

        // Reflects bebconstructable.IsComplete via the live behavior object.
        private static readonly PropertyInfo P_IsComplete =
            AccessTools.Property(
                AccessTools.TypeByName("Vintagestory.GameContent.Mechanics.BEBehaviorRightClickConstructable"),
                "IsComplete");

        // capableSpeed lives on BEBehaviorMPRotor (parent of WaterWheel).
        private static readonly FieldInfo F_CapableSpeed =
            AccessTools.Field(typeof(BEBehaviorMPRotor), "capableSpeed");

        // network and propagationDir are fields on BEBehaviorMPBase.
        private static readonly FieldInfo F_Network =
            AccessTools.Field(typeof(BEBehaviorMPBase), "network");

        private static readonly FieldInfo F_PropagationDir =
            AccessTools.Field(typeof(BEBehaviorMPBase), "propagationDir");

        private static void AppendWaterWheelBlock(
            StringBuilder sb,
            BEBehaviorMPWaterWheel wh,
            BlockEntity be,
            EntityChunkyShip ship,
            IMiniDimension dim,
            ICoreServerAPI sapi)
        {
            BlockPos localPos = be.Pos;
            // Local-array orientation: subtract the per-sub-dim base offsets to get
            // back to local coords.
            int id = Dimensions.SubDimensionIdForPos(localPos.X, localPos.Z);
            // Sub-dimension ids are laid out in a grid 4096 columns wide. Each cell is 16384
            // blocks across with an 8192 base offset. For example, id 4097 gives col 1, row 1, so
            // local X = X - 24576.
            int col = id % 4096;
            int row = id / 4096;
            int localX = localPos.X - (8192 + (col * 16384));
            // Y uses only the fixed 8192 base. There is no row or column term in Y.
            int localY = localPos.Y - 8192;
            int localZ = localPos.Z - (8192 + (row * 16384));

            sb.AppendLine(
                $"BE {be.GetType().Name} ({be.Block?.Code}) @ offset " +
                $"({localPos.X}, {localPos.Y}, {localPos.Z})  local-array ({localX}, {localY}, {localZ})  " +
                $"pos.dimension={localPos.dimension}");

            // IsComplete reflection. We surface this as a clear
            // "incomplete" line so the diagnostic doesn't look like the
            // detection failed when really the wheel just hasn't been
            // finished yet.
            object bc = F_BebConstructable?.GetValue(wh);
            bool? isComplete = null;
            if (bc is not null && P_IsComplete is not null)
            {
                isComplete = P_IsComplete.GetValue(bc) as bool?;
            }
            // Only an explicit false is flagged. A null (field or property not found) is reported
            // as "(unknown)" with no warning.
            string constructStatus =
                isComplete == false ? "  <-- INCOMPLETE -> NO TORQUE"
                : "";
            sb.AppendLine(
                $"  Construction: IsComplete = {isComplete?.ToString() ?? "(unknown)"}" +
                constructStatus);

            // Facing / diameter
            BlockFacing facing = F_Facing?.GetValue(wh) as BlockFacing;
            // Each reflected read falls back to a sentinel when the field is missing or has a
            // different type: -1 for ints, NaN for floats and doubles, false for blocked. A -1 or
            // NaN in the report means the value could not be read, not a real reading.
            int diameter = (F_Diameter?.GetValue(wh) as int?) ?? -1;
            float requiresMinFlow = (F_RequiresMinFlow?.GetValue(wh) as float?) ?? float.NaN;
            sb.AppendLine(
                $"  Geometry: facing = {facing?.Code ?? "(null)"}  " +
                $"diameter = {diameter}  requiresMinFlowSpeed = {requiresMinFlow:F2}");

            // State
            float flowRate = (F_FlowRate?.GetValue(wh) as float?) ?? float.NaN;
            float dir = (F_Dir?.GetValue(wh) as float?) ?? float.NaN;
            // A missing blocked field reads as false, which looks the same as "not blocked".
            bool blOCKED = (F_Blocked?.GetValue(wh) as bool?) ?? false;
            int sc = (F_SuitableCount?.GetValue(wh) as int?) ?? -1;
            string blockedSuffix = blOCKED ? "  <-- BLOCKED (no water found anywhere)" : "";
            sb.AppendLine(
                $"  State: flowRate = {flowRate:F4}  dir = {dir:F1}  " +
                $"blocked = {blOCKED}{blockedSuffix}  " +
                $"suitableSamples = {sc}");

            // Computed torque summary
            float computedTarget = Math.Min(0.3f, flowRate);
            float torqueFactor = flowRate;
            sb.AppendLine(
                $"  Computed TargetSpeed (cap 0.3) = {computedTarget:F4}  " +
                $"TorqueFactor = {torqueFactor:F4}");

            double capSpeed = (F_CapableSpeed?.GetValue(wh) as double?) ?? double.NaN;
            sb.AppendLine($"  capableSpeed (smoothed) = {capSpeed:F4}");

            MechanicalNetwork net = F_Network?.GetValue(wh) as MechanicalNetwork;
            if (net is null)
            {
                sb.AppendLine("  Network: NULL  <-- WHEEL NOT IN ANY NETWORK; flowRate has no consumer.");
            }
            else
            {
                sb.AppendLine(
                    $"  Network: id={net.networkId}  speed={net.Speed:F4}  " +
                    $"totalTorque={net.TotalAvailableTorque:F4}  " +
                    $"resistance={net.NetworkResistance:F4}  " +
                    $"nodes={net.nodes?.Count ?? -1}");
            }

            BlockFacing propDir = F_PropagationDir?.GetValue(wh) as BlockFacing;
            sb.AppendLine($"  propagationDir = {propDir?.Code ?? "(null)"}  AngleRad = {((BEBehaviorMPBase)wh).AngleRad:F4}");

            // World-rendered center of the wheel block.
            Vec3d worldCenter = Util.MiniDimCoords.OffsetToWorld(
                localPos.X + 0.5,
                localPos.InternalY + 0.5,
                localPos.Z + 0.5,
                dim,
                ship.Pos);
            sb.AppendLine(
                $"  Rendered world center: ({worldCenter.X:F2}, {worldCenter.Y:F2}, {worldCenter.Z:F2})");

            // Probe a few positions for water candidates. Three probes per wheel:
            // center cell + 1 below + 2 below, all on the world blockaccessor.
            BlockPos probe = new BlockPos(0);
            ProbeAndReport(sb, "  Cell at center        ",
                sapi, probe, (int)Math.Floor(worldCenter.X),
                (int)Math.Floor(worldCenter.Y),
                (int)Math.Floor(worldCenter.Z));
            ProbeAndReport(sb, "  Cell 1 below center   ",
                sapi, probe, (int)Math.Floor(worldCenter.X),
                (int)Math.Floor(worldCenter.Y) - 1, (int)Math.Floor(worldCenter.Z));
            ProbeAndReport(sb, "  Cell 2 below center   ",
                sapi, probe, (int)Math.Floor(worldCenter.X),
                (int)Math.Floor(worldCenter.Y) - 2, (int)Math.Floor(worldCenter.Z));

            sb.AppendLine();
        }

        private static void ProbeAndReport(
            StringBuilder sb,
            string label,
            ICoreServerAPI sapi,
            BlockPos probe,
            int x,
            int y,
            int z)
        {
            probe.Set(x, y, z);
            // Layer 4 is read as the solid block and layer 2 as the fluid, so a cell with water
            // and a solid block can show both.
            Block solid = sapi.World.BlockAccessor.GetBlock(probe, 4);
            Block fluid = sapi.World.BlockAccessor.GetBlock(probe, 2);
            string fluidInfo = "-";
            // FlowRate and IsStill are printed only when the fluid block implements IBlockFlowing.
            // Otherwise "-" is shown.
            if (fluid is IBlockFlowing flowing)
            {
                fluidInfo = $"IsStill={flowing.IsStill} FlowSpeed={flowing.FlowRate(probe):F2}";
            }
            sb.AppendLine(
                $"{label} @ ({x},{y},{z}): solid={solid.Code} " +
                $"fluid={fluid.Code} liquidCode={fluid.LiquidCode ?? "-"} " +
                $"{fluidInfo}");
        }

        // ------------------------------------------------------------------
        // Nearest-ship lookup for the no-arg path.
        // ------------------------------------------------------------------
        /// <summary>
        /// Linear scan of <c>world.LoadedEntities</c> for the nearest
        /// <see cref="EntityChunkyShip"/>. Squared-distance
        /// comparison avoids the sqrt per entity.
        /// </summary>
        private static EntityChunkyShip FindNearestShip(
            ICoreServerAPI sapi,
            Vec3d worldPos)
        {
            EntityChunkyShip nearest = null;
            // Starting at MaxValue means the first in-range ship always becomes the candidate.
            double nearestDistSq = double.MaxValue;
            foreach (Entity e in sapi.World.LoadedEntities.Values)
            {
                if (e is not EntityChunkyShip ship) continue;
                double dx = ship.Pos.X - worldPos.X;
                double dy = ship.Pos.Y - worldPos.Y;
                double dz = ship.Pos.Z - worldPos.Z;
                double distSq = dx * dx + dy * dy + dz * dz;
                // The range check runs before the nearest comparison, so ships beyond 64 blocks
                // are never chosen even if no closer ship exists. In that case null is returned.
                if (distSq > NearestShipRangeSquared) continue;
                if (distSq < nearestDistSq)
                {
                    nearest = ship;
                    nearestDistSq = distSq;
                }
            }
            return nearest;
        }
    }
}
