// Plain stand-in for the game's ignition answers.
namespace Vintagestory.GameContent
{
    public enum EnumIgniteState { NotIgnitable, NotIgnitablePreventDefault, Ignitable, IgniteNow }
}
