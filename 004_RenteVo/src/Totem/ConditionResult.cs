namespace RenteVo.Totem;

/// <summary>One journey condition's verdict: passed or not, its label, and why it failed (null on a pass).</summary>
public sealed class ConditionResult
{
    public bool Passed { get; }
    public string ConditionLabel { get; }
    public string FailureDetail { get; }

    public ConditionResult(bool passed, string conditionLabel, string failureDetail = null)
    {
        Passed = passed;
        ConditionLabel = conditionLabel;
        FailureDetail = failureDetail;
    }
}
