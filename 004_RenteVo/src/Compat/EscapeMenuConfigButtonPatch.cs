/*
 * Adds a mod-config button to the pause menu through two Harmony postfixes, which the installer
 * attaches by reflection to the game's internal escape-menu dialog. EscapeMenuHome's postfix
 * composes the button into its own composer under a fixed key. LoadComposer's postfix deletes that
 * key, so the button disappears whenever the dialog loads another composer. Clicking the button
 * closes the menu and toggles the config dialog on the main thread. Capi is the shared state: the
 * installer sets it, uninstall clears it, and the postfix and click handler do nothing while it is
 * null.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.Common;

namespace RenteVo.Compat;

public static class EscapeMenuConfigButtonPatch
{
    internal static ICoreClientAPI? Capi;

    private const string ComposerKey = "rentevo:escapemenu-configbtn";

    /// <summary>
    /// Vertical offset from the screen centre at which the separate button composer is placed.
    /// </summary>
    private const double ButtonOffsetY = 200;

    public static void Postfix(GuiDialog __instance)
    {
        var capi = Capi;
        if (capi == null || __instance == null) return;

        try
        {
            var bounds = ElementStdBounds.AutosizedMainDialog
                .WithAlignment(EnumDialogArea.CenterMiddle)
                .WithFixedAlignmentOffset(0, ButtonOffsetY);

            var buttonBounds = ElementBounds.Fixed(0, 0, 330, 40);

            var composer = capi.Gui.CreateCompo(ComposerKey, bounds)
                .BeginChildElements(buttonBounds)
                    .AddButton(
                        Lang.Get("rentevo:pausemenu-config", "RenteVo: Mod Config"),
                        () => OnClicked(__instance),
                        ElementBounds.Fixed(0, 0, 330, 40),
                        CairoFont.ButtonText().WithFontSize(18),
                        EnumButtonStyle.Normal,
                        "cfgbtn"
                    )
                .EndChildElements()
                .Compose(false);

            // Assigning by key replaces any button composer left from an earlier visit, so
            // reopening the home screen never stacks duplicates.
            __instance.Composers[ComposerKey] = composer;
        }
        catch (Exception e)
        {
            // A failure here only loses the button; the pause menu itself still opens.
            capi.Logger.Warning("[RenteVo] Failed to add pause-menu config button: " + e.Message);
        }
    }

    public static void LoadComposerPostfix(GuiDialog __instance)
    {
        if (__instance == null) return;
        __instance.Composers?.Remove(ComposerKey);
    }

    private static bool OnClicked(GuiDialog escapeMenu)
    {
        var capi = Capi;
        if (capi == null) return true;

        // The escape menu is closed first and the toggle is queued as a main-thread task, so the
        // config dialog is not opened from inside the button callback.
        escapeMenu.TryClose();
        capi.Event.EnqueueMainThreadTask(() =>
        {
            RenteVoModSystem.ToggleConfigDialog(capi);
        }, "rentevo-open-config-from-pause");

        return true;
    }
}

public static class EscapeMenuConfigButtonInstaller
{
    private const string HarmonyId = "rentevo.escapemenuconfigbtn";
    private static Harmony? _harmony;

    public static void Install(ICoreClientAPI capi)
    {
        // Returns early once patched, so repeated installs neither double-patch nor replace Capi.
        if (_harmony != null) return;

        EscapeMenuConfigButtonPatch.Capi = capi;

        Type? dialogType = AccessTools.TypeByName("Vintagestory.Client.NoObf.GuiDialogEscapeMenu");
        if (dialogType == null)
        {
            capi.Logger.Warning("[RenteVo] GuiDialogEscapeMenu not found; pause-menu config button disabled (hotkey + Grimoire button still work).");
            return;
        }

        var escapeMenuHome = AccessTools.Method(dialogType, "EscapeMenuHome");
        var loadComposer = AccessTools.Method(dialogType, "LoadComposer", new[] { typeof(GuiComposer) });
        // Both methods are required, because patching only one would either never add the button
        // or never remove it from other screens.
        if (escapeMenuHome == null || loadComposer == null)
        {
            capi.Logger.Warning("[RenteVo] GuiDialogEscapeMenu." +
                (escapeMenuHome == null ? "EscapeMenuHome()" : "LoadComposer()") +
                " not found; pause-menu config button disabled (hotkey + Grimoire button still work).");
            return;
        }

        var postfix       = AccessTools.Method(typeof(EscapeMenuConfigButtonPatch), nameof(EscapeMenuConfigButtonPatch.Postfix));
        var loadComposerPostfix = AccessTools.Method(typeof(EscapeMenuConfigButtonPatch), nameof(EscapeMenuConfigButtonPatch.LoadComposerPostfix));

        _harmony = new Harmony(HarmonyId);
        _harmony.Patch(escapeMenuHome,     postfix: new HarmonyMethod(postfix));
        _harmony.Patch(loadComposer,       postfix: new HarmonyMethod(loadComposerPostfix));
    }

    public static void Uninstall()
    {
        _harmony?.UnpatchAll(HarmonyId);
        _harmony = null;
        EscapeMenuConfigButtonPatch.Capi = null;
    }
}
