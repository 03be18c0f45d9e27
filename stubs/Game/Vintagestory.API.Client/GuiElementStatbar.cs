// Plain stand-in for the game's GUI status bar: keeps its value and range for the host's `gui` line.
namespace Vintagestory.API.Client
{
    public class GuiElementStatbar : GuiElement
    {
        public float Value, Min, Max = 1, LineInterval = 10;
        public double[] Color;
        public GuiElementStatbar(ICoreClientAPI capi, ElementBounds bounds, double[] color) : base(capi, bounds) { Color = color; }
        public override string Text => $"[bar] {Value:0.##}/{Max:0.##}";
        public void SetValues(float value, float min, float max) { Value = value; Min = min; Max = max; }
        public void SetLineInterval(float value) => LineInterval = value;
    }
}
