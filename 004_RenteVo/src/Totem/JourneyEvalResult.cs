using System;
using System.Collections.Generic;
using System.Linq;
namespace RenteVo.Totem;

/// <summary>
/// The result of running a stage definition's conditions.
/// </summary>
public sealed class JourneyEvalResult
{
    /// <summary>True if every condition returned Passed == true.</summary>
    public bool AllPassed { get; }

    /// <summary>All condition results, in order. Includes passes AND failures.</summary>
    public IReadOnlyList<ConditionResult> Results { get; }

    /// <summary>Only the failing conditions. Empty if AllPassed is true.</summary>
    public IReadOnlyList<ConditionResult> Failures { get; }

    /// <summary>
    /// Failures and AllPassed are computed once here and keep the order of the results. An empty
    /// list gives AllPassed true.
    /// </summary>
    public JourneyEvalResult(IReadOnlyList<ConditionResult> results, bool conditionsAreDimmers = false)
    {
        Results = results;
        Failures = results.Where(r => !r.Passed).ToList();
        // Dimmer conditions pass the stage while any one of them passes.
        AllPassed = Failures.Count == 0 || (conditionsAreDimmers && Failures.Count < results.Count);
    }

    /// <summary>Special "pass" result for empty condition lists.</summary>
    public static readonly JourneyEvalResult TrivialPass = new(Array.Empty<ConditionResult>());
}
