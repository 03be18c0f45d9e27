// Plain stand-in for the game's slider: holds its value; TriggerOnlyOnMouseUp/drag become SetValue.
using System;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public class GuiElementSlider : GuiElement
    {
        readonly ActionConsumable<int> onNewSliderValue;
        int current, min, max = 100, step = 1;
        public bool ShowTextWhenResting;
        public Func<int, string> OnSliderRestingText;
        public GuiElementSlider(ICoreClientAPI capi, ActionConsumable<int> onNewSliderValue, ElementBounds bounds) : base(capi, bounds) { this.onNewSliderValue = onNewSliderValue; }
        public void SetValues(int currentValue, int minValue, int maxValue, int step, string unit = "") { current = currentValue; min = minValue; max = maxValue; this.step = step; }
        public int GetValue() => current;
        /// <summary>Moves the slider as a player's drag would and tells the handler.</summary>
        public void SetValue(int value) { current = Math.Clamp(value, min, max); onNewSliderValue?.Invoke(current); }
        public override string Text => "[slider] " + (OnSliderRestingText?.Invoke(current) ?? current.ToString());
    }
}
