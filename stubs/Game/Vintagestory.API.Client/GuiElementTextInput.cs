// Plain stand-in for the game's text input: holds its text and tells its listener when it changes.
using System;

namespace Vintagestory.API.Client
{
    public class GuiElementTextInput : GuiElement
    {
        readonly Action<string> onTextChanged;
        string text = "";
        public int TabIndex;
        public string PlaceHolderText;
        public void SetPlaceHolderText(string text) => PlaceHolderText = text;
        public GuiElementTextInput(ICoreClientAPI capi, ElementBounds bounds, Action<string> onTextChanged) : base(capi, bounds) { this.onTextChanged = onTextChanged; }
        public string GetText() => text;
        public void SetValue(string value) { text = value ?? ""; onTextChanged?.Invoke(text); }
        public override string Text => "[input] " + text;
    }
}
