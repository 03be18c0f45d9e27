/*
 * Describes a beam archetype: whether it is directional, its pattern and rotation period, and two
 * shapes, from which ShapeFor picks one by whether a prism is fitted. None is a fixed,
 * non-directional beam with zero shapes.
 */
namespace Seamarks.Beacon;

public readonly struct BeamProfile
{
    public required bool Directional { get; init; }
    public required BeamPattern Pattern { get; init; }
    public required float RotationPeriodHours { get; init; }

    public required BeamShape Focused { get; init; }
    public required BeamShape Unfocused { get; init; }

    public BeamShape ShapeFor(bool hasPrism) => hasPrism ? Focused : Unfocused;

    public static readonly BeamProfile None = new()
    {
        Directional = false, Pattern = BeamPattern.Fixed, RotationPeriodHours = 0f,
        Focused = BeamShape.Zero, Unfocused = BeamShape.Zero,
    };
}
