/*
 * Enums for the oar impulse mode, what an oar seat cell holds, and sail cloth change results.
 */
namespace RenteVo.Shipwright.Fixtures;

public enum OarImpulseMode
{
    Burst,
    Spread,
}

public enum OarSeatCell
{
    Unreadable,
    Open,
    Solid,
    Fixture,
}

public enum SailClothResult
{
    Grew,
    Trimmed,
    AlreadyAtMax,
    AlreadyBare,
    NotCloth,
    NotServer,
}
