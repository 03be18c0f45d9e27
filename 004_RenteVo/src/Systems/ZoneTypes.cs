/*
 * Zone kinds, lockout access flags where All combines Build, Break and Use, and internal ley line
 * zone states.
 */
using System;

namespace RenteVo.Systems;

public enum ZoneKind
{
    Ward,
    ShipyardBuild,
}

[Flags]
public enum LockoutAccessFlags
{
    None = 0,
    Build = 1 << 0,
    Break = 1 << 1,
    Use = 1 << 2,
    All = Build | Break | Use,
}

internal enum LeyLineZoneState
{
    Outside,
    Active,
    Drained,
}
