// Plain stand-in for the game's GUI composer: it records each element's text (title, labels, buttons,
// slider values) in order, so the host's `gui` line can print them. Nothing is drawn. Elements added
// with a key are kept by key (static texts apart from interactive elements).
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public class GuiComposer
    {
        public readonly string DialogName;
        /// <summary>Each element's text, read when printed, in the order composed.</summary>
        public readonly List<Func<string>> Texts = new List<Func<string>>();
        public readonly List<GuiElement> Elements = new List<GuiElement>();
        public readonly Dictionary<string, ActionConsumable> Buttons = new Dictionary<string, ActionConsumable>();
        public bool Composed;
        readonly Dictionary<string, GuiElement> staticElements = new Dictionary<string, GuiElement>();
        readonly Dictionary<string, GuiElement> interactiveElements = new Dictionary<string, GuiElement>();
        public GuiComposer(string dialogName) { DialogName = dialogName; }
        /// <summary>
        /// Background, inset, image, child and clip calls here only return the composer and add no
        /// element, while the game's composer adds an element for each.
        /// </summary>
        public GuiComposer AddShadedDialogBG(ElementBounds bounds, bool withTitleBar = true) => this;
        public GuiComposer AddDialogTitleBar(string text, Action onClose = null) { Texts.Add(() => "[title] " + text); return this; }
        public GuiComposer BeginChildElements(ElementBounds bounds = null) => this;
        public GuiComposer EndChildElements() => this;
        public GuiComposer AddStaticText(string text, CairoFont font, ElementBounds bounds, string key = null)
        {
            var e = new GuiElementStaticText(null, text, font, bounds);
            staticElements[key ?? "static-" + staticElements.Count] = e;
            Texts.Add(() => e.Text); return this;
        }
        public GuiComposer AddInteractiveElement(GuiElement element, string key = null)
        {
            if (key != null) interactiveElements[key] = element;
            if (element is GuiElementTextButton button) Buttons[key ?? button.Label] = button.OnClick;
            Elements.Add(element); Texts.Add(() => element.Text); return this;
        }
        public GuiComposer AddDynamicText(string text, CairoFont font, ElementBounds bounds, string key = null) => AddInteractiveElement(new GuiElementDynamicText(null, text, font, bounds), key);
        public GuiComposer AddRichtext(string vtmlCode, CairoFont baseFont, ElementBounds bounds, string key = null) => AddInteractiveElement(new GuiElementRichtext(null, vtmlCode, baseFont, bounds), key);
        public GuiComposer AddHoverText(string text, CairoFont font, int width, ElementBounds bounds, string key = null) => AddInteractiveElement(new GuiElementHoverText(null, text, font, width, bounds), key);
        public GuiComposer AddStatbar(ElementBounds bounds, double[] color, string key = null) => AddInteractiveElement(new GuiElementStatbar(null, bounds, color), key);
        public GuiComposer AddInvStatbar(ElementBounds bounds, double[] color, string key = null) => AddStatbar(bounds, color, key);
        public GuiElementStatbar GetStatbar(string key) => GetElement(key) as GuiElementStatbar;
        public GuiComposer AddStaticElement(GuiElement element, string key = null) { staticElements[key ?? "static-" + staticElements.Count] = element; return this; }
        public GuiComposer AddInset(ElementBounds bounds, int depth = 4) => this;
        public GuiComposer AddItemSlotGrid(IInventory inventory, Action<object> sendPacket, int columns, int[] selectiveSlots, ElementBounds bounds, string key = null) =>
            AddInteractiveElement(new GuiElementItemSlotGrid(null, bounds) { Inventory = inventory, Slots = selectiveSlots, SendPacket = sendPacket }, key);
        public GuiComposer AddDynamicCustomDraw(ElementBounds bounds, DrawDelegateWithBounds onDraw, string key = null) => AddInteractiveElement(new GuiElementCustomDraw(null, bounds) { OnDraw = onDraw }, key);
        public GuiElement GetElement(string key) => interactiveElements.GetValueOrDefault(key);
        public GuiElementDynamicText GetDynamicText(string key) => interactiveElements.GetValueOrDefault(key) as GuiElementDynamicText;
        public GuiElementRichtext GetRichtext(string key) => interactiveElements.GetValueOrDefault(key) as GuiElementRichtext;
        public GuiElementHoverText GetHoverText(string key) => interactiveElements.GetValueOrDefault(key) as GuiElementHoverText;
        /// <summary>
        /// Compose only sets the flag and runs each custom draw delegate once onto a throwaway
        /// surface, while the game's composer draws all its elements.
        /// </summary>
        public GuiComposer Compose(bool readFromStoredValues = true) { Composed = true; foreach (var el in Elements) (el as GuiElementCustomDraw)?.Redraw(); return this; }
        public void ReCompose() => Composed = true;
        public GuiComposer AddShadedDialogBG(ElementBounds bounds, bool withTitleBar, double strokeWidth, float alpha) => this;
        public GuiComposer AddImage(ElementBounds bounds, AssetLocation imageAsset) => this;
        public GuiComposer BeginClip(ElementBounds clipBounds) => this;
        public GuiComposer EndClip() => this;
        /// <summary>
        /// The scrollbar is kept by key only, not in Elements or Texts, so nothing about it is
        /// printed, unlike the game's composer, which adds it as an element.
        /// </summary>
        public GuiComposer AddVerticalScrollbar(Action<float> onNewScrollbarValue, ElementBounds bounds, string key = null) { var el = new GuiElementScrollbar(null, onNewScrollbarValue, bounds); if (key != null) interactiveElements[key] = el; return this; }
        public GuiComposer AddTextInput(ElementBounds bounds, Action<string> onTextChanged, CairoFont font = null, string key = null) => AddInteractiveElement(new GuiElementTextInput(null, bounds, onTextChanged) { TabIndex = Elements.Count }, key);
        public GuiComposer AddSwitch(Action<bool> onToggle, ElementBounds bounds, string key = null, double size = 30, double padding = 4) => AddInteractiveElement(new GuiElementSwitch(null, onToggle, bounds), key);
        public GuiComposer AddSlider(ActionConsumable<int> onNewSliderValue, ElementBounds bounds, string key = null) => AddInteractiveElement(new GuiElementSlider(null, onNewSliderValue, bounds), key);
        public GuiComposer AddDropDown(string[] values, string[] names, int selectedIndex, SelectionChangedDelegate onSelectionChanged, ElementBounds bounds, string key = null) => AddInteractiveElement(new GuiElementDropDown(null, values, names, selectedIndex, onSelectionChanged, bounds), key);
        public GuiComposer AddButton(string text, ActionConsumable onClick, ElementBounds bounds, CairoFont buttonFont, EnumButtonStyle style = EnumButtonStyle.Normal, string key = null) => AddSmallButton(text, onClick, bounds, style, key);
        public GuiComposer AddSmallButton(string text, ActionConsumable onClick, ElementBounds bounds, EnumButtonStyle style = EnumButtonStyle.Normal, string key = null)
        {
            // No button element is made, so GetElement with the button's key gives null here,
            // while the game's composer keeps the button under that key.
            Texts.Add(() => "[button] " + text); Buttons[key ?? text] = onClick; Buttons.TryAdd(text, onClick); return this;
        }
        public void FocusElement(int tabIndex) { }
        public GuiElementScrollbar GetScrollbar(string key) => GetElement(key) as GuiElementScrollbar;
        public GuiElementTextInput GetTextInput(string key) => GetElement(key) as GuiElementTextInput;
        public GuiElementSwitch GetSwitch(string key) => GetElement(key) as GuiElementSwitch;
        public GuiElementSlider GetSlider(string key) => GetElement(key) as GuiElementSlider;
        public IEnumerable<string> AllTexts() => Texts.Select(t => t());
    }
}
