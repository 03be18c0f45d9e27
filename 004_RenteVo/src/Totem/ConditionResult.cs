namespace RenteVo.Totem;

/// <summary>
/// One condition's verdict: whether it passed, its label, and why it failed (null on a pass).
/// </summary>
public sealed class ConditionResult
{
    public bool Passed { get; }
    public string ConditionLabel { get; }
    public string FailureDetail { get; }

    public ConditionResult(bool passed, string conditionLabel, string failureDetail = null)
    {
        Passed = passed;
        ConditionLabel = conditionLabel;
        FailureDetail = passed ? null : failureDetail;
    }
}
