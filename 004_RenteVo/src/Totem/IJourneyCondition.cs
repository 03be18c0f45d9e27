/*
 * Evaluates a journey condition against a context and returns a ConditionResult.
 */
namespace RenteVo.Totem;

public interface IJourneyCondition
{
    ConditionResult Evaluate(JourneyEvalContext ctx);
}
