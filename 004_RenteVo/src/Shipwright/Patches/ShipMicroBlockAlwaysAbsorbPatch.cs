using HarmonyLib;
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Replaces <c>BlockEntityMicroBlock.GetLightAbsorption()</c> for
/// microblocks inside a mini-dimension (subDimId &ge; 1_000_000). All other
/// microblocks are left to vanilla.
///
/// <para>For mini-dim microblocks the result is 0 when any of the
/// <c>BlockIds</c> entries resolves to a block with
/// <c>LightAbsorption == 0</c>, and 99 otherwise. An empty
/// <c>BlockIds</c> or a missing <c>Api</c> yields 0. Any exception falls
/// back to vanilla.</para>
/// </summary>
[HarmonyPatch(typeof(BlockEntityMicroBlock), nameof(BlockEntityMicroBlock.GetLightAbsorption))]
public static class ShipMicroBlockAlwaysAbsorbPatch
{
    private const int MiniDimSubIdThreshold = 1_000_000;

    [HarmonyPrefix]
    public static bool Prefix(BlockEntityMicroBlock __instance, ref int __result)
    {
        // Returning true hands control to vanilla, so a null instance or position gets vanilla's
        // answer.
        if (__instance?.Pos == null)
        {
            return true;
        }

        int subDimId = Dimensions.SubDimensionIdForPos(
            __instance.Pos.X, __instance.Pos.Z);
        if (subDimId < MiniDimSubIdThreshold)
        {
            return true; // worldgen / player-build microblocks vanilla-only
        }

        try
        {
            // An empty or null BlockIds, or no Api, yields 0 (fully light-passing) instead of
            // running vanilla.
            if (__instance.BlockIds is null
                || __instance.BlockIds.Length == 0
                || __instance.Api is null)
            {
                __result = 0;
                return false;
            }

            // One light-transparent block among the BlockIds lets light through.
            bool anyTransparent = false;
            for (int i = 0; i < __instance.BlockIds.Length; i++)
            {
                // Unknown ids that resolve to null are skipped, so they neither count as
                // transparent nor stop the scan.
                Block block = __instance.Api.World.GetBlock(__instance.BlockIds[i]);
                if (block != null && block.LightAbsorption == 0)
                {
                    anyTransparent = true;
                    break;
                }
            }

            // All-or-nothing: one transparent material makes the whole block pass light; otherwise
            // it is 99.
            __result = anyTransparent ? 0 : 99;
            return false;
        }
        catch (Exception)
        {
            // On any exception the prefix hands off to vanilla, and __result is left for vanilla
            // to set.
            return true;
        }
    }
}

/// <summary>
/// Prefix on
/// <c>BlockMicroBlock.GetLightAbsorption(IWorldChunk, BlockPos)</c> for
/// mini-dimension positions. When the chunk hosts a
/// <see cref="BlockEntityMicroBlock"/> at the query pos, its
/// <see cref="BlockEntityMicroBlock.GetLightAbsorption"/> result is
/// returned; otherwise 99. Any exception falls back to vanilla.
/// </summary>
[HarmonyPatch(typeof(BlockMicroBlock), "GetLightAbsorption",
    new[] { typeof(IWorldChunk), typeof(BlockPos) })]
public static class ShipMicroBlockClassAbsorbPatch
{
    private const int MiniDimSubIdThreshold = 1_000_000;

    [HarmonyPrefix]
    public static bool Prefix(IWorldChunk chunk, BlockPos pos, ref int __result)
    {
        if (pos is null)
        {
            return true;
        }

        int subDimId = Dimensions.SubDimensionIdForPos(pos.X, pos.Z);
        if (subDimId < MiniDimSubIdThreshold)
        {
            return true; // vanilla handles non-mini-dim microblocks
        }

        try
        {
            // A null chunk or a block entity of another type falls through to the opaque 99 below.
            if (chunk?.GetLocalBlockEntityAtBlockPos(pos) is BlockEntityMicroBlock be)
            {
                // This delegates to the block entity's own GetLightAbsorption, so mini-dim block
                // entities also go through the prefix above.
                __result = be.GetLightAbsorption();
                return false;
            }

            // No BE at this exact pos — treat as fully opaque.
            __result = 99;
            return false;
        }
        catch (Exception)
        {
            return true;
        }
    }
}

public static class ShipMicroBlockAlwaysAbsorbPatchInstaller
{
    private const string HarmonyId = "rentevo.shipwright.microblockalwaysabsorb";

    private static Harmony? harmony;

    public static void Install(ICoreServerAPI sapi)
    {
        if (harmony is not null)
        {
            return;
        }

        try
        {
            harmony = new Harmony(HarmonyId);
            // Only the block-entity patch is applied here; ShipMicroBlockClassAbsorbPatch is not
            // installed by this installer.
            harmony.CreateClassProcessor(typeof(ShipMicroBlockAlwaysAbsorbPatch)).Patch();
            sapi.Logger.Notification(
                "[shipwright M5.17-N install] BlockEntityMicroBlock.GetLightAbsorption prefix installed " +
                "(iter-3 glass-aware). iter-4 companion patch on BlockMicroBlock.GetLightAbsorption" +
                "(IWorldChunk, BlockPos) DISABLED as diagnostic for new-lantern emission regression. " +
                "If lanterns work, iter-4 was the culprit; if not, look elsewhere.");
        }
        catch (Exception e)
        {
            sapi.Logger.Error(
                "[shipwright M5.17-N] install failed: {0}\n{1}",
                e.Message, e.StackTrace);
            harmony = null;
        }
    }

    public static void Uninstall()
    {
        harmony?.UnpatchAll(HarmonyId);
        harmony = null;
    }
}
