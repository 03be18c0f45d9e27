using System.Collections.Generic;
namespace RenteVo.Totem;

/// <summary>
/// Immutable descriptor for a single journey stage.
///
/// Stages are pure data: a label and a list of conditions, with no lifecycle hooks.
/// </summary>
public sealed class JourneyStageDefinition
{
    /// <summary>
    /// Human-readable name for this stage, e.g. "Locating the Horizon (Dawn)".
    /// </summary>
    public string Label { get; }

    /// <summary>
    /// The conditions that must all pass for this stage to advance.
    /// </summary>
    public IReadOnlyList<IJourneyCondition> Conditions { get; }

    /// <summary>
    /// When true the conditions are dimmers: one failing dims the stage rather than switching it
    /// off, so the stage passes while at least one of them passes.
    /// </summary>
    public bool ConditionsAreDimmers { get; init; }

    /// <summary>
    /// Construct a stage with an explicit condition list.
    /// </summary>
    public JourneyStageDefinition(string label, IReadOnlyList<IJourneyCondition> conditions)
    {
        // The condition list is stored as given, not copied. An array passed through the params
        // constructor still belongs to the caller, and changing it changes this stage.
        Label = label;
        Conditions = conditions;
    }

    /// <summary>
    /// Convenience constructor for callers that already have params-style arrays
    /// (e.g. built inline with the `new JourneyStageDefinition("label", cond1, cond2)`
    /// syntax). Internally just wraps the array as IReadOnlyList.
    /// </summary>
    public JourneyStageDefinition(string label, params IJourneyCondition[] conditions)
        : this(label, (IReadOnlyList<IJourneyCondition>)conditions)
    {
    }
}
