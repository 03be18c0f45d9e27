using System;

namespace RenteVo.Totem.Altar
{
    /// <summary>
    /// Static rule table for each mastery tier ritual.
    /// Encodes spec tier rules as a small data object consumable by UseRitual and consecration sit.
    /// </summary>
    public class ConsecrationRules
    {
        /// <summary>Sustain requirement during climax (seconds).</summary>
        public float VertexTimerSeconds { get; }

        /// <summary>Decay window for vertex timer (seconds).</summary>
        public float VertexDecaySeconds { get; }

        /// <summary>Consecration sit duration experienced by player (seconds).</summary>
        public float SitDurationSeconds { get; }

        /// <summary>Whether time-of-day gate applies.</summary>
        public bool RequiresTimeOfDay { get; }

        /// <summary>Time-of-day window start as fraction 0-24.</summary>
        public float TimeOfDayStartHour { get; }

        /// <summary>Time-of-day window end as fraction 0-24 (exclusive).</summary>
        public float TimeOfDayEndHour { get; }

        /// <summary>Whether temporal storm is OR'd into time-of-day or used instead of it.</summary>
        public bool RequiresTemporalStorm { get; }

        /// <summary>Whether TimeLeafInlay is required in the structure.</summary>
        public bool RequiresLeafInlays { get; }

        /// <summary>Whether sit-move failure destroys gems.</summary>
        public bool HardFailDestroysGems { get; }

        /// <summary>Whether sit-move failure destroys gears.</summary>
        public bool HardFailDestroysGears { get; }

        /// <summary>Whether sit-move failure destroys phosphorite.</summary>
        public bool HardFailDestroysPhosphorite { get; }

        /// <summary>Whether the charge is permanent or transient.</summary>
        public bool PermanentCharge { get; }

        /// <summary>Mastery credits awarded on success.</summary>
        public int MasteryCreditsAwarded { get; }

        /// <summary>Climax sustain time (seconds) before success can attempt.</summary>
        public float ClimaxDelaySeconds { get; }

        /// <summary>Hard minimum total elapsed from timeStarted.</summary>
        public float TotalBudgetSeconds { get; }

        /// <summary>Failure cooldown (seconds).</summary>
        public float FailureCooldownSeconds { get; }

        /// <summary>The tier this rule set applies to.</summary>
        public MasteryTier Tier { get; }

        internal ConsecrationRules(
            MasteryTier tier,
            float vertexTimerSeconds,
            float vertexDecaySeconds,
            float sitDurationSeconds,
            bool requiresTimeOfDay,
            float timeOfDayStartHour,
            float timeOfDayEndHour,
            bool requiresTemporalStorm,
            bool requiresLeafInlays,
            bool hardFailDestroysGems,
            bool hardFailDestroysGears,
            bool hardFailDestroysPhosphorite,
            bool permanentCharge,
            int masteryCreditsAwarded,
            float climaxDelaySeconds,
            float totalBudgetSeconds,
            float failureCooldownSeconds)
        {
            Tier = tier;
            VertexTimerSeconds = vertexTimerSeconds;
            VertexDecaySeconds = vertexDecaySeconds;
            SitDurationSeconds = sitDurationSeconds;
            RequiresTimeOfDay = requiresTimeOfDay;
            TimeOfDayStartHour = timeOfDayStartHour;
            TimeOfDayEndHour = timeOfDayEndHour;
            RequiresTemporalStorm = requiresTemporalStorm;
            RequiresLeafInlays = requiresLeafInlays;
            HardFailDestroysGems = hardFailDestroysGems;
            HardFailDestroysGears = hardFailDestroysGears;
            HardFailDestroysPhosphorite = hardFailDestroysPhosphorite;
            PermanentCharge = permanentCharge;
            MasteryCreditsAwarded = masteryCreditsAwarded;
            ClimaxDelaySeconds = climaxDelaySeconds;
            TotalBudgetSeconds = totalBudgetSeconds;
            FailureCooldownSeconds = failureCooldownSeconds;
        }
    }

    /// <summary>
    /// Provides tier-specific consecration rules from config values and sacred window computation.
    /// </summary>
    public static class TierRuleProvider
    {
        // ---- Defaults ----

        // Vertex timer
        private const float DEFAULT_VERTEX_TIMER_PRACTICED = 10f;
        /// <summary>
        /// Skilled and Master share a default of 6 seconds. Novice is fixed at 0 and is never read
        /// from config.
        /// </summary>
        private const float DEFAULT_VERTEX_TIMER_SKILLED    = 6f;
        private const float DEFAULT_VERTEX_TIMER_MASTER    = 6f;
        private const float DEFAULT_VERTEX_TIMER_NOVICE    = 0f;

        // Vertex decay
        private const float DEFAULT_VERTEX_DECAY            = 60f;

        // Sit duration
        private const float DEFAULT_SIT_NOVICE_PRACTICED    = 10f;
        /// <summary>
        /// These tier constants are listed for reference only. ForTier derives the Skilled and
        /// Master sit times by adding 5 and 10 seconds to the base sit duration.
        /// </summary>
        private const float DEFAULT_SIT_SKILLED              = 15f;
        private const float DEFAULT_SIT_MASTER                = 20f;

        // Time-of-day window
        private const float DEFAULT_TIME_WINDOW_HOURS        = 6f;

        // Sacred window range
        private const float TIME_WINDOW_EARLIEST_START       = 4f;
        /// <summary>
        /// Window starts fall in [4, 20). The end is start plus window hours and is not wrapped
        /// past 24.
        /// </summary>
        private const float TIME_WINDOW_LATEST_START          = 20f;

        // Climax delay
        private const float DEFAULT_CLIMAX_DELAY             = 2f;

        // Cooldown after failure (spec: Practiced=30s, Skilled=60s, Master=120s)
        private const float DEFAULT_COOLDOWN_NOVICE           = 0f;
        /// <summary>
        /// Novice has no cooldown. The other tiers read from config and fall back to these values
        /// when config is null.
        /// </summary>
        private const float DEFAULT_COOLDOWN_PRACTICED        = 30f;
        private const float DEFAULT_COOLDOWN_SKILLED          = 60f;
        private const float DEFAULT_COOLDOWN_MASTER           = 120f;

        // Mastery credits
        private const int DEFAULT_MASTERY_CREDITS            = 1;

        // Total budget (spec: Skilled=75s, Master=60s)
        private const float DEFAULT_TOTAL_BUDGET_NOVICE      = 0f;
        /// <summary>
        /// Novice and Practiced budgets are fixed at 0 and ignore config.
        /// </summary>
        private const float DEFAULT_TOTAL_BUDGET_PRACTICED   = 0f;
        private const float DEFAULT_TOTAL_BUDGET_SKILLED      = 75f;
        private const float DEFAULT_TOTAL_BUDGET_MASTER        = 60f;

        /// <summary>Seed constant for window computation.</summary>
        private const int FNV_WINDOW_SEED = unchecked((int)0xA5B9C3D1);

        /// <summary>
        /// Returns the ConsecrationRules for a given tier, reading config values with fallback to defaults.
        /// </summary>
        /// <param name="tier">The mastery tier.</param>
        /// <param name="worldSeed">World seed for deterministic window computation.</param>
        /// <param name="config">Rule config values (optional — defaults used if null).</param>
        public static ConsecrationRules ForTier(MasteryTier tier, int worldSeed, RenteVo.Config.RitualConfig config = null)
        {
            // Config values are used only when config is non-null. Any tier outside the four named
            // ones falls back to Novice values.
            float vertexTimer = tier switch
            {
                MasteryTier.Novice    => DEFAULT_VERTEX_TIMER_NOVICE,
                MasteryTier.Practiced => config?.ConsecrationVertexTimerPracticedSeconds ?? DEFAULT_VERTEX_TIMER_PRACTICED,
                MasteryTier.Skilled  => config?.ConsecrationVertexTimerSkilledSeconds ?? DEFAULT_VERTEX_TIMER_SKILLED,
                MasteryTier.Master   => config?.ConsecrationVertexTimerSkilledSeconds ?? DEFAULT_VERTEX_TIMER_SKILLED,
                _                     => DEFAULT_VERTEX_TIMER_NOVICE
            };

            // Decay, base sit, climax delay and credits are the same for every tier.
            float vertexDecay = config?.ConsecrationVertexDecaySeconds ?? DEFAULT_VERTEX_DECAY;

            float sitDuration = config?.ConsecrationSitDurationBaseSeconds ?? DEFAULT_SIT_NOVICE_PRACTICED;
            // The tier offsets are added on top of the configured base. With the default base of
            // 10 this gives Novice and Practiced 10, Skilled 15 and Master 20.
            sitDuration = tier switch
            {
                MasteryTier.Novice    => sitDuration,
                MasteryTier.Practiced => sitDuration,
                MasteryTier.Skilled  => sitDuration + 5f,
                MasteryTier.Master   => sitDuration + 10f,
                _                     => sitDuration
            };

            // This relies on enum ordering: Skilled and every tier above it need the time gate.
            bool requiresTimeOfDay = tier >= MasteryTier.Skilled;
            float timeWindowStart = 0f;
            // Tiers without the gate keep a 0 to 0 window, which is ignored because
            // RequiresTimeOfDay is false.
            float timeWindowEnd = 0f;
            if (requiresTimeOfDay)
            {
                float windowHours = config?.ConsecrationTimeWindowHours ?? DEFAULT_TIME_WINDOW_HOURS;
                // The start depends only on the world seed, so every ritual in one world shares
                // the same daily window.
                timeWindowStart = ComputeSacredWindowStart(worldSeed);
                // For example, a start of 12 with the default 6 hours gives a window of 12 to 18.
                // A start near 20 gives an end near 26.
                timeWindowEnd = timeWindowStart + windowHours;
            }

            // Only Master sets the storm flag, the gem, gear and phosphorite loss flags, and the
            // permanent charge flag.
            bool requiresTemporalStorm = tier == MasteryTier.Master;
            // No tier currently requires leaf inlays.
            bool requiresLeafInlays = false;

            bool hardFailDestroysGems = tier == MasteryTier.Master;
            bool hardFailDestroysGears = tier == MasteryTier.Master;
            bool hardFailDestroysPhosphorite = tier == MasteryTier.Master;

            bool permanentCharge = tier == MasteryTier.Master;

            int masteryCredits = config?.ConsecrationMasteryCreditsAwarded ?? DEFAULT_MASTERY_CREDITS;

            float climaxDelay = config?.ConsecrationClimaxDelaySeconds ?? DEFAULT_CLIMAX_DELAY;

            float totalBudget = tier switch
            {
                MasteryTier.Novice    => DEFAULT_TOTAL_BUDGET_NOVICE,
                MasteryTier.Practiced => DEFAULT_TOTAL_BUDGET_PRACTICED,
                MasteryTier.Skilled  => config?.ConsecrationTotalBudgetSkilledSeconds ?? DEFAULT_TOTAL_BUDGET_SKILLED,
                MasteryTier.Master   => config?.ConsecrationTotalBudgetMasterSeconds ?? DEFAULT_TOTAL_BUDGET_MASTER,
                _                     => DEFAULT_TOTAL_BUDGET_NOVICE
            };

            float cooldown = tier switch
            {
                MasteryTier.Novice    => DEFAULT_COOLDOWN_NOVICE,
                MasteryTier.Practiced => config?.ConsecrationCooldownPracticedSeconds ?? DEFAULT_COOLDOWN_PRACTICED,
                MasteryTier.Skilled  => config?.ConsecrationCooldownSkilledSeconds ?? DEFAULT_COOLDOWN_SKILLED,
                MasteryTier.Master    => config?.ConsecrationCooldownMasterSeconds ?? DEFAULT_COOLDOWN_MASTER,
                _                     => DEFAULT_COOLDOWN_NOVICE
            };

            return new ConsecrationRules(
                tier,
                vertexTimer,
                vertexDecay,
                sitDuration,
                requiresTimeOfDay,
                timeWindowStart,
                timeWindowEnd,
                requiresTemporalStorm,
                requiresLeafInlays,
                hardFailDestroysGems,
                hardFailDestroysGears,
                hardFailDestroysPhosphorite,
                permanentCharge,
                masteryCredits,
                climaxDelay,
                totalBudget,
                cooldown);
        }

        /// <summary>
        /// Parses a mastery tier string (config value) to the enum.
        /// Accepts "novice", "practiced", "skilled", "master" (case-insensitive).
        /// </summary>
        public static MasteryTier ParseTier(string tierString)
        {
            // Null and empty strings map to Novice.
            if (string.IsNullOrEmpty(tierString)) return MasteryTier.Novice;

            if (string.Equals(tierString, "novice", StringComparison.OrdinalIgnoreCase))    return MasteryTier.Novice;
            if (string.Equals(tierString, "practiced", StringComparison.OrdinalIgnoreCase)) return MasteryTier.Practiced;
            if (string.Equals(tierString, "skilled", StringComparison.OrdinalIgnoreCase))  return MasteryTier.Skilled;
            if (string.Equals(tierString, "master", StringComparison.OrdinalIgnoreCase))    return MasteryTier.Master;

            // Any string other than the four names also maps to Novice rather than throwing.
            return MasteryTier.Novice; // fallback
        }

        /// <summary>
        /// Converts a MasteryTier enum value to its string representation for attribute stamping.
        /// </summary>
        public static string TierToString(MasteryTier tier)
        {
            // Unknown enum values become "novice", matching ParseTier's fallback, so the two
            // functions round-trip for every input.
            return tier switch
            {
                MasteryTier.Novice    => "novice",
                MasteryTier.Practiced => "practiced",
                MasteryTier.Skilled  => "skilled",
                MasteryTier.Master   => "master",
                _                     => "novice"
            };
        }

        // ---- Sacred Window Computation ----

        /// <summary>
        /// Computes the sacred window start hour (0-24) for a world.
        /// Uses FNV-1a hash seeded by worldSeed, mapping the result to the range [4, 20).
        /// </summary>
        /// <returns>Window start time as a fraction 0-24.</returns>
        internal static float ComputeSacredWindowStart(int worldSeed)
        {
            // FNV-1a-style hash: combine window constant as seed with world seed
            int hash = ComputeFnv1aHash("consecration_window", FNV_WINDOW_SEED ^ worldSeed);

            // The range is 16 hours, from the earliest start to the latest start.
            float range = TIME_WINDOW_LATEST_START - TIME_WINDOW_EARLIEST_START;
            // Reinterpreting the hash as uint and dividing by 2^32 maps it into [0, 1), so the
            // start never reaches 20. For example, a normalized value of 0.5 gives 4 + 8 = 12.
            float normalized = (uint)hash / 4294967296f; // 0.0 - 1.0
            return TIME_WINDOW_EARLIEST_START + normalized * range;
        }

        /// <summary>
        /// FNV-1a hash over a string, mixed with a seed. May return a negative int.
        /// </summary>
        private static int ComputeFnv1aHash(string input, int seed)
        {
            // The seed replaces the standard FNV offset basis, so the same input string hashes
            // differently for each world seed.
            int hash = seed;
            for (int i = 0; i < input.Length; i++)
            {
                hash ^= input[i];
                // Multiplication wraps in the default unchecked context, so overflow is expected
                // and never throws. The result can be negative.
                hash *= 16777619;
            }
            return hash;
        }
    }
}
