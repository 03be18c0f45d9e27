// Plain stand-in for the game's windmill rotor: wind speed, sail length and exposure it powers its network from.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent.Mechanics
{
    public class BEBehaviorWindmillRotor : BEBehaviorMPRotor
    {
        private double windSpeed;
        private int sailLength;
        private bool turbulenceExposed;
        private float powerMul = 1f;
        private WeatherSystemBase weatherSystem;
        public int SailLength => sailLength;
        public BEBehaviorWindmillRotor(BlockEntity blockentity) : base(blockentity) { }
    }
}
