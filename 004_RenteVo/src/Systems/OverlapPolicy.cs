/*
 * Overlap policy: None, the default, or RejectSameKind to refuse same-kind overlap.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Systems;

public enum OverlapPolicy
{
    None,
    RejectSameKind,
}
