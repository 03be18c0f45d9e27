// Plain stand-in for the game's drop-down: its values, their names and the selected one.
namespace Vintagestory.API.Client
{
    public delegate void SelectionChangedDelegate(string code, bool selected);

    public class GuiElementDropDown : GuiElement
    {
        public readonly string[] Values, Names;
        public int SelectedIndex;
        public readonly SelectionChangedDelegate OnSelectionChanged;
        public GuiElementDropDown(ICoreClientAPI capi, string[] values, string[] names, int selectedIndex, SelectionChangedDelegate onSelectionChanged, ElementBounds bounds) : base(capi, bounds)
        {
            Values = values; Names = names; SelectedIndex = selectedIndex; OnSelectionChanged = onSelectionChanged;
        }
        public override string Text => "[dropdown] " + (SelectedIndex >= 0 && SelectedIndex < Names.Length ? Names[SelectedIndex] : "");
    }
}
