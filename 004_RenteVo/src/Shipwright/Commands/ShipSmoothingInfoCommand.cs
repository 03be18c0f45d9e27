using System;
using System.Text;
using RenteVo.Commands;
using RenteVo.Shipwright.Behaviors;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Commands
{
    /// <summary>
    /// <c>/ra ship smoothing-info &lt;shipid&gt;</c>: resolves
    /// the target ship's <see cref="EntityBehaviorShipVisualSmoothing"/> instance
    /// and dumps its diagnostic counters + the per-frame sample outputs so we can
    /// observe end-to-end smoothing behavior in-game (no second client required --
    /// the buffer is asymmetric by design and its side-channel state is exposed
    /// for exactly this kind of SP-host calibration pass).
    ///
    /// This is a CLIENT-SIDE command. Vintagestory.API.Common has no concept of
    /// the smoothing buffer (it's client-only by design -- server forwards raw);
    /// the per-instance buffer must be sampled on the client. Capturing
    /// ICoreClientAPI via a static at StartClientSide time lets the command read
    /// capi.World.ElapsedMilliseconds for sampling, which is what we want: the
    /// same wallclock the live render tick uses, so the dump reads identically
    /// to what the player is seeing on screen.
    /// </summary>
    public static class ShipSmoothingInfoCommand
    {
        // Bound on the "find nearest ship client-side" search range. Matches
        // /ra ship throttle. Wide enough that the user can be standing on the
        // deck and still see a hull-relative ship; narrow enough that we don't
        // ambiguous-resolve to a neighbouring ship in a crowded scene.
        private const double NearestShipRangeSquared = 64.0 * 64.0;

        /// <summary>
        /// Lag value echoed in the report header only; the sampling calls below never take it, so
        /// changing it alters no offsets shown.
        /// </summary>
        private const long ProbeLagMs = 100L;

        /// <summary>
        /// Set by RenteVo.StartClientSide at init. Holds the live
        /// ICoreClientAPI so a Command.Server-scoped handler can still read
        /// client-side state (the buffer lives on the client only).
        ///
        /// In a dedicated server context this is null (no client to
        /// capture). The handler gracefully returns an error in that case.
        /// In SP host play -- the canonical test scenario for Shipwright --
        /// StartClientSide runs in the same process and the static is set.
        /// </summary>
        public static ICoreClientAPI Capi { get; set; }

        /// <summary>
        /// Order matters: the server caller and sapi are resolved first because the log dump and
        /// the player gate need them, and only then is the captured client API checked. On a
        /// dedicated server Capi stays null and the command errors out after the player checks
        /// pass.
        /// </summary>
        public static TextCommandResult HandleSmoothingInfo(TextCommandCallingArgs args)
        {
            // Server-side caller resolution: even though the underlying data
            // lives on the client, the command itself runs on the chat-handling
            // thread which lives server-side. We need a server-side caller for
            // DumpToServerLog (server-log persistence) + the player gate.
            var sp = args.Caller.Player as IServerPlayer;
            if (sp == null)
                return TestOutput.Error("This command must be run by an in-game player.");
            var sapi = sp.Entity?.Api as ICoreServerAPI;
            if (sapi == null)
                return TestOutput.Error("Could not resolve server API.");
            var capi = Capi;
            if (capi == null)
                return TestOutput.Error(
                    "/ra ship smoothing-info requires the client API (captured " +
                    "during StartClientSide). Likely a dedicated-server context; " +
                    "run from an SP host or a client.");

            // --- Arg parsing ---
            // An optional ship id as the first arg; an optional 'reset'
            // keyword as the second arg prints how to start the counters
            // and buffer clean.
            long? explicitId = null;
            bool resetCounters = false;
            // A non-long first arg is silently ignored and falls through to nearest-ship search
            // rather than erroring.
            if (args.ArgCount >= 1 && args[0] is string w && long.TryParse(w, out long lid))
                explicitId = lid;
            // The keyword only counts in second position, so 'reset' alone is not recognised; it
            // needs a ship id before it. Match is case-insensitive and trimmed.
            if (args.ArgCount >= 2 && args[1] is string kw && string.Equals(kw.Trim(),
                "reset", StringComparison.OrdinalIgnoreCase))
            {
                resetCounters = true;
            }

            Entity targetEntity;
            if (explicitId.HasValue)
            {
                // Lookup uses the client world, so an id that exists server-side but is not loaded
                // on this client reports as not found.
                var e = capi.World.GetEntityById(explicitId.Value);
                if (e == null)
                    return TestOutput.Error(
                        $"No client-side entity found with id {explicitId.Value}. " +
                        "(Use /ra ship list to see live ships.)");
                if (!(e is EntityChunkyShip anyway))
                    return TestOutput.Error(
                        $"Entity #{explicitId.Value} is not an EntityChunkyShip " +
                        $"(actual type: {e.GetType().Name}).");
                targetEntity = anyway;
            }
            else
            {
                // Nearest-ship search is measured from the client-side player position, which can
                // differ slightly from the server's.
                var player = capi.World.Player?.Entity;
                if (player == null)
                    return TestOutput.Error("Could not resolve client-side player entity.");
                var nearestShip = FindNearestShipClient(capi, player.Pos.XYZ);
                if (nearestShip == null)
                    return TestOutput.Error(
                        "No EntityChunkyShip found within 64 blocks of you. " +
                        "Specify a shipid or move closer.");
                targetEntity = nearestShip;
            }
            var smooth = targetEntity.GetBehavior<EntityBehaviorShipVisualSmoothing>();
            if (smooth == null)
                return TestOutput.Error(
                    $"Ship #{targetEntity.EntityId} has no EntityBehaviorShipVisualSmoothing " +
                    $"attached. Verify chunkyship.json's client.behaviors list includes " +
                    $"\"shipvisualsmoothing\" and that the class is registered in " +
                    $"RenteVo.Start().");

            // --- Sample at this instant ---
            // We sample with the SAME wallclock the smoothing buffer uses
            // (capi.World.ElapsedMilliseconds -- monotonic since client start),
            // NOT the sim-time clock. The user wants to see what's actually
            // flying the visual right now, not what the sim thinks happened.
            long nowWallMs = capi.World.ElapsedMilliseconds;
            // Each call here increments the behavior's sample counters, so running this command
            // itself nudges TotalOffsetSamples and its Valid/Underrun split.
            Vec3d offset = smooth.GetRenderOffset(nowWallMs);
            float yawOffset = smooth.GetRenderYawOffset(nowWallMs);
            double magnitude = Math.Sqrt(offset.X * offset.X + offset.Y * offset.Y + offset.Z * offset.Z);

            // --- Compose report ---
            var sb = new StringBuilder();
            sb.AppendLine($"EntityBehaviorShipVisualSmoothing for ship #{targetEntity.EntityId}:");
            sb.AppendLine($"  Sample wallclock: {nowWallMs} ms (capi.World.ElapsedMilliseconds)");
            sb.AppendLine($"  Lag probe:        {ProbeLagMs} ms (canonical SmoothingLagMs)");
            sb.AppendLine();
            sb.AppendLine("Counters (since process start):");
            sb.AppendLine(
                $"  TotalPushes:               {smooth.TotalPushes}  " +
                $"(one per OnReceivedServerPos packet; ~15/s steady)");
            sb.AppendLine(
                $"  TotalOffsetSamples:        {smooth.TotalOffsetSamples}  " +
                $"(GetRenderOffset call count, all callers)");
            sb.AppendLine(
                $"  TotalOffsetSamplesValid:   {smooth.TotalOffsetSamplesValid}  " +
                $"(buffer had a straddling pair to lerp)");
            sb.AppendLine(
                $"  TotalOffsetSamplesUnderrun: {smooth.TotalOffsetSamplesUnderrun}  " +
                $"(buffer underrun -> caller held authoritative pose)");
            // Guard against divide-by-zero before any render sample has been taken; the ratio line
            // is omitted then rather than printed as NaN.
            if (smooth.TotalOffsetSamples > 0)
            {
                // Example: 9950 valid of 10000 total gives 99.50%.
                double pct = 100.0 * smooth.TotalOffsetSamplesValid
                                  / smooth.TotalOffsetSamples;
                sb.AppendLine(
                    $"  Valid sample ratio:        {pct:F2}%  " +
                    $"(steady-state target: >99%; brief startup dip is normal)");
            }
            sb.AppendLine();
            sb.AppendLine("Authoritative ship pose (ship.Pos, what gameplay reads):");
            sb.AppendLine(
                $"  X={targetEntity.Pos.X:F4}  Y={targetEntity.Pos.Y:F4}  Z={targetEntity.Pos.Z:F4}  " +
                $"Yaw={targetEntity.Pos.Yaw:F6}");
            sb.AppendLine();
            sb.AppendLine("Sample at this instant (what Shards B/D/E see):");
            sb.AppendLine(
                $"  GetRenderOffset:    " +
                $"({offset.X:+0.0000;-0.0000;0.0000}, {offset.Y:+0.0000;-0.0000;0.0000}, {offset.Z:+0.0000;-0.0000;0.0000})  " +
                $"|magnitude| = {magnitude:F4}");
            sb.AppendLine(
                $"  GetRenderYawOffset: {yawOffset:+0.000000;-0.000000;0.000000} rad  " +
                $"(shortest-arc; render yaw = ship.Pos.Yaw + this)");
            // Threshold of 1e-6 in both blocks and radians treats float noise as zero; a stalled
            // buffer and a parked ship look the same here.
            if (magnitude < 0.000001 && Math.Abs(yawOffset) < 0.000001)
            {
                sb.AppendLine(
                    "  (Both near zero -- ship is parked, or buffer underrun this instant.)");
                sb.AppendLine(
                    "  Throttle / spin the ship and re-run to see motion-period offsets.");
            }
            else
            {
                sb.AppendLine(
                    "  (For a moving ship, offset magnitude is roughly proportional");
                sb.AppendLine(
                    "   to per-tick motion times the lag/tick ratio; for a parked");
                sb.AppendLine(
                    "   ship, near zero. Yaw offset ditto for angular velocity.)");
            }
            // The flag only adds guidance text; counters and buffer are left untouched.
            if (resetCounters)
            {
                // The buffer and its counters are private per-entity, so
                // 'reset' only echoes how to start clean.
                sb.AppendLine();
                sb.AppendLine(
                    "Note: 'reset' arg is now a no-op (Shard A's buffer is private");
                sb.AppendLine(
                    "per-entity; the only sanctioned clear path is OnEntityDespawn).");
                sb.AppendLine("To start counters / buffer clean, despawn + respawn:");
                sb.AppendLine(
                    $"  /ra ship delete {targetEntity.EntityId}; /ra ship spawn ...");
            }

            // --- Server-log persist + return ---
            string report = sb.ToString();
            // Log is written before returning so the report persists server-side even if the chat
            // output is truncated.
            CommandLogHelper.DumpToServerLog(sapi, "ship/smoothing-info", report);
            return TestOutput.Success(report);
        }

        // ---------- Nearest-ship helper (client-side) ----------
        //
        // Mirrors AnchorCommand.FindNearestShip but iterates the CLIENT's
        // LoadedEntities. Same 64-block range; same tie-breaker -- pick the
        // lowest squared distance, ties resolved in iteration order.
        //
        // The loaded-entity set is bounded to a few dozen entries on a
        // typical client, so iterating it manually is fine.
        private static EntityChunkyShip FindNearestShipClient(ICoreClientAPI capi, Vec3d worldPos)
        {
            // Iterates the client's LoadedEntities, not the server's, so only ships this client
            // currently has loaded can be found.
            var all = capi.World.LoadedEntities;
            EntityChunkyShip best = null;
            double bestDistSq = double.MaxValue;
            foreach (var entry in all.Values)
            {
                if (!(entry is EntityChunkyShip s)) continue;
                double dx = s.Pos.X - worldPos.X;
                double dy = s.Pos.Y - worldPos.Y;
                double dz = s.Pos.Z - worldPos.Z;
                double d = dx * dx + dy * dy + dz * dz;
                // Comparison is on squared distance against 64 squared, avoiding a square root per
                // entity; a ship exactly 64 blocks away still counts.
                if (d > NearestShipRangeSquared) continue;
                // Strict less-than keeps the first ship seen on an exact tie.
                if (d < bestDistSq) { best = s; bestDistSq = d; }
            }
            return best;
        }
    }
}
