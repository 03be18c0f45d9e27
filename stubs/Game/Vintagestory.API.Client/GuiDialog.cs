// Plain stand-in for the game's dialogs: opening one lists it in the client's open dialogs, where the
// host's `gui` line reads the texts its composer recorded.
using System;

namespace Vintagestory.API.Client
{
    public abstract class GuiDialog : IDisposable
    {
        protected ICoreClientAPI capi;
        bool opened;
        protected GuiDialog(ICoreClientAPI capi) { this.capi = capi; }
        public virtual string ToggleKeyCombinationCode => null;
        public GuiComposer SingleComposer { get; set; }
        public bool IsOpened() => opened;
        public virtual bool TryOpen()
        {
            if (opened) return true;
            capi.Gui.OpenedGuis.Add(this);
            opened = true;
            OnGuiOpened();
            return true;
        }
        public virtual bool TryClose()
        {
            if (!opened) return true;
            capi.Gui.OpenedGuis.Remove(this);
            opened = false;
            OnGuiClosed();
            return true;
        }
        public virtual void Toggle() { if (opened) TryClose(); else TryOpen(); }
        public virtual void Dispose() { }
        public virtual void OnGuiOpened() { }
        public virtual void OnGuiClosed() { }
        public virtual bool CaptureAllInputs() => true;
        public virtual double DrawOrder => 0.1;
        public virtual bool PrefersUngrabbedMouse => false;
        public virtual void OnMouseUp(MouseEvent args) { }
        public virtual void OnRenderGUI(float deltaTime) { }
    }
}
