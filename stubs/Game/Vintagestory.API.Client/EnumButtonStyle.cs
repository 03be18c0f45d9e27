// Plain stand-in for the game's button styles.
namespace Vintagestory.API.Client
{
    public enum EnumButtonStyle { None, MainMenu, Normal, Small }
}
