// Plain stand-in for the game's liquid container interface (what a collectible that holds liquids offers).
namespace Vintagestory.GameContent
{
    public interface ILiquidInterface { }
}
