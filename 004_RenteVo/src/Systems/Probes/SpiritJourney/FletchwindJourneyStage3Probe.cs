/*
 * Stage 3 of the Fletchwind spirit journey: the threshold is set by a single qualifying kill
 * rather than by tick progress. On each kill, the probe drops player victims and requires the
 * stored condition flag and open sky above the killer. It then asks RangedKillDistanceChecker to
 * confirm two things. First, the death's cause entity is this player while the direct source is
 * not a player. Second, the victim is at least 20 blocks away.
 */
using RenteVo.Totem;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes.SpiritJourney
{
    /// <summary>
    /// Stage 3 owned probe for Fletchwind.
    /// English: High altitude (SL+50), midnight, full moon. Ranged kill from >20 blocks under open sky.
    /// </summary>
    public class FletchwindJourneyStage3Probe : SpiritJourneyStateProbe, IEntityKillProbe
    {
        /// <summary>
        /// Compared inclusively against the distance between killer and victim.
        /// </summary>
        private const double MIN_KILL_DISTANCE = 20.0;
        private readonly RangedKillDistanceChecker _killChecker = new();

        public FletchwindJourneyStage3Probe() : base("fletchwind", stageIndex: 3, includeDamageConditions: true) { }

        public void OnEntityKilled(IServerPlayer player, Entity victim, ClueProbeState state)
        {
            string playerUid = player.PlayerUID;

            // Killing another player never counts, even when every other check would pass.
            if (victim is EntityPlayer) return;

            // This reads the flag already stored in state instead of evaluating conditions at the
            // moment of the kill.
            if (!AreConditionsMet(playerUid, state))
                return;

            // Open sky is tested at the killer's position, not the victim's.
            if (!HasOpenSky(player.Entity))
                return;

            if (!_killChecker.IsQualifyingKill(victim, player.Entity, MIN_KILL_DISTANCE))
                return;

            SetThresholdMet(playerUid, state);
        }

        /// <summary>
        /// Compares the killer's truncated block Y with the rain map height of that column. An
        /// exception counts as no open sky.
        /// </summary>
        private static bool HasOpenSky(EntityPlayer entity)
        {
            try
            {
                var playerPos = entity.Pos;
                int rainMapHeight = entity.World.BlockAccessor.GetRainMapHeightAt(
                    (int)playerPos.X, (int)playerPos.Z);
                return (int)playerPos.Y >= rainMapHeight;
            }
            catch { return false; }
        }

        public override string GetProgressSummary(string playerUid, ClueProbeState state)
        {
            if (state.Get(playerUid, KEY_THRESHOLD_MET, 0.0) >= 1.0)
                return "threshold met (pending advancement)";
            if (AreConditionsMet(playerUid, state))
                return "conditions met, awaiting ranged kill from >20 blocks (under open sky)";
            return "conditions not met (need altitude ≥ SL+50, midnight, full moon)";
        }

        public override string GetTestRecipe() =>
            "Ranged-kill a mob from >20 blocks away under open sky.";
    }

    /// <summary>
    /// Checks if a kill qualifies as a ranged kill from a minimum distance.
    /// </summary>
    internal class RangedKillDistanceChecker
    {
        /// <summary>
        /// The death's damage source must exist and have a non-player direct source. Its cause
        /// entity must also be this player, which fits a projectile this player fired. A melee hit
        /// whose source is the player itself is rejected.
        /// </summary>
        public bool IsQualifyingKill(Entity victim, EntityPlayer player, double minDistance)
        {
            DamageSource? damageSource = victim.DespawnReason?.DamageSourceForDeath;
            if (damageSource == null) return false;
            if (damageSource.SourceEntity is EntityPlayer) return false;

            var causeEntity = damageSource.GetCauseEntity();
            if (causeEntity == null) return false;
            if (causeEntity.EntityId != player.EntityId) return false;

            // Killer at (0,100,0) and victim at (16,88,0) gives sqrt(256 + 144) = 20, which
            // qualifies because the comparison is inclusive.
            double distance = player.Pos.DistanceTo(victim.Pos.XYZ);
            return distance >= minDistance;
        }
    }
}
