// Plain stand-in for the game's GUI composer: it records each element's text (title, labels, buttons,
// slider values) in order, so the host's `gui` line can print them. Nothing is drawn.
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
        public GuiComposer(string dialogName) { DialogName = dialogName; }
        public GuiComposer AddShadedDialogBG(ElementBounds bounds, bool withTitleBar = true) => this;
        public GuiComposer AddDialogTitleBar(string text, Action onClose = null) { Texts.Add(() => "[title] " + text); return this; }
        public GuiComposer BeginChildElements(ElementBounds bounds = null) => this;
        public GuiComposer EndChildElements() => this;
        public GuiComposer AddStaticText(string text, CairoFont font, ElementBounds bounds, string key = null) { Texts.Add(() => text); return this; }
        public GuiComposer AddInteractiveElement(GuiElement element, string key = null) { Elements.Add(element); Texts.Add(() => element.Text); return this; }
        public GuiComposer AddSmallButton(string text, ActionConsumable onClick, ElementBounds bounds)
        {
            Texts.Add(() => "[button] " + text); Buttons[text] = onClick; return this;
        }
        public GuiComposer Compose(bool readFromStoredValues = true) => this;
        public IEnumerable<string> AllTexts() => Texts.Select(t => t());
    }
}
