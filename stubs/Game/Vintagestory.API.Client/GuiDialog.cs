// Plain stand-in for the game's dialogs: opening one lists it in the client's open dialogs, where the
// host's `gui` line reads the texts its composers recorded.
using System;
using System.Collections.Generic;

namespace Vintagestory.API.Client
{
    public abstract class GuiDialog : IDisposable
    {
        protected ICoreClientAPI capi;
        bool opened;
        protected GuiDialog(ICoreClientAPI capi) { this.capi = capi; }
        public virtual string ToggleKeyCombinationCode => null;
        public GuiComposer SingleComposer { get; set; }
        /// <summary>Further composers by name, beside the single one.</summary>
        public readonly Dictionary<string, GuiComposer> Composers = new Dictionary<string, GuiComposer>();
        public event Action OnOpened;
        public event Action OnClosed;
        public bool IsOpened() => opened;
        public virtual bool TryOpen()
        {
            if (!opened) capi.Gui.OpenedGuis.Add(this);
            bool wasOpened = opened;
            opened = true;
            if (!wasOpened) { OnGuiOpened(); OnOpened?.Invoke(); }
            return true;
        }
        public virtual bool TryClose()
        {
            capi.Gui.OpenedGuis.Remove(this);
            if (opened) { opened = false; OnGuiClosed(); OnClosed?.Invoke(); }
            return true;
        }
        public virtual void Toggle() { if (opened) TryClose(); else TryOpen(); }
        public virtual void OnGuiOpened() { }
        public virtual void OnGuiClosed() { }
        public virtual void Dispose() { }
        public virtual bool CaptureAllInputs() => true;
        public virtual double DrawOrder => 0.1;
        public virtual bool PrefersUngrabbedMouse => false;
        public virtual EnumDialogType DialogType => EnumDialogType.Dialog;
        public virtual bool DisableMouseGrab => false;
        /// <summary>
        /// The base does nothing here, while the game's base dialog renders each of its composers
        /// every frame.
        /// </summary>
        public virtual void OnRenderGUI(float deltaTime) { }
        public virtual void OnMouseUp(MouseEvent args) { }
    }
}
