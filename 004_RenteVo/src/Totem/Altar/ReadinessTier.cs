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
    PracticedReady
}
