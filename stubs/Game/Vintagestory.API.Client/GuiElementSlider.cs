// Plain stand-in for the game's slider: holds its value and shows its resting text.
using System;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public class GuiElementSlider : GuiElement
    {
        readonly ActionConsumable<int> onNewSliderValue;
        int current;
        public bool ShowTextWhenResting;
        public Func<int, string> OnSliderRestingText;
        public Func<int, string> OnSliderTooltip;
        public GuiElementSlider(ICoreClientAPI capi, ActionConsumable<int> onNewSliderValue, ElementBounds bounds) : base(capi, bounds) { this.onNewSliderValue = onNewSliderValue; }
        /// <summary>
        /// Only the current value is kept; min, max, step and unit are ignored, while the game's
        /// slider stores them.
        /// </summary>
        public void SetValues(int currentValue, int minValue, int maxValue, int step, string unit = "") => current = currentValue;
        public override string Text => "[slider] " + (OnSliderRestingText?.Invoke(current) ?? (ShowTextWhenResting ? OnSliderTooltip?.Invoke(current) : null) ?? current.ToString());
    }
}
