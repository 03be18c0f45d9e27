using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Prefix on CachingCollisionTester.NewTick; currently a no-op.
/// </summary>
[HarmonyPatch(typeof(CachingCollisionTester), nameof(CachingCollisionTester.NewTick), new[] { typeof(EntityPos) })]
public static class CollisionTesterCacheBust
{
    [HarmonyPrefix]
    public static void Prefix(CachingCollisionTester __instance)
    {
    }
}

/// <summary>
/// While any ship is nearby, resets minPos.X before GenerateCollisionBoxList so the tester does not reuse its cached collision box list.
/// </summary>
[HarmonyPatch(typeof(CachingCollisionTester), nameof(CachingCollisionTester.GenerateCollisionBoxList),
    new[] { typeof(IBlockAccessor), typeof(double), typeof(double), typeof(double), typeof(float), typeof(float), typeof(int) })]
public static class CollisionTesterCachebustPrefix
{
    [HarmonyPrefix]
    public static void Prefix(CachingCollisionTester __instance)
    {
        var ships = ShipwrightPatchState.NearbyShips;
        // With no ships nearby, normal caching is kept.
        if (ships == null || ships.Count == 0)
        {
            return;
        }

        // int.MinValue can never equal a real cached position, so the cache check always misses
        // and the list is rebuilt.
        __instance.minPos.X = int.MinValue;
    }
}
