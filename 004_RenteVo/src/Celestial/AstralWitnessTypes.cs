/*
 * Constellation witnessing types: viewing-condition flags that combine bitwise, the outcomes of
 * registering a witness, and witness rungs declared from None to Attuned.
 */
using System;

namespace RenteVo.Celestial;

[Flags]
public enum WitnessConditions
{
    None = 0,
    NearZenith = 1 << 0,
    FullDark = 1 << 1,
    CrescentMoon = 1 << 2,
    ClearSky = 1 << 3,
}

public enum WitnessRegisterOutcome
{
    Registered,
    NoRevealTonight,
    CreditExhausted,
}

public enum WitnessRung
{
    None,
    Glimpsed,
    Marked,
    Studied,
    Attuned,
}
