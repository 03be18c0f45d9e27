using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Totem.Altar;

/// <summary>
/// Ordered from least ready to most ready.
/// </summary>
public enum ReadinessTier
{
    Dormant,
    Watching,
    Transformed,
    NoviceReady,
    PracticedReady,
    // Names the callers use for the same stages: tier 0 before the ley line is found, the
    // vertex positions known once the floor transforms, gems awaited once five vertex dias stand.
    Unseeded = Dormant,
    Vertices = Transformed,
    Gems = NoviceReady
}
