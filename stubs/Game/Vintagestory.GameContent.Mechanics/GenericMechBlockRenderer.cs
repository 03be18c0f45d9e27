// Plain stand-in for the game's mechanical power rendering: one of the device renderers.
namespace Vintagestory.GameContent.Mechanics
{
    public class GenericMechBlockRenderer : MechBlockRenderer { }
}
