// Plain stand-in for the game's mechanical power rendering: the renderers, one per device kind.
using System.Collections.Generic;

namespace Vintagestory.GameContent.Mechanics
{
    public class MechNetworkRenderer
    {
        protected List<MechBlockRenderer> MechBlockRenderer = new List<MechBlockRenderer>();
    }
}
