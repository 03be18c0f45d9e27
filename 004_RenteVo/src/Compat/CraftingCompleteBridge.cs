using System;
using HarmonyLib;
using RenteVo.Idol;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Compat;

/// <summary>
/// Fires a completion event when the anvil finishes a smithing craft.
/// </summary>
// Harmony seam against vanilla BlockEntityAnvil.CheckIfFinished, patched by name and installed via the optional installer below.
[HarmonyPatch(typeof(BlockEntityAnvil), "CheckIfFinished")]
public static class AnvilCheckIfFinishedPatch
{
    /// <summary>
    /// ThreadStatic keeps prefix and postfix state per thread, so concurrent CheckIfFinished calls
    /// on other threads cannot mix up their captures.
    /// </summary>
    [ThreadStatic] private static ItemStack? capturedOutput;
    [ThreadStatic] private static bool hadValidRecipe;

    /// <summary>__instance.SelectedRecipe is nulled out before exit, so capture both its output AND whether a recipe was set.</summary>
    [HarmonyPrefix]
    public static void Prefix(BlockEntityAnvil __instance, IPlayer byPlayer)
    {
        // Reset on every call so a stale capture from an earlier call that ended early never
        // fires.
        capturedOutput = null;
        hadValidRecipe = false;
        if (__instance?.Api?.World is not IServerWorldAccessor) return;
        if (byPlayer == null) return;
        SmithingRecipe? selected = __instance.SelectedRecipe;
        if (selected == null) return;
        // Cloned before the original runs, because the original clears the selected recipe during
        // completion.
        capturedOutput = selected.Output?.ResolvedItemstack?.Clone();
        // A negative id counts as no recipe, even when a SelectedRecipe object exists.
        hadValidRecipe = __instance.SelectedRecipeId >= 0;
    }

    /// <summary>Fires for successful forges; retries leave SelectedRecipeId set so we skip.</summary>
    [HarmonyPostfix]
    public static void Postfix(BlockEntityAnvil __instance, IPlayer byPlayer)
    {
        // Nothing was captured in the prefix, because of a client world, no player or no recipe.
        if (!hadValidRecipe || capturedOutput == null) return;
        // Completion clears the id to -1; any other value means the work did not match yet and
        // will be retried.
        if (__instance.SelectedRecipeId != -1) return; // retry path, not completion

        if (byPlayer is not IServerPlayer sPlayer) return;

        // Subscribers receive the cloned stack, not the recipe's resolved instance.
        OnAnvilCraftComplete?.Invoke(sPlayer, capturedOutput);
        // The state is cleared after firing. The early returns leave it set, but the next prefix
        // resets it.
        capturedOutput = null;
        hadValidRecipe = false;
    }

    /// <summary>(player, crafted output).</summary>
    public static event Action<IServerPlayer, ItemStack>? OnAnvilCraftComplete;
}

/// <summary>Knapping analog — fires only on the completion (not retry) path.</summary>
// Same seam rule as the anvil sibling above.
[HarmonyPatch(typeof(BlockEntityKnappingSurface), "CheckIfFinished")]
public static class KnappingSurfaceCheckIfFinishedPatch
{
    /// <summary>
    /// Same per-thread capture as the anvil patch.
    /// </summary>
    [ThreadStatic] private static ItemStack? capturedOutput;
    [ThreadStatic] private static bool hadValidRecipe;

    [HarmonyPrefix]
    public static void Prefix(BlockEntityKnappingSurface __instance, IPlayer byPlayer)
    {
        capturedOutput = null;
        hadValidRecipe = false;
        if (__instance?.Api?.World is not IServerWorldAccessor) return;
        if (byPlayer == null) return;
        KnappingRecipe? selected = __instance.SelectedRecipe;
        if (selected == null) return;
        capturedOutput = selected.Output?.ResolvedItemstack?.Clone();
        // Knapping has no recipe id to check, so a non-null recipe counts as valid.
        hadValidRecipe = true;
    }

    [HarmonyPostfix]
    public static void Postfix(BlockEntityKnappingSurface __instance, IPlayer byPlayer)
    {
        if (!hadValidRecipe || capturedOutput == null) return;
        // Completion is detected by the recipe being cleared; if it is still set, the craft did
        // not finish.
        if (__instance.SelectedRecipe != null) return; // retry path — recipe preserved

        if (byPlayer is not IServerPlayer sPlayer) return;

        OnKnappingCraftComplete?.Invoke(sPlayer, capturedOutput);
        capturedOutput = null;
        hadValidRecipe = false;
    }

    public static event Action<IServerPlayer, ItemStack>? OnKnappingCraftComplete;
}

/// <summary>Install/uninstall facade for the crafting-complete patches.</summary>
public static class CraftingCompleteInstaller
{
    /// <summary>
    /// A separate id so these patches can be removed without touching the other compat layers.
    /// </summary>
    private const string HarmonyId = "rentevo.craftingcomplete";
    private static Harmony? harmony;

    public static void Install()
    {
        if (harmony != null) return;
        harmony = new Harmony(HarmonyId);
        // Both patches are applied under one instance, so one Uninstall removes both.
        harmony.CreateClassProcessor(typeof(AnvilCheckIfFinishedPatch)).Patch();
        harmony.CreateClassProcessor(typeof(KnappingSurfaceCheckIfFinishedPatch)).Patch();
    }
    public static void Uninstall()
    {
        harmony?.UnpatchAll(HarmonyId);
        harmony = null;
    }
}
