// Plain stand-in for the game's GUI dialogs: opening adds the dialog to the open list, closing removes it.
namespace Vintagestory.API.Client
{
    public abstract class GuiDialog
    {
        protected ICoreClientAPI capi;
        public GuiComposer SingleComposer { get; set; }
        protected GuiDialog(ICoreClientAPI capi) { this.capi = capi; }
        public bool IsOpened() => capi.Gui.OpenedGuis.Contains(this);
        public virtual bool TryOpen()
        {
            if (IsOpened()) return false;
            capi.Gui.OpenedGuis.Add(this);
            OnGuiOpened();
            return true;
        }
        public virtual bool TryClose()
        {
            if (!capi.Gui.OpenedGuis.Remove(this)) return false;
            OnGuiClosed();
            return true;
        }
        public virtual void OnGuiOpened() { }
        public virtual void OnGuiClosed() { }
        public virtual bool CaptureAllInputs() => true;
    }
}
