// Plain stand-in for the game's dialog screen areas.
namespace Vintagestory.API.Client
{
    public enum EnumDialogArea { None, LeftTop, CenterTop, RightTop, LeftMiddle, CenterMiddle, RightMiddle, LeftBottom, CenterBottom, RightBottom }
}
