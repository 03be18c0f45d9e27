using RenteVo.Config;

namespace RenteVo.Systems;

/// <summary>
/// Pure per-(player, clue) survey-mode decision logic: given the mode, the
/// probe's current state, and whether the player has opted in, decide
/// present-it / hide-it / show-a-button.
/// </summary>
public static class ClueSurveyStateMachine
{
    public readonly struct Decision
    {
        /// <summary>What the panel should show for this clue.</summary>
        public EnumSurveyState State { get; }
        /// <summary>True when this evaluation also records a fresh opt-in baseline.</summary>
        public bool RecordOptIn { get; }

        public Decision(EnumSurveyState state, bool recordOptIn)
        {
            State = state;
            RecordOptIn = recordOptIn;
        }
    }

    /// <summary>
    /// Decide the survey state.
    /// </summary>
    /// <param name="mode">The player's resolved mode for the clue's ritual.</param>
    /// <param name="hasStage">Whether the probe has a current stage with at least one reading.</param>
    /// <param name="alreadyOptedIn">
    /// Whether the player has already opted in at the current stage.
    /// </param>
    /// <param name="optInPress">
    /// True when the player just opted in via the request packet this evaluation
    /// is answering.
    /// </param>
    public static Decision Decide(
        ClueSurveyMode mode, bool hasStage, bool alreadyOptedIn, bool optInPress)
    {
        // With no readings everything is hidden, whatever the mode or opt-in.
        if (!hasStage)
            return new Decision(EnumSurveyState.Hidden, recordOptIn: false);

        switch (mode)
        {
            case ClueSurveyMode.Off:
                return new Decision(EnumSurveyState.Hidden, recordOptIn: false);
            case ClueSurveyMode.Active:
                return new Decision(EnumSurveyState.Revealed, recordOptIn: false);
            case ClueSurveyMode.OptIn:
                if (alreadyOptedIn)
                    return new Decision(EnumSurveyState.Revealed, recordOptIn: false);
                // A press that is not yet recorded reveals now and asks the caller to store the
                // baseline.
                if (optInPress)
                    return new Decision(EnumSurveyState.Revealed, recordOptIn: true);
                return new Decision(EnumSurveyState.Button, recordOptIn: false);
            // An unknown mode falls back to hidden.
            default:
                return new Decision(EnumSurveyState.Hidden, recordOptIn: false);
        }
    }
}
