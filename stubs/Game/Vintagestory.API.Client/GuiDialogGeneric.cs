// Plain stand-in for the game's generic dialog: a dialog with a title.
namespace Vintagestory.API.Client
{
    public abstract class GuiDialogGeneric : GuiDialog
    {
        public string DialogTitle;
        protected GuiDialogGeneric(string dialogTitle, ICoreClientAPI capi) : base(capi) { DialogTitle = dialogTitle; }
    }
}
