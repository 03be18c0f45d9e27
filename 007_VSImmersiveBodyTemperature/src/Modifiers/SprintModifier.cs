/*
 * Builds up heat while the entity sprints and sheds it at half that rate otherwise, with a ceiling
 * of 5 degrees.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
namespace VS_ImmersiveBodyTemperature.Modifiers
{
    public class SprintModifier : TemperatureModifier
    {
        private float _sprinterCounter;
        private readonly EntityAgent _entityAgent;
        public SprintModifier(Entity entity, BodyTemperatureParameters options) : base(entity, options)
        {
            _entityAgent =  entity as EntityAgent;
        }

        protected override ushort Interval => 1;
        protected override string Name => "modifier-sprint";

        protected override void InternalCalculate()
        {
            if (_entityAgent == null)
            {
                return;
            }
            // Runs about once per second, so from the cap of 10 it takes 20 runs without sprinting
            // to return to zero; an entity that is not an agent stays at 0.
            _sprinterCounter = _entityAgent.Controls?.Sprint == true ? GameMath.Clamp(_sprinterCounter + 1, 0, 10) : GameMath.Clamp(_sprinterCounter - 0.5f, 0, 10);
            var temperature = _sprinterCounter / 2; // +5 deg after 10 seconds
            Temperature = temperature;
        }
    }
}
