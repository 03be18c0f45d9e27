/*
 * Altar phases, Unawakened first, and a transformer contract that transforms the floor for a
 * pentagram geometry at a Y level.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RenteVo.Totem.Altar;

public enum AltarPhase
{
    Unawakened,
    FirstReveal,
    Dormant,
    Primed,
    AwaitingGems,
    AwaitingSit,
    RitualActive
}

public interface IAltarTransformer
{
    void TransformFloor(PentagramGeometry geometry, int floorY);
}
