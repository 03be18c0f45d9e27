/*
 * Applies the trait entry of the entity's warmthBonus stat as a temperature offset when the player
 * model library is present; a config setting can switch it off in comfort rooms.
 */
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
namespace VS_ImmersiveBodyTemperature.Modifiers;

public class SpeciesModifier(Entity entity, BodyTemperatureParameters options)
    : TemperatureModifier(entity, options)
{
    protected override ushort Interval => 1;
    protected override string Name => "modifier-species";

    protected override void InternalCalculate()
    {
        if (!ImmersiveBodyTemperatureSystem.IsPlayerModelLibEnabled ||
            ModConfigServer.Instance.IgnoreSpeciesInRooms &&
            Options.RoomType.GrantsComfort())
        {
            Temperature = 0;

            return;
        }

        // 1. Resolve warmthBonus EntityFloatStat
        Entity.Stats.ToDictionary().TryGetValue("warmthBonus", out var warmthStat);

        // 2. Resolve trait EntityStat<float> stat
        EntityStat<float>? traitStat = null;
        // A missing warmthBonus stat or a missing trait entry leaves traitStat null, so the result
        // falls back to 0.
        warmthStat?.ValuesByKey.TryGetValue("trait", out traitStat);

        // 3. Apply warmth modifier
        Temperature = traitStat != null ? traitStat.Value : 0;
    }
}
