// Plain stand-in for the game's on/off switch.
using System;

namespace Vintagestory.API.Client
{
    public class GuiElementSwitch : GuiElement
    {
        public readonly Action<bool> OnToggled;
        public bool On;
        public GuiElementSwitch(ICoreClientAPI capi, Action<bool> onToggled, ElementBounds bounds) : base(capi, bounds) { OnToggled = onToggled; }
        public override string Text => On ? "[on]" : "[off]";
    }
}
