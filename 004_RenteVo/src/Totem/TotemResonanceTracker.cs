/*
 * Sums tier-based weights of a player's charged totems into a resonance value, then turns that
 * value into a drain multiplier and a stability penalty. The registry's deployed-totem list for
 * each player is cached until ClearPerTickCache empties it. Each public evaluator recomputes
 * resonance from that cached list. Every evaluator updates a diagnostic counter and, when verbose
 * logging is on, writes debug lines limited by its own LogBudget.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenteVo.Config;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Totem
{
    /// <summary>
    /// Computes weighted resonance from the tier weights of charged totems around the player.
    /// Deployed totem lists are cached per tick to avoid repeated lookups per player.
    /// </summary>
    public class TotemResonanceTracker
    {
        /// <summary>
        /// The registry is required and supplies the deployed totems and aura radii. sapi is
        /// optional, and without it no debug lines are written.
        /// </summary>
        private readonly TotemAuraRegistry registry;
        private readonly ICoreServerAPI sapi;

        // Per-tick cache: avoids fetching the deployed totem list multiple times per player per tick.
        private readonly Dictionary<string, List<DeployedTotem>> _totemListCache = new();

        // Diagnostic spam throttling per evaluator. Raw counters live on the Diag_* fields below.
        private readonly LogBudget _resonanceTraceBudget = new(20, 2000L);
        private readonly LogBudget _drainMultiplierTraceBudget = new(10, 2000L);
        private readonly LogBudget _stabilityPenaltyTraceBudget = new(10, 2000L);

        /// <summary>
        /// Counters increase whether or not logging is enabled or the budget is spent.
        /// </summary>
        public long Diag_ResonanceEvaluations;
        public long Diag_DrainMultiplierApplied;
        public long Diag_StabilityPenaltyApplied;

        public TotemResonanceTracker(TotemAuraRegistry registry, ICoreServerAPI sapi = null)
        {
            this.registry = registry ?? throw new ArgumentNullException(nameof(registry));
            this.sapi = sapi;
        }

        /// <summary>
        /// Clear per-tick cache.
        /// </summary>
        public void ClearPerTickCache()
        {
            // This is the only place the cache is emptied. Without a call here, later lookups keep
            // returning the first list fetched.
            _totemListCache.Clear();
        }

        /// <summary>
        /// Get cached deployed totems for a player, or fetch and cache if not present.
        /// </summary>
        internal List<DeployedTotem> GetCachedPlayerTotems(string playerUid)
        {
            // Dictionary lookups throw on a null key, so callers must pass a non-null uid.
            // GetWeightedResonance checks for this before calling.
            if (!_totemListCache.TryGetValue(playerUid, out var cached))
            {
                // Copies the registry result into a list. The same list instance is returned on
                // every hit until the cache is cleared.
                cached = registry.GetPlayerDeployedTotems(playerUid).ToList();
                _totemListCache[playerUid] = cached;
            }
            return cached;
        }

        public float GetWeightedResonance(string playerUid, Vec3d playerPos, RitualConfig config)
        {
            // Missing inputs or disabled resonance yield 0, which the evaluators below treat as no
            // excess.
            if (string.IsNullOrEmpty(playerUid) || playerPos == null || config == null)
                return 0f;

            if (!config.ResonanceEnabled)
                return 0f;

            var deployed = GetCachedPlayerTotems(playerUid);
            if (deployed.Count == 0)
                return 0f;

            // The threshold compares against all deployed totems, charged or not. Once it is
            // reached, range checks are skipped and every charged totem counts wherever it is.
            bool anyTotem = deployed.Count >= config.ResonanceAllCountThreshold;
            float weighted = 0f;

            List<string> evalTrace = config.VerboseLogging && !_resonanceTraceBudget.IsExhausted ? new() : null;
            int evalCount = 0;

            foreach (var totem in deployed)
            {
                // Totems at zero or negative charge contribute nothing, even when counted by the
                // threshold above.
                if (totem.Charge <= 0f)
                    continue;

                if (!anyTotem)
                {
                    // The range is an upright cylinder centred on the block centre (+0.5). With an
                    // aura radius of 8 and a multiplier of 1.5, the radius becomes 12. A player 9
                    // blocks off on both X and Z gives 81+81=162, which is more than 144, so that
                    // totem is skipped.
                    float radius = registry.GetAuraRadius(totem, config) * config.ResonanceDistanceMultiplier;
                    float halfH = config.TotemAuraHalfHeight * config.ResonanceDistanceMultiplier;
                    if (Math.Abs(playerPos.Y - (totem.Pos.Y + 0.5)) > halfH) continue;
                    double dx = playerPos.X - (totem.Pos.X + 0.5);
                    double dz = playerPos.Z - (totem.Pos.Z + 0.5);
                    if (dx * dx + dz * dz > (double)radius * radius) continue;
                }

                // Weights are summed, not averaged. Two master totems weighted 1.5 each give a
                // resonance of 3.0.
                float weight = GetTierWeight(totem.Tier, config);
                evalCount++;
                evalTrace?.Add($"{totem.TotemTypeId}(w={weight:F1})");
                weighted += weight;
            }

            // Server-side diagnostics: budgeted trace lines, then a suppression notice once the budget is spent.
            var logger = sapi?.Logger;
            // Diagnostics run only when at least one totem counted. evalTrace is null when the
            // budget is already spent, hence the fallback to an empty list.
            if (evalCount > 0)
            {
                Diag_ResonanceEvaluations++;
                if (logger != null && config.VerboseLogging)
                {
                    switch (_resonanceTraceBudget.Next())
                    {
                        case LogVerdict.Emit:
                            ModLog.Debug(logger,
                                $"[RA:totem/resonance] weighted: player={playerUid} " +
                                $"totems=[{string.Join(",", evalTrace ?? new())}] " +
                                $"weighted={weighted:F2}");
                            break;
                        case LogVerdict.Announce:
                            ModLog.Debug(logger,
                                $"[RA:totem/resonance] budget of {_resonanceTraceBudget.Budget} " +
                                "lines spent; further evaluations counted only in " +
                                "TotemResonanceTracker.Diag_ResonanceEvaluations. Live resonance state " +
                                "stays readable with /ra totem resonance.");
                            break;
                    }
                }
            }

            return weighted;
        }

        /// <summary>
        /// Calls GetWeightedResonance again, so each call also counts as a resonance evaluation and
        /// reuses only the cached totem list.
        /// </summary>
        public float GetDrainMultiplier(string playerUid, Vec3d playerPos, RitualConfig config)
        {
            if (!config.ChargeDrainAccelerationEnabled)
                return 1.0f;

            float resonance = GetWeightedResonance(playerUid, playerPos, config);
            float excess = Math.Max(0f, resonance - 1f);
            // Only resonance above 1 accelerates drain. A resonance of 2.5 with a factor of 0.4
            // gives 1 + 1.5 × 0.4 = 1.6. A resonance of 1 or less gives exactly 1.
            float multiplier = 1f + excess * config.ChargeDrainAccelerationFactor;
            if (multiplier > 1f)
            {
                Diag_DrainMultiplierApplied++;
                var logger = sapi?.Logger;
                if (logger != null && config.VerboseLogging)
                {
                    switch (_drainMultiplierTraceBudget.Next())
                    {
                        case LogVerdict.Emit:
                            ModLog.Debug(logger,
                                $"[RA:totem/resonance] drainMul: resonance={resonance:F2} " +
                                $"-> multiplier={multiplier:F2}x");
                            break;
                        case LogVerdict.Announce:
                            ModLog.Debug(logger,
                                $"[RA:totem/resonance] drainMul budget of {_drainMultiplierTraceBudget.Budget} " +
                                "lines spent; further applications counted only in " +
                                "TotemResonanceTracker.Diag_DrainMultiplierApplied. Live state " +
                                "stays readable with /ra totem resonance.");
                            break;
                    }
                }
            }

            return multiplier;
        }

        /// <summary>
        /// Exponential stability penalty based on excess resonance.
        /// penalty = baseDrain * exponentBase ^ (resonance - 1).
        /// </summary>
        public float GetStabilityPenalty(string playerUid, Vec3d playerPos, RitualConfig config)
        {
            float weighted = GetWeightedResonance(playerUid, playerPos, config);

            // Resonance of 1 or below, including the 0 returned for disabled or empty cases, gives
            // no penalty.
            if (weighted <= 1f)
                return 0f;

            float excess = weighted - 1f;
            // With a base of 2 and a resonance of 2.5, the exponent is 2^1.5 ≈ 2.83. A base drain
            // of 0.5 then gives about 1.41.
            float exponent = (float)Math.Pow(config.ResonanceExponentBase, excess);
            float penalty = config.ResonanceBaseDrain * exponent;
            if (penalty > 0f)
            {
                Diag_StabilityPenaltyApplied++;
                var logger = sapi?.Logger;
                if (logger != null && config.VerboseLogging)
                {
                    switch (_stabilityPenaltyTraceBudget.Next())
                    {
                        case LogVerdict.Emit:
                            ModLog.Debug(logger,
                                $"[RA:totem/resonance] stabPenalty: resonance={weighted:F2} " +
                                $"exponent={exponent:F4} -> penalty={penalty:F4}");
                            break;
                        case LogVerdict.Announce:
                            ModLog.Debug(logger,
                                $"[RA:totem/resonance] stabPenalty budget of {_stabilityPenaltyTraceBudget.Budget} " +
                                "lines spent; further applications counted only in " +
                                "TotemResonanceTracker.Diag_StabilityPenaltyApplied. Live state " +
                                "stays readable with /ra totem resonance.");
                            break;
                    }
                }
            }
            return penalty;
        }

        /// <summary>
        /// Comparisons ignore case and use the mastery tier names. Null, empty or unrecognised
        /// tiers all get the novice weight.
        /// </summary>
        private float GetTierWeight(string tier, RitualConfig config)
        {
            if (string.IsNullOrEmpty(tier))
                return config.ResonanceWeightNovice;
            if (string.Equals(tier, TotemMasteryTracker.TIER_MASTER, StringComparison.OrdinalIgnoreCase))
                return config.ResonanceWeightMaster;
            if (string.Equals(tier, TotemMasteryTracker.TIER_SKILLED, StringComparison.OrdinalIgnoreCase))
                return config.ResonanceWeightSkilled;
            if (string.Equals(tier, TotemMasteryTracker.TIER_PRACTICED, StringComparison.OrdinalIgnoreCase))
                return config.ResonanceWeightPracticed;
            if (string.Equals(tier, TotemMasteryTracker.TIER_NOVICE, StringComparison.OrdinalIgnoreCase))
                return config.ResonanceWeightNovice;
            return config.ResonanceWeightNovice;
        }
    }
}
