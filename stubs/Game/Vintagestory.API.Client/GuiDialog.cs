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
            if (!opened) capi.Gui.OpenedGuis.Add(this);
            opened = true;
            return true;
        }
        public virtual bool TryClose()
        {
            capi.Gui.OpenedGuis.Remove(this);
            opened = false;
            return true;
        }
        public virtual void Toggle() { if (opened) TryClose(); else TryOpen(); }
        public virtual void Dispose() { }
    }
}
