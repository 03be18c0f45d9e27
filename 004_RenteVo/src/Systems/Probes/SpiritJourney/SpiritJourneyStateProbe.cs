using System.Collections.Generic;
using RenteVo.Totem;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes.SpiritJourney
{
    // =====================================================================
    // SpiritJourneyStateProbe - generic base for per-totem journey probes
    // =====================================================================
    //
    // Parameterized base class for the per-totem journey stage probes
    // (StoneshearJourneyStage0Probe, StoneshearJourneyStage1Probe, etc.).
    // Totem identity and stage number are derived from constructor
    // parameters rather than being hard-coded per subclass.
    //
    // State key convention (per stage, per player):
    //   "conditions_met"   - 1.0 when all passive conditions pass
    //   "threshold_met"    - 1.0 when all action thresholds pass
    //
    // Per-stage action-specific keys are defined in each subclass.
    // =====================================================================

    public abstract class SpiritJourneyStateProbe : IClueProbe, ISurveyableProbe
    {
        // State key constants (shared by all journey stage probes)
        protected const string KEY_CONDITIONS_MET = "conditions_met";
        /// <summary>
        /// Once set, this flag stays at 1.0 until ResetProgress; no probe here clears it on its
        /// own.
        /// </summary>
        protected const string KEY_THRESHOLD_MET = "threshold_met";

        /// <summary>The totem type identifier (e.g. "stoneshear").</summary>
        public string TotemType { get; }

        /// <summary>The current action stage this instance tracks.</summary>
        public int StageNumber { get; }

        public string ClueId { get; }
        public string RitualId { get; }
        public bool IsInitialTrigger { get; }
        public bool RequiresTick { get; }

        /// <summary>The stage adds its totem's damage conditions.</summary>
        public bool IncludeDamageConditions { get; }

        /// <summary>The stage's conditions are dimmers (any one passing passes the stage).</summary>
        public bool ConditionsAreDimmers { get; }

        /// <summary>
        /// ClueId and RitualId are built from the totem type, so every stage probe of one totem
        /// shares both IDs and differs only by StageNumber.
        /// </summary>
        /// <remarks>The stage probes name the stage stageNumber, stageIndex or stage, and the tick
        /// requiresTick or requiresTickSampling; all forms land here.</remarks>
        protected SpiritJourneyStateProbe(string totemType, int stageNumber = -1, bool requiresTick = false,
            int stageIndex = -1, int stage = -1, bool requiresTickSampling = false,
            bool includeDamageConditions = false, bool conditionsAreDimmers = false, bool isInitialTrigger = false)
        {
            TotemType = totemType;
            StageNumber = System.Math.Max(stageNumber, System.Math.Max(stageIndex, stage));
            RequiresTick = requiresTick || requiresTickSampling;
            IsInitialTrigger = isInitialTrigger;
            IncludeDamageConditions = includeDamageConditions;
            ConditionsAreDimmers = conditionsAreDimmers;
            ClueId = totemType + "-journey";
            RitualId = "totem-journey-" + totemType;
        }

        // ---- Shared helpers -------------------------------------------

        /// <summary>
        /// Evaluates conditions for this stage. Returns the result.
        /// </summary>
        protected JourneyEvalResult EvaluateStageConditions(EntityPlayer entity, IWorldAccessor world)
        {
            // The definition is rebuilt on every call, so each tick evaluates the stage as the
            // factory defines it at that moment.
            return SpiritJourneyEvaluator.Evaluate(entity, world, BuildStageDefinition());
        }

        /// <summary>This stage's definition, with the damage conditions and dimmers its probe asks for.</summary>
        public JourneyStageDefinition BuildStageDefinition()
        {
            return SpiritJourneyDefinitionFactory.BuildStageDefinition(TotemType, StageNumber,
                IncludeDamageConditions, ConditionsAreDimmers);
        }

        /// <summary>
        /// Evaluates conditions and persists the boolean result to
        /// <see cref="KEY_CONDITIONS_MET"/>.
        /// </summary>
        protected bool EvaluateAndSetFlag(IServerPlayer player, ClueProbeState state)
        {
            // The result is stored so block events, which receive no world context, can read the
            // last tick's verdict through AreConditionsMet.
            var result = EvaluateStageConditions(player.Entity, player.Entity.World);
            double passFlag = result.AllPassed ? 1.0 : 0.0;
            state.Set(player.PlayerUID, KEY_CONDITIONS_MET, passFlag);
            return result.AllPassed;
        }

        /// <summary>
        /// Checks if conditions are currently met (reads persisted flag).
        /// </summary>
        protected bool AreConditionsMet(string playerUid, ClueProbeState state)
        {
            return state.Get(playerUid, KEY_CONDITIONS_MET) >= 1.0;
        }

        /// <summary>
        /// Marks the player as qualifying for the next stage advancement.
        /// </summary>
        protected void SetThresholdMet(string playerUid, ClueProbeState state)
        {
            state.Set(playerUid, KEY_THRESHOLD_MET, 1.0);
        }

        // ---- IClueProbe interface implementation ------------------------

        /// <summary>
        /// Default tick: re-evaluates conditions every call.
        /// Concrete subclasses override to add their own tick logic.
        /// </summary>
        public virtual void OnTick(IServerPlayer player, ClueProbeState state,
            float deltaSeconds, double deltaGameHours)
        {
            // The flag written here is what OnBlockEvent handlers read; without a tick it keeps
            // its last value.
            EvaluateAndSetFlag(player, state);
        }

        public virtual bool IsThresholdMet(IServerPlayer player, ClueProbeState state,
            int currentActionStages)
        {
            // A stage probe counts only while the player's journey is on its stage.
            return currentActionStages == StageNumber
                && state.Get(player.PlayerUID, KEY_THRESHOLD_MET) >= 1.0;
        }

        public virtual void ResetProgress(string playerUid, ClueProbeState state)
        {
            // This clears every key for the player in this state, including the shared flags and
            // any tracker keys.
            state.ResetPlayer(playerUid);
        }

        public virtual string GetProgressSummary(string playerUid, ClueProbeState state)
        {
            bool conditionsMet = AreConditionsMet(playerUid, state);
            bool thresholdSet = state.Get(playerUid, KEY_THRESHOLD_MET) >= 1.0;
            // The threshold is checked first, so a player who qualified still reads as met even if
            // conditions later lapse.
            if (thresholdSet) return "threshold met (pending advancement)";
            if (conditionsMet) return "conditions met, awaiting action";
            return "conditions not met";
        }

        public virtual string PrimeForTest(IServerPlayer player, ClueProbeState state)
        {
            // Only the conditions flag is forced; the next tick re-evaluates and may overwrite it
            // back to 0.0.
            state.Set(player.PlayerUID, KEY_CONDITIONS_MET, 1.0);
            // The stage is shown one-based here, while StageNumber is zero-based.
            return $"Forced conditions_met=1.0 for {TotemType} stage {StageNumber + 1}. " +
                   "Perform the stage's qualifying action to trigger advancement.";
        }

        public virtual string? GetTestRecipe() => null;

        // ---- ISurveyableProbe interface -----------------------------

        /// <summary>
        /// Returns true if this probe surveys the given current action stage.
        /// Derived from StageNumber: stage probe N surveys currentActionStage == N.
        /// </summary>
        public virtual bool SurveysStage(int currentActionStage) =>
            currentActionStage == StageNumber;

        /// <summary>
        /// Builds per-property survey readings for this totem's current stage.
        /// Uses <see cref="SpiritJourneySurvey.BuildRows"/> to read each
        /// surveyable condition of the stage definition.
        /// </summary>
        public virtual IReadOnlyList<SurveyReading> GetSurveyReadings(
            IServerPlayer player, IWorldAccessor world)
        {
            var definition = BuildStageDefinition();
            var ctx = SpiritJourneyEvaluator.BuildContext(player.Entity, world);
            return SpiritJourneySurvey.BuildRows(TotemType, definition, ctx);
        }
    }

    /// <summary>
    /// Shared helper that builds survey readings for a totem stage by
    /// enumerating the definition's conditions through the
    /// <see cref="ISurveyableCondition"/> abstraction. Each reading is keyed
    /// by the survey lang prefix, the totem type and the condition's
    /// <see cref="ISurveyableCondition.SurveyDimension"/>.
    /// </summary>
    public static class SpiritJourneySurvey
    {
        public static IReadOnlyList<SurveyReading> BuildRows(
            string totemType, JourneyStageDefinition definition, JourneyEvalContext ctx)
        {
            var rows = new List<SurveyReading>();

            // Only surveyable conditions with a current value produce a row.
            foreach (var condition in definition.Conditions)
            {
                // Conditions that do not implement ISurveyableCondition are skipped silently, so a
                // stage can yield an empty list.
                if (!(condition is ISurveyableCondition s))
                    continue;
                float? value = s.ReadValue(ctx);
                // A null reading means the value is unavailable in this context, and no row is
                // emitted rather than a zero.
                if (value == null) continue;
                // Example: totem "stoneshear" and dimension "depth" give the key
                // "rentevo:survey-stoneshear-depth".
                rows.Add(new SurveyReading(
                    "rentevo:survey-" + totemType + "-" + s.SurveyDimension,
                    value.Value));
            }

            return rows;
        }
    }
}
