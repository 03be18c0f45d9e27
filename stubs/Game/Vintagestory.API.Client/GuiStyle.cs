// Plain stand-in for the game's GUI style constants.
namespace Vintagestory.API.Client
{
    public static class GuiStyle
    {
        public static double TitleBarHeight = 31;
        public static double ElementToDialogPadding = 20;
        public static double DialogToScreenPadding = 10;
        public static double[] ActiveButtonTextColor = { 1, 1, 1, 1 };
    }
}
