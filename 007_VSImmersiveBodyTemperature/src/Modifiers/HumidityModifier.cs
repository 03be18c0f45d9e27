/*
 * Contributes no temperature change; every three seconds it sets zero.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
namespace VS_ImmersiveBodyTemperature.Modifiers
{
    public class HumidityModifier : TemperatureModifier
    {
        private readonly IServerPlayer _player;

        public HumidityModifier(Entity entity,
            BodyTemperatureParameters options) : base(entity, options)
        {
            // Keeps the entity's player only when the entity is an EntityPlayer whose player is a
            // server player; otherwise the field is null.
            var player = (entity as EntityPlayer)?.Player;
            _player = player as IServerPlayer;
        }

        protected override ushort Interval => 3;
        protected override string Name => "modifier-humidity";

        protected override void InternalCalculate()
        {
            Temperature =
                0;
        }
    }
}
