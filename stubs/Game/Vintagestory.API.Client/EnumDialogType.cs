// Plain stand-in for the game's dialog kinds.
namespace Vintagestory.API.Client
{
    public enum EnumDialogType { Dialog, HUD }
}
