// Plain stand-in for the game's pause (escape) menu: opening it composes its home screen (one
// "Return to game" button); other screens would be loaded through LoadComposer.
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Config;

namespace Vintagestory.Client.NoObf
{
    public class GuiDialogEscapeMenu : GuiDialog
    {
        public GuiDialogEscapeMenu(ICoreClientAPI capi) : base(capi) { }
        public override string ToggleKeyCombinationCode => "escapemenudialog";
        public override void OnGuiOpened() => EscapeMenuHome();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EscapeMenuHome() => LoadComposer(capi.Gui.CreateCompo("escapemenu", ElementStdBounds.AutosizedMainDialog)
            .AddButton(Lang.Get("Return to game"), () => TryClose(), ElementBounds.Fixed(0, 0, 330, 40), CairoFont.ButtonText()).Compose());

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadComposer(GuiComposer composer) => SingleComposer = composer;
    }
}
