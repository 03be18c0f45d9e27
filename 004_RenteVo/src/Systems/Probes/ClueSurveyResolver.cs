/*
 * Decides which stage a survey should report for a clue. It returns null when nothing should be
 * shown.
 */
namespace RenteVo.Systems.Probes;

public static class ClueSurveyResolver
{
    public static int? ResolveSurveyStage(
        bool discovered,
        int actionStages,
        int effectiveMaxActionStages,
        bool isJourneyClue,
        int journeyStage)
    {
        if (!discovered)
        {
            return null;
        }

        // Once all action stages are done (for example 3 of 3), there is nothing left to survey.
        if (actionStages >= effectiveMaxActionStages)
        {
            return null;
        }

        if (isJourneyClue)
        {
            // A negative journeyStage means there is no journey stage, so nothing is reported.
            if (journeyStage < 0)
            {
                return null;
            }

            return journeyStage;
        }

        // For a non-journey clue the survey stage is the count of completed action stages. For
        // example, 1 of 3 gives stage 1.
        return actionStages;
    }
}
