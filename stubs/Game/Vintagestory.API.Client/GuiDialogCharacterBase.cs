// Plain stand-in for the game's character dialog: on opening it lets other systems compose their
// extra composers (e.g. "playerstats").
using System;

namespace Vintagestory.API.Client
{
    public class GuiDialogCharacterBase : GuiDialog
    {
        public event Action ComposeExtraGuis;
        public GuiDialogCharacterBase(ICoreClientAPI capi) : base(capi) { }
        public override string ToggleKeyCombinationCode => "characterdialog";
        public override void OnGuiOpened() => ComposeExtraGuis?.Invoke();
    }
}
