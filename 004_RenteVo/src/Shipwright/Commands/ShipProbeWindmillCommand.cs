using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Vintagestory.GameContent.Mechanics;
using RenteVo.Commands;
using RenteVo.Shipwright.Behaviors;
using RenteVo.Shipwright.Util;

namespace RenteVo.Shipwright.Commands
{
    /// <summary>
    /// <see cref="ShipProbeWindmillCommand.HandleProbeWindmill"/> — <c>/ra ship probe-windmill &lt;shipid&gt;</c>.
    /// <para>
    /// Walks a chunky ship's mini-dimension, finds every block entity carrying a
    /// <see cref="BEBehaviorWindmillRotor"/> behavior, and dumps that behavior's
    /// runtime state: cached fields (<c>windSpeed</c>, <c>sailLength</c>,
    /// <c>turbulenceExposed</c>, <c>powerMul</c>, <c>capableSpeed</c>,
    /// <c>lastKnownAngleRad</c>), the live re-computation of
    /// <see cref="WeatherSystemBase.WeatherDataSlowAccess"/>.GetWindSpeed, the
    /// network's live <c>Speed</c>/<c>TotalAvailableTorque</c>/<c>AngleRad</c>,
    /// the propagation direction the rotor probed at placement, and the sunlight
    /// value at the windmill's own position (the credited-source pipeline silently
    /// zeroes <c>windSpeed</c> when sunlight &lt; 5 unless underground windmills
    /// are enabled — a hypothesis worth ruling out in one command run).
    /// </para>
    /// <para>
    /// Targeted at the user's actual question: "given a chunky ship in free flight,
    /// what does the windmill see right now, and why is it not acting like a
    /// windmill?" Pre-flight (placed on a normal block) it confirms the network
    /// is reachable; in-flight it tells you whether the rotor reads exposed wind
    /// and how much torque the network sees.
    /// </para>
    /// <para>
    /// Code-path provenance:
    /// <list type="bullet">
    /// <item><c>BEBehaviorWindmillRotor.Tick5s</c> →
    ///   <c>TurbulenceExposedWheelsAndTurbineTest(true)</c> →
    ///   <c>turbulenceExposed</c> set to <c>true</c> when exposed-air count &gt; 0,
    ///   <c>false</c> otherwise.</item>
    /// <item><c>Tick5s</c> → <c>GetTotalSailLength(!turbulenceExposed)</c> →
    ///   <c>sailLength</c> = up-to-8×max-radius count of sailsize blocks on the
    ///   sail-collection side (or the other side when not turbulence-exposed).</item>
    /// <item><c>Tick5s</c> → <c>weatherSys.WeatherDataSlowAccess.GetWindSpeed(pos)</c>
    ///   → <c>windSpeed</c>, then two zero gates: <c>if (Pos.Y &lt; 30) windSpeed = 0</c>
    ///   and <c>if (sunLight &lt; 5 &amp;&amp; !Api.World.Config.GetBool("undergroundWindmills", false)) windSpeed = 0</c>.</item>
    /// <item><c>BEBehaviorMPRotor.CreateJoinAndDiscoverNetwork</c> walks the
    ///   network from <c>Block.outFacingForNetworkDiscovery</c> at placement
    ///   and assigns <c>NetworkId</c>; on chunky-ship launches
    ///   <c>ShipAssemblerBehavior.RestoreMechanicals</c> forces those fields
    ///   raw (OnCreate is suppressed) and
    ///   <c>RegisterRestoredMechanicalNetwork</c> later calls
    ///   <c>CreateJoinAndDiscoverNetwork</c> on the server side.</item>
    /// <item><c>BEBehaviorMPRotor.capableSpeed</c> is only re-run inside
    ///   <c>GetTorque</c>, which is only called when the target consumer is
    ///   <c>InvokeOnTurnEffeciencyChanged</c>-listening (i.e. a quern stone or
    ///   similar). Between consumer pulls, <c>capableSpeed</c> sits at its last
    ///   known value — stale-but-cached is fine; we surface both the cached
    ///   <c>capableSpeed</c> and a fresh recompute via <c>WeatherDataSlowAccess</c>.</item>
    /// <item><c>BEBehaviorMPBase.lastKnownAngleRad</c> is captured server-side
    ///   at save time and re-applied at restore (since
    ///   <c>BlockBehaviorMPBase.DidConnectAt</c> can't fire on a ship-owned
    ///   mini-dim BE), so post-launch blades should
    ///   visible-rotate matching the real <c>AngleRad</c>.</item>
    /// </list>
    /// </para>
    /// </summary>
    public static class ShipProbeWindmillCommand
    {
        /// <summary>
        /// Squared-distance fallback for ship targeting. Same shape as
        /// <c>ShipActivateCommand.FindNearestShipEid</c>, but we don't need it to
        /// be precise — the operator standing next to the rotor is fine.
        /// </summary>
        private const double NearestShipRangeSquared = 64.0 * 64.0;

        /// <summary>
        /// Cached <see cref="FieldInfo"/> for the behavior's private state. Resolved
        /// once via <see cref="AccessTools.Field"/> at class init. The whole point
        /// of this command is to make the rotor's internal state *visible*, so we
        /// reach in directly rather than going through any public API.
        /// </summary>
        private static readonly FieldInfo F_WindSpeed
            = AccessTools.Field(typeof(BEBehaviorWindmillRotor), "windSpeed");
        private static readonly FieldInfo F_SailLength
            = AccessTools.Field(typeof(BEBehaviorWindmillRotor), "sailLength");
        private static readonly FieldInfo F_TurbulenceExposed
            = AccessTools.Field(typeof(BEBehaviorWindmillRotor), "turbulenceExposed");
        private static readonly FieldInfo F_PowerMul
            = AccessTools.Field(typeof(BEBehaviorWindmillRotor), "powerMul");
        private static readonly FieldInfo F_CapableSpeed
            = AccessTools.Field(typeof(BEBehaviorMPRotor), "capableSpeed");
        private static readonly FieldInfo F_Network
            = AccessTools.Field(typeof(BEBehaviorMPBase), "network");
        private static readonly FieldInfo F_LastKnownAngleRad
            = AccessTools.Field(typeof(BEBehaviorMPBase), "lastKnownAngleRad");
        private static readonly FieldInfo F_PropagationDir
            = AccessTools.Field(typeof(BEBehaviorMPBase), "propagationDir");
        private static readonly FieldInfo F_WeatherSystem
            = AccessTools.Field(typeof(BEBehaviorWindmillRotor), "weatherSystem");

        public static TextCommandResult HandleProbeWindmill(TextCommandCallingArgs args)
        {
            IServerPlayer player = args.Caller.Player as IServerPlayer;
            if (player == null)
            {
                return TestOutput.Error("This command must be run by an in-game player.");
            }

            ICoreServerAPI sapi = player.Entity?.Api as ICoreServerAPI;
            if (sapi == null)
            {
                return TestOutput.Error("Could not resolve server API.");
            }

            EntityChunkyShip chunkyShip = null;
            // Only the first argument is read. Any extra arguments are ignored, and a blank or
            // whitespace argument falls through to the nearest-ship search.
            string shipArg = args.ArgCount >= 1 ? args[0] as string : null;
            if (!string.IsNullOrWhiteSpace(shipArg))
            {
                if (!ShipIdResolver.TryResolve(shipArg, out long shipEntityId, out string resolveError))
                {
                    return TestOutput.Error(resolveError);
                }

                Entity entity = sapi.World.GetEntityById(shipEntityId);
                if (entity == null)
                {
                    return TestOutput.Error($"No entity found with id {shipEntityId}.");
                }

                if (!(entity is EntityChunkyShip resolved))
                {
                    return TestOutput.Error(
                        $"Entity #{shipEntityId} is not an EntityChunkyShip " +
                        $"(actual type: {entity.GetType().Name}).");
                }
                chunkyShip = resolved;
            }
            else
            {
                // No arg — find the nearest ship to the caller.
                chunkyShip = FindNearestShip(sapi, player.Entity.Pos.XYZ);
                if (chunkyShip == null)
                {
                    return TestOutput.Error(
                        "No EntityChunkyShip found within 64 blocks of you. " +
                        "Specify a shipid or move closer.");
                }
            }

            // The dimension check comes before any output is built, so a ship without a
            // mini-dimension returns only the error and nothing is logged.
            IMiniDimension miniDim = chunkyShip.Dimension;
            if (miniDim == null)
            {
                return TestOutput.Error(
                    $"Ship #{chunkyShip.EntityId} has no associated mini-dimension. " +
                    "Run /ra ship verify-persistence first to re-bind it.");
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"Windmill probe for ship #{chunkyShip.EntityId}:");
            sb.AppendLine($"  Ship pose: ({chunkyShip.Pos.X:F2}, {chunkyShip.Pos.Y:F2}, {chunkyShip.Pos.Z:F2}) " +
                          $"yaw={chunkyShip.Pos.Yaw * GameMath.RAD2DEG:F1}deg  subDim={miniDim.subDimensionId}");
            sb.AppendLine($"  MiniDim.CurrentPos: ({miniDim.CurrentPos.X:F2}, {miniDim.CurrentPos.Y:F2}, {miniDim.CurrentPos.Z:F2})");

            // ---- Bound the search inside the hull bbox with 20-block Y headroom
            //      for masts (same convention as ship inventory dump). ----
            EntityBehaviorShipPhysics hullBehavior
                = chunkyShip.GetBehavior<EntityBehaviorShipPhysics>();
            Cuboidi hullBounds = hullBehavior?.HullBounds;
            int minLocalX = hullBounds?.MinX ?? 0;
            int minLocalY = hullBounds?.MinY ?? 0;
            int minLocalZ = hullBounds?.MinZ ?? 0;
            int maxLocalX = hullBounds?.MaxX ?? 32;
            // The +20 on Y leaves room for masts above the recorded hull. When HullBounds is null
            // the scan falls back to a 32 by 16(+20) by 32 box from the origin, which can miss
            // windmills on a larger hull.
            int maxLocalY = (hullBounds?.MaxY ?? 16) + 20;
            int maxLocalZ = hullBounds?.MaxZ ?? 32;

            sb.AppendLine($"  Hull bounds (local-array, +20 Y headroom): " +
                          $"({minLocalX},{minLocalY},{minLocalZ})..({maxLocalX},{maxLocalY},{maxLocalZ})");
            sb.AppendLine();

            int windmillCount = 0;
            BlockPos probePos = new BlockPos(0, 0, 0, 0);
            HashSet<long> seenPackedPositions = new HashSet<long>();

            // Upper bounds are exclusive, so a block sitting exactly on MaxX, MaxY or MaxZ is
            // never visited; the volume scanned is (MaxX-MinX) by (MaxY+20-MinY) by (MaxZ-MinZ)
            // cells.
            for (int x = minLocalX; x < maxLocalX; x++)
            {
                for (int y = minLocalY; y < maxLocalY; y++)
                {
                    for (int z = minLocalZ; z < maxLocalZ; z++)
                    {
                        // Each local coordinate is reused in the one mutable BlockPos, so the
                        // triple loop allocates nothing per cell; the position must be rebuilt
                        // from x, y, z every pass because the two calls below modify it in place.
                        probePos.Set(x, y, z);
                        // Order matters here: the local-array coordinate is shifted into this
                        // ship's sub-dimension slot before the dimension tag is set, so the lookup
                        // lands on the ship's blocks rather than on the plain world at the same
                        // small coordinates.
                        miniDim.AdjustPosForSubDimension(probePos);
                        probePos.SetDimension(1);

                        BlockEntity be = miniDim.GetBlockEntity(probePos);
                        if (be == null)
                        {
                            continue;
                        }

                        BEBehaviorWindmillRotor wm = be.GetBehavior<BEBehaviorWindmillRotor>();
                        if (wm == null)
                        {
                            continue;
                        }

                        // Deduplicate per-XYZ — multiple parts of a multi-block
                        // mesh could each own their own BE in some defensive
                        // implementations; in practice every windmill is single-BE.
                        long packedKey = (be.Pos.X * 73856093L) ^
                                         (be.Pos.Y * 19349663L) ^
                                         (be.Pos.Z * 83492791L);
                        if (!seenPackedPositions.Add(packedKey))
                        {
                            continue;
                        }

                        windmillCount++;
                        AppendWindmillBlock(sb, wm, be, sapi);
                    }
                }
            }

            if (windmillCount == 0)
            {
                sb.AppendLine("  (No BEBehaviorWindmillRotor BE found on this ship.)");
                sb.AppendLine("  (Did you place the windmill BEFORE launch? " +
                              "Are you sure the block has a windmillrotor behavior? Check /entitydebug.)");
            }
            else
            {
                sb.AppendLine();
                sb.AppendLine($"-- Summary: {windmillCount} windmill(s) probed. --");
            }

            string result = sb.ToString().TrimEnd();
            // The full report goes to the server log as well as back to the caller, so long
            // outputs can still be read there after the chat cuts them off.
            CommandLogHelper.DumpToServerLog(sapi, "ship/probe-windmill", result);
            return TestOutput.Success(result);
        }

        /// <summary>
        /// Walk one windmill BE and squirt every interesting field/API state into <paramref name="sb"/>.
        /// Every reflection-based read falls back to a sentinel value when the field is not found
        /// so the output stays informative across 1.22.x point releases.
        /// </summary>
        private static void AppendWindmillBlock(
            StringBuilder sb,
            BEBehaviorWindmillRotor wm,
            BlockEntity be,
            ICoreServerAPI sapi)
        {
            BlockPos posAbs = be.Pos;
            // The sub-dimension id packs two grid indices into one int: the remainder by 4096 is
            // the X slot and the quotient is the Z slot. For example id 8195 gives subX 3 and subZ
            // 2.
            int encodedSubDim = Dimensions.SubDimensionIdForPos(posAbs.X, posAbs.Z);
            int subX = encodedSubDim % 4096;
            int subZ = encodedSubDim / 4096;
            // Each slot is 16384 blocks wide with its origin 8192 in, and Y is offset by 8192. For
            // example with subX 3, absolute X 57352 maps back to local X 0. This reverses the
            // shift made in the scan loop.
            int localX = posAbs.X - (8192 + subX * 16384);
            int localY = posAbs.Y - 8192;
            int localZ = posAbs.Z - (8192 + subZ * 16384);

            sb.AppendLine($"BE {be.GetType().Name} ({be.Block?.Code}) @ offset " +
                          $"({posAbs.X}, {posAbs.Y}, {posAbs.Z})  local-array ({localX}, {localY}, {localZ})  " +
                          $"pos.dimension={posAbs.dimension}");

            // ---- cached field state ----
            double cachedWindSpeed = F_WindSpeed != null
                ? (double)F_WindSpeed.GetValue(wm)
                : double.NaN;
            sb.AppendLine($"  windSpeed (stored field) = {cachedWindSpeed:F4}");

            // ---- live re-compute via WeatherDataSlowAccess ----
            // windSpeed in the field is only refreshed every Tick5s when a consumer
            // is engaged. Re-running it here lets the operator see what the rotor
            // *would* compute right now, server-side, against the ship's pose.
            WeatherSystemBase weatherSys = F_WeatherSystem != null
                ? F_WeatherSystem.GetValue(wm) as WeatherSystemBase
                : null;
            if (weatherSys?.WeatherDataSlowAccess != null)
            {
                double liveWindSpeed = weatherSys.WeatherDataSlowAccess.GetWindSpeed(posAbs.ToVec3d());
                sb.AppendLine($"  windSpeed (live re-sample, server-side) = {liveWindSpeed:F4}  " +
                              $"({(Math.Abs(liveWindSpeed - cachedWindSpeed) > 0.01 ? "DIFFERS FROM FIELD" : "matches field")})");
            }
            else
            {
                sb.AppendLine($"  windSpeed (live re-sample): unavailable (weatherSystem field null)");
            }

            // ---- sunlight — the gate the parent class applies in Tick5s ----
            // BEBehaviorWindmillRotor.Tick5s:
            //   if (sunLight < 5 && !Api.World.Config.GetBool("undergroundWindmills", false))
            //       windSpeed = 0;
            // If sunlight here is < 5 this alone explains a zero speed without any
            // other rotor pathology.
            int sunLight = sapi.World.BlockAccessor.GetLightLevel(posAbs, EnumLightLevelType.OnlySunLight);
            // The marker appears only when sunlight is under 5. It does not read the
            // undergroundWindmills config, so with that option on, the marker can show even though
            // the gate is off.
            string sunlightGateMark = sunLight < 5 ? "  <-- LIGHT GATE ZEROES WINDSPEED" : "";
            sb.AppendLine($"  Sunlight at Pos (OnlySunLight) = {sunLight}{sunlightGateMark}  " +
                          $"(threshold: <5 -> windSpeed forced to 0 unless " +
                          $"undergroundWindmills='true')");

            // ---- geometry the rotor counted at placement / last recount ----
            int sailLength = F_SailLength != null ? (int)F_SailLength.GetValue(wm) : -1;
            bool turbulenceExposed = F_TurbulenceExposed != null
                ? (bool)F_TurbulenceExposed.GetValue(wm)
                : false;
            float powerMul = F_PowerMul != null ? (float)F_PowerMul.GetValue(wm) : float.NaN;

            string sailLengthMark = (sailLength == 0) ? "  <-- ZERO -> NO TORQUE" : "";
            sb.AppendLine($"  sailLength = {sailLength}{sailLengthMark}  " +
                          $"turbulenceExposed = {turbulenceExposed}  " +
                          $"powerMul = {powerMul:F2}");

            // ---- target speed/torque factor as the engine would compute right now ----
            // (Mirrors BEBehaviorWindmillRotor.TargetSpeed/TargetTorqueFactor getters.)
            double targetSpeedAtThis = Math.Min(0.6, cachedWindSpeed);
            // For example 8 sail blocks with powerMul 1 give 8 / 4 * 1 = 2.0, halved to 1.0 when
            // turbulenceExposed. A sailLength of zero makes the factor zero no matter the wind.
            // When the field lookup fails, sailLength is -1 and powerMul is NaN, so this line
            // prints a negative or NaN value rather than throwing.
            double targetTorqueFactorAtThis = sailLength / 4.0 * powerMul * (turbulenceExposed ? 0.5 : 1.0);
            sb.AppendLine($"  Computed TargetSpeed = {targetSpeedAtThis:F4}  " +
                          $"TorqueFactor = {targetTorqueFactorAtThis:F4}");

            // ---- capableSpeed (smoothed; only updated when consumer pulls torque) ----
            double capableSpeed = F_CapableSpeed != null
                ? (double)F_CapableSpeed.GetValue(wm)
                : double.NaN;
            sb.AppendLine($"  capableSpeed (smoothed)  = {capableSpeed:F4}");

            // ---- network link ----
            MechanicalNetwork net = F_Network != null
                ? F_Network.GetValue(wm) as MechanicalNetwork
                : null;
            if (net == null)
            {
                sb.AppendLine($"  Network: NULL  <-- WINDMILL NOT IN ANY NETWORK; torque has no consumer; sails will not spin.");
                // Reproduce CreateJoinAndDiscoverNetwork's facing-probe so the
                // operator can see WHY joining failed.
                sb.AppendLine($"  (Likely: server-side CreateJoinAndDiscoverNetwork " +
                              $"didn't find a connectable neighbor at {posAbs.AddCopy(wm.OutFacingForNetworkDiscovery)}, " +
                              $"or fired before the neighbor chunk was loaded.)");
            }
            else
            {
                sb.AppendLine($"  Network: id={net.networkId}  speed={net.Speed:F4}  " +
                              $"availTorque={net.TotalAvailableTorque:F4}  " +
                              $"netTorque={net.NetworkTorque:F4}  " +
                              $"netResist={net.NetworkResistance:F4}  " +
                              $"nodes={net.nodes?.Count ?? 0}  valid={net.Valid}");
                // An exact comparison against zero: a network that is barely turning still gets no
                // marker.
                string speedMark = (net.Speed == 0f) ? "  <-- NETWORK SPEED IS ZERO" : "";
                sb.AppendLine($"  Network.AngleRad = {net.AngleRad:F4}  " +
                              $"TurnDir = {net.TurnDir}{speedMark}");
            }

            // ---- probed-at-placement propagation direction ----
            BlockFacing propDir = F_PropagationDir != null
                ? F_PropagationDir.GetValue(wm) as BlockFacing
                : null;
            float lastKnownAngle = F_LastKnownAngleRad != null
                ? (float)F_LastKnownAngleRad.GetValue(wm)
                : float.NaN;
            sb.AppendLine($"  propagationDir = {propDir?.Code ?? "(null)"}  " +
                          $"OutFacingForNetworkDiscovery = {wm.OutFacingForNetworkDiscovery?.Code ?? "(null)"}  " +
                          $"NetworkId = {wm.NetworkId}  GearedRatio = {wm.GearedRatio:F4}");
            sb.AppendLine($"  AngleRad (live)         = {wm.AngleRad:F4}  " +
                          $"lastKnownAngleRad (cached) = {lastKnownAngle:F4}");
        }

        /// <summary>
        /// Linear-scan for the closest loaded chunky ship to <paramref name="worldPos"/>,
        /// gated at <see cref="NearestShipRangeSquared"/>. Same shape as
        /// <c>ShipActivateCommand.FindNearestShipEid</c>.
        /// </summary>
        private static EntityChunkyShip FindNearestShip(ICoreServerAPI sapi, Vec3d worldPos)
        {
            EntityChunkyShip bestShip = null;
            double bestDistSq = double.MaxValue;

            // Only entities currently loaded are considered, so a ship in unloaded chunks is never
            // found even inside range.
            foreach (Entity entity in sapi.World.LoadedEntities.Values)
            {
                if (!(entity is EntityChunkyShip ship))
                {
                    continue;
                }

                double dx = ship.Pos.X - worldPos.X;
                double dy = ship.Pos.Y - worldPos.Y;
                double dz = ship.Pos.Z - worldPos.Z;
                double distSq = dx * dx + dy * dy + dz * dz;

                // The distance is measured to the ship entity's position, not to its hull, so a
                // large ship whose origin lies more than 64 blocks away is skipped even when the
                // player stands on it.
                if (distSq > NearestShipRangeSquared)
                {
                    continue;
                }

                // Strict less-than means that when two ships are at exactly the same distance, the
                // one enumerated first wins.
                if (distSq < bestDistSq)
                {
                    bestShip = ship;
                    bestDistSq = distSq;
                }
            }

            return bestShip;
        }
    }
}
