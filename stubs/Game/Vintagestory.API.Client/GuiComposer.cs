// Plain stand-in for the game's GUI composer: it records each element (static or interactive) by key
// with its text, so the host's `gui` line can print them.
using System.Collections.Generic;

namespace Vintagestory.API.Client
{
    public class GuiComposer
    {
        public string DialogName;
        public ElementBounds Bounds;
        public bool Composed;
        Dictionary<string, GuiElement> staticElements = new();
        Dictionary<string, GuiElement> interactiveElements = new();
        public GuiComposer(string dialogName, ElementBounds bounds) { DialogName = dialogName; Bounds = bounds; }

        GuiComposer Add(Dictionary<string, GuiElement> to, GuiElement e, string key)
        {
            to[key ?? "element-" + (staticElements.Count + interactiveElements.Count)] = e;
            return this;
        }
        public GuiComposer AddStaticText(string text, CairoFont font, ElementBounds bounds, string key = null) => Add(staticElements, new GuiElementStaticText(text, font, bounds), key);
        public GuiComposer AddDynamicText(string text, CairoFont font, ElementBounds bounds, string key = null) => Add(interactiveElements, new GuiElementDynamicText(text, font, bounds), key);
        public GuiComposer AddRichtext(string vtmlCode, CairoFont baseFont, ElementBounds bounds, string key = null) => Add(interactiveElements, new GuiElementRichtext(vtmlCode, baseFont, bounds), key);
        public GuiComposer AddHoverText(string text, CairoFont font, int width, ElementBounds bounds, string key = null) => Add(interactiveElements, new GuiElementHoverText(text, font, bounds), key);
        public GuiElement GetElement(string key) => interactiveElements.TryGetValue(key, out var e) || staticElements.TryGetValue(key, out e) ? e : null;
        public GuiElementDynamicText GetDynamicText(string key) => GetElement(key) as GuiElementDynamicText;
        public GuiElementRichtext GetRichtext(string key) => GetElement(key) as GuiElementRichtext;
        public GuiElementHoverText GetHoverText(string key) => GetElement(key) as GuiElementHoverText;
        public GuiComposer Compose(bool focusFirstElement = true) { Composed = true; return this; }
        public void ReCompose() => Composed = true;
        /// <summary>The stand-in's record: every element's key and text, static ones first.</summary>
        public IEnumerable<KeyValuePair<string, GuiElement>> AllElements() { foreach (var e in staticElements) yield return e; foreach (var e in interactiveElements) yield return e; }
    }
}
