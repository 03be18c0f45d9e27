// Plain stand-in for the game's mechanical power rotor (a power source driving its network).
using Vintagestory.API.Common;

namespace Vintagestory.GameContent.Mechanics
{
    public class BEBehaviorMPRotor : BEBehaviorMPBase
    {
        protected double capableSpeed;
        public BEBehaviorMPRotor(BlockEntity blockentity) : base(blockentity) { }
    }
}
