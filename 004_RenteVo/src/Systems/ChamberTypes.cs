/*
 * Cell classes used in chamber checks and the reasons a chamber fails, None first.
 */
namespace RenteVo.Systems;

public enum CellKind
{
    Air,
    Stone,
    NonStoneSolid,
    Passable,
    OutOfRange,
}

public enum ChamberFailureReason
{
    None,
    Unsealed,
    NonStoneWall,
    TooWide,
    TooShallow,
    CellCapExceeded,
    SeedNotAir,
    WallTooThin,
}
