// Plain stand-in for the game's GUI composer: records each element (and its text) under its key so the
// host's `gui` line can print what a dialog composed.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public class GuiComposer
    {
        public string DialogName;
        public ElementBounds Bounds;
        public readonly List<string> Texts = new List<string>();
        readonly Dictionary<string, GuiElement> elements = new Dictionary<string, GuiElement>();
        public GuiComposer(string dialogName, ElementBounds bounds) { DialogName = dialogName; Bounds = bounds; }
        GuiComposer Add(GuiElement el, string key = null) { elements[key ?? "element-" + elements.Count] = el; return this; }
        public GuiComposer AddShadedDialogBG(ElementBounds bounds) => this;
        public GuiComposer AddInset(ElementBounds bounds, int depth = 4) => this;
        public GuiComposer AddDialogTitleBar(string text, Action onClose = null) { Texts.Add(text); return this; }
        public GuiComposer AddDynamicText(string text, CairoFont font, ElementBounds bounds, string key = null) => Add(new GuiElementDynamicText { Text = text, Bounds = bounds }, key);
        public GuiComposer AddItemSlotGrid(IInventory inventory, Action<object> sendPacket, int columns, int[] selectiveSlots, ElementBounds bounds, string key = null) =>
            Add(new GuiElementItemSlotGrid { Inventory = inventory, Slots = selectiveSlots, Bounds = bounds, SendPacket = sendPacket }, key);
        public GuiComposer AddDynamicCustomDraw(ElementBounds bounds, DrawDelegateWithBounds onDraw, string key = null) => Add(new GuiElementCustomDraw { OnDraw = onDraw, Bounds = bounds }, key);
        public GuiComposer Compose() { foreach (var el in elements.Values) (el as GuiElementCustomDraw)?.Redraw(); return this; }
        public GuiElement GetElement(string key) => elements.TryGetValue(key, out var el) ? el : null;
        public GuiElementDynamicText GetDynamicText(string key) => GetElement(key) as GuiElementDynamicText;
        public IEnumerable<KeyValuePair<string, GuiElement>> Elements => elements;
    }
}
