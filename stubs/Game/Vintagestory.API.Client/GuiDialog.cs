// Plain stand-in for the game's dialogs: composers by name, open and close.
using System;
using System.Collections.Generic;

namespace Vintagestory.API.Client
{
    public abstract class GuiDialog
    {
        protected ICoreClientAPI capi;
        public readonly Dictionary<string, GuiComposer> Composers = new();
        public event Action OnOpened;
        public event Action OnClosed;
        protected bool opened;
        protected GuiDialog(ICoreClientAPI capi) { this.capi = capi; }
        public virtual string ToggleKeyCombinationCode => null;
        public GuiComposer SingleComposer { get => Composers.TryGetValue("single", out var c) ? c : null; set => Composers["single"] = value; }
        public virtual bool IsOpened() => opened;
        public virtual bool TryOpen()
        {
            if (opened) return true;
            opened = true;
            capi.Gui.OpenedGuis.Add(this);
            OnGuiOpened();
            OnOpened?.Invoke();
            return true;
        }
        public virtual bool TryClose()
        {
            if (!opened) return true;
            opened = false;
            capi.Gui.OpenedGuis.Remove(this);
            OnGuiClosed();
            OnClosed?.Invoke();
            return true;
        }
        public virtual bool Toggle() => opened ? TryClose() : TryOpen();
        public virtual void OnGuiOpened() { }
        public virtual void OnGuiClosed() { }
    }
}
