/*
 * Keeps drifter-like entities from walking toward any target inside an active protective barrier
 * by running a Harmony prefix before WalkTowards. Every other entity or target falls through to
 * the game's own method.
 */
using System.Reflection;
using HarmonyLib;
using RenteVo.Totem.Altar;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace RenteVo.Compat;

[HarmonyPatch(typeof(PathTraverserBase), "WalkTowards")]
public static class DrifterBarrierPatch
{
    private static readonly FieldInfo _entityField =
        AccessTools.Field(typeof(PathTraverserBase), "entity");

    [HarmonyPrefix]
    public static bool Prefix(
        PathTraverserBase __instance,
        Vec3d target,
        System.Action OnStuck,
        ref bool __result)
    {

        if (ProtectiveBarrier.ActiveBarriers.Count == 0) return true;

        var entity = _entityField?.GetValue(__instance) as EntityAgent;
        if (entity == null) return true;

        if (!DrifterDetection.IsDrifterLike(entity)) return true;

        if (!ProtectiveBarrier.IsInsideAnyBarrier(target)) return true;

        // Returning false skips WalkTowards. The false result plus the OnStuck callback make the
        // caller treat the walk as blocked.
        __result = false;
        OnStuck?.Invoke();
        return false;
    }
}
