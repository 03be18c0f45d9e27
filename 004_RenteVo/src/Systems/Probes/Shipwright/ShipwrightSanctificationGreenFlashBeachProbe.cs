/*
 * When a Green Flash event arrives, checks three things. The block at or under the player's feet
 * must have a path starting with "sand-". A water or saltwater block must lie within 5 blocks
 * horizontally and between 2 below and 1 above the feet. The player's yaw must be within 60
 * degrees of the bearing to the flash. Only when all three hold is the per-player witnessed flag
 * set. Each check writes its inputs and results at Notification level whenever a server logger is
 * available. IsThresholdMet counts the flag only at exactly three completed stages.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes.Shipwright
{
    /// <summary>
    /// Sanctification step 4 — observes a witnessed Green Flash while the
    /// player stands on a beach (sand near water) and faces the flash.
    /// </summary>
    public class ShipwrightSanctificationGreenFlashBeachProbe : IClueProbe, IGreenFlashProbe, IAdvancementCooldownOverride
    {
        private const int INTENDED_ACTION_STAGE = 4;
        private const string KEY_WITNESSED = "witnessed";
        private const int BEACH_WATER_RADIUS = 5; // horizontal search radius for water around the player
        /// <summary>
        /// The half-width is about π/3, so the accepted cone spans 120 degrees in total.
        /// </summary>
        private const double WITNESS_YAW_CONE_HALFWIDTH_RAD = 1.0472; // 60°

        public string ClueId => "shipwright-sanctification";
        public string RitualId => "shipwright-ritual";
        public bool IsInitialTrigger => false;
        public bool RequiresTick => false;

        // No cooldown override.
        public float CooldownHoursOverride => 0f;

        public void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours)
        {
            // No per-tick work; observation is event-driven.
        }

        public void OnGreenFlashFired(IServerPlayer player, double flashWorldX, double flashWorldZ, ClueProbeState state)
        {
            // Without an entity or world, the event is ignored and no flag is set.
            if (player.Entity?.World == null) return;
            // If the API is not a server API, sapi is null and every log call below is skipped
            // through the null-conditional operators.
            var sapi = player.Entity.World.Api as ICoreServerAPI;

            // Server-side beach detection: sand at or below the feet, then
            // probe a small radius for water or saltwater.
            bool isOnBeach = IsOnBeach(player, sapi);

            // The player must be turned to face the flash to count as a witness.
            bool isFacingFlash = IsFacingFlash(player, flashWorldX, flashWorldZ, sapi);

            sapi?.Logger?.Notification(
                $"[RenteVo] GreenFlashBeach: player={player.PlayerName} " +
                $"isOnBeach={isOnBeach} isFacingFlash={isFacingFlash}");

            // Both the beach check and the facing check must pass. A failed event leaves any
            // earlier witnessed flag untouched.
            if (!isOnBeach || !isFacingFlash) return;

            state.Set(player.PlayerUID, KEY_WITNESSED, 1.0);
        }

        private static bool IsFacingFlash(IServerPlayer player, double flashWorldX, double flashWorldZ,
                                           ICoreServerAPI? sapi)
        {
            var entity = player.Entity;
            if (entity == null) return false;

            var pos = entity.Pos;
            double dx = flashWorldX - pos.X;
            double dz = flashWorldZ - pos.Z;
            // Within 0.001 blocks horizontally the bearing is undefined, so standing at the flash
            // point counts as facing it.
            if (System.Math.Abs(dx) < 0.001 && System.Math.Abs(dz) < 0.001) return true;

            // Bearing atan2(-dx, dz) gives the yaw a player would need to face
            // the flash; the wrapped yaw difference must fall inside the cone.
            double targetBearing = System.Math.Atan2(-dx, dz);
            // C# % keeps the sign of the dividend, so 2π is added and % applied again to land in
            // [0, 2π) before subtracting π, giving a result in [-π, π). Example: yaw 3.0 and
            // bearing -3.0 give 9.1416 % 6.2832 = 2.8584, then -π = -0.2832, which is inside the
            // cone.
            double yawDelta = ((pos.Yaw - targetBearing + System.Math.PI) % (2 * System.Math.PI) + (2 * System.Math.PI)) % (2 * System.Math.PI) - System.Math.PI;
            double absDelta = System.Math.Abs(yawDelta);
            bool inCone = absDelta <= WITNESS_YAW_CONE_HALFWIDTH_RAD;

            sapi?.Logger?.Notification(
                $"[RenteVo] GreenFlashBeach.IsFacingFlash: " +
                $"playerYaw={pos.Yaw:F3} bearing={targetBearing:F3} " +
                $"absDelta={absDelta:F3} cone={WITNESS_YAW_CONE_HALFWIDTH_RAD:F3} " +
                $"inCone={inCone}");

            return inCone;
        }

        private static bool IsOnBeach(IServerPlayer player, ICoreServerAPI? sapi)
        {
            var entity = player.Entity;
            var world = entity?.World;
            if (entity == null || world == null) return false;

            var pos = entity.Pos.AsBlockPos;
            // One block below feet is the floor the player stands on
            BlockPos underfoot = pos.DownCopy(1);
            string underfootCode = world.BlockAccessor.GetBlock(underfoot)?.Code?.Path ?? "<null>";
            string feetCode      = world.BlockAccessor.GetBlock(pos)?.Code?.Path ?? "<null>";

            // Sand counts either under the feet or at the feet position.
            bool sandFound = underfootCode.StartsWith("sand-", System.StringComparison.OrdinalIgnoreCase)
                          | feetCode.StartsWith("sand-",      System.StringComparison.OrdinalIgnoreCase);

            sapi?.Logger?.Notification(
                $"[RenteVo] GreenFlashBeach.IsOnBeach: " +
                $"floor={underfootCode} feet={feetCode} sandFound={sandFound}");

            if (!sandFound) return false;

            // Probe a small radius for adjacent water or saltwater
            BlockPos scratch = new BlockPos(pos.dimension);
            bool waterFound = false;
            string sampleWaterCode = "<none>";
            // Once water is found, the !waterFound conditions stop the dx and dz loops. The break
            // below exits only the dy loop.
            for (int dx = -BEACH_WATER_RADIUS; dx <= BEACH_WATER_RADIUS && !waterFound; dx++)
            {
                for (int dz = -BEACH_WATER_RADIUS; dz <= BEACH_WATER_RADIUS && !waterFound; dz++)
                {
                    // The search box is 11 by 11 horizontally and 4 blocks tall (dy -2 to +1), up
                    // to 484 lookups.
                    for (int dy = -2; dy <= 1; dy++)
                    {
                        // One scratch position is reused for every lookup instead of allocating
                        // one per cell.
                        scratch.Set(pos.X + dx, pos.Y + dy, pos.Z + dz);
                        var b = world.BlockAccessor.GetBlock(scratch);
                        string? code = b?.Code?.Path;
                        if (string.IsNullOrEmpty(code)) continue;
                        // Water is matched only by a "water-" or "saltwater-" prefix on the block
                        // path.
                        if (code.StartsWith("water-", System.StringComparison.OrdinalIgnoreCase) ||
                            code.StartsWith("saltwater-", System.StringComparison.OrdinalIgnoreCase))
                        {
                            waterFound = true;
                            sampleWaterCode = code;
                            break;
                        }
                    }
                }
            }

            sapi?.Logger?.Notification(
                $"[RenteVo] GreenFlashBeach.IsOnBeach: " +
                $"waterFound={waterFound} sampleWaterCode={sampleWaterCode} " +
                $"radius={BEACH_WATER_RADIUS}");
            return waterFound;
        }

        public bool IsThresholdMet(IServerPlayer player, ClueProbeState state, int currentActionStages)
        {
            // With exactly 3 completed stages, the witnessed flag decides the result. With any
            // other count, the result is false.
            if (currentActionStages != INTENDED_ACTION_STAGE - 1) return false;
            return state.Get(player.PlayerUID, KEY_WITNESSED, 0.0) > 0.5;
        }

        public void ResetProgress(string playerUid, ClueProbeState state)
        {
            state.ResetPlayer(playerUid);
        }

        public string GetProgressSummary(string playerUid, ClueProbeState state)
        {
            return state.Get(playerUid, KEY_WITNESSED, 0.0) > 0.5
                ? "Green Flash witnessed on the beach"
                : "awaiting Green Flash while on sand near water";
        }
    }
}
