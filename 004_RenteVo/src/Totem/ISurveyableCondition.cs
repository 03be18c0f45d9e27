/*
 * Names a survey dimension and reads a nullable float value from a journey context.
 */
namespace RenteVo.Totem;

public interface ISurveyableCondition
{
    string SurveyDimension { get; }

    float? ReadValue(JourneyEvalContext ctx);
}
