// Plain stand-in for the game's scrollbar: its visible and total heights and its position.
using System;

namespace Vintagestory.API.Client
{
    public class GuiElementScrollbar : GuiElement
    {
        public readonly Action<float> OnNewScrollbarValue;
        public float VisibleHeight, TotalHeight, CurrentYPosition;
        public bool mouseDownOnScrollbarHandle;
        public int mouseDownStartY;
        public GuiElementScrollbar(ICoreClientAPI capi, Action<float> onNewScrollbarValue, ElementBounds bounds) : base(capi, bounds) { OnNewScrollbarValue = onNewScrollbarValue; }
        public void SetHeights(float visibleHeight, float totalHeight) { VisibleHeight = visibleHeight; TotalHeight = totalHeight; }
    }
}
