// Plain stand-in for the game's mechanical power rotors (wind and water driven devices).
using Vintagestory.API.Common;

namespace Vintagestory.GameContent.Mechanics
{
    public class BEBehaviorMPRotor : BEBehaviorMPBase
    {
        protected double capableSpeed;
        public BEBehaviorMPRotor(BlockEntity blockentity) : base(blockentity) { }
    }
}
