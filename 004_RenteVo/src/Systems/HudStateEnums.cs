/*
 * HUD enums; the byte-backed ones set explicit values, with zero meaning None or Hidden.
 */
namespace RenteVo.Systems;

public enum BowDirection : byte
{
    None = 0,
    North = 1,
    East = 2,
    South = 3,
    West = 4,
}

public enum SanctificationHudPhase : byte
{
    Hidden = 0,
    AwaitingJumps = 1,
    AwaitingWater = 2,
}

public enum EnumSurveyState
{
    Hidden,
    Button,
    Revealed,
}
