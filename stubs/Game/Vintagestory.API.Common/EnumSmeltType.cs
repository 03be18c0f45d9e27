// Plain stand-in for the game's kinds of smelting a combustible's product needs.
namespace Vintagestory.API.Common
{
    public enum EnumSmeltType { Smelt, Bake, Fire, Cook, Convert }
}
