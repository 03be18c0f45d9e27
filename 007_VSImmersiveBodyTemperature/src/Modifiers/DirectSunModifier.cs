/*
 * Computes the extra warmth a body gains from direct sunlight, scaled by sky light, time of day,
 * cloud cover and the environment's heat transition, plus a sunburn term for missing clothing. It
 * reads shade, room type, clothing and environment state from the shared parameters and
 * recalculates every second.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Math = System.Math;
namespace VS_ImmersiveBodyTemperature.Modifiers;

public class DirectSunModifier(Entity entity, BodyTemperatureParameters options, ICachingBlockAccessor blockAccessor)
    : TemperatureModifier(entity, options)
{
    private readonly ICachingBlockAccessor _blockAccessor = blockAccessor;

    protected override ushort Interval => 1;
    protected override string Name => "direct-sun";

    protected override void InternalCalculate()
    {
        // Shade or the vanilla-cold setting removes all sun heat before any lookup runs.
        if (Options.HasShade || ModConfigServer.Instance.VanillaCold)
        {
            Temperature = 0;

            return;
        }

        // Takes the sunlight level minus 17 and keeps it within 0 to 5; for example, level 20
        // gives 3, and with no world the fallback 10 gives 0.
        var light = GameMath.Clamp((Entity.World?.BlockAccessor.GetLightLevel(Entity.SidedPos.AsBlockPos,
                                        EnumLightLevelType.TimeOfDaySunLight) ??
                                    10) -
                                   17, 0, 5);
        var positionFactor = CalculateSunPositionFactor();
        var rainCloudOverlay = 1 -
                               (Entity.GetClimateCondition(_blockAccessor)?.RainCloudOverlay) ??
                               0;
        // The transition is floored at 0.5, so sun heat never drops below half strength when the
        // transition is low or negative.
        var transition = Math.Max(Options.EnvironmentTemperature.GetTemperatureTransition(), 0.5f);
        var temperatureTransition = transition * positionFactor * rainCloudOverlay;
        var temp = light * 2 * temperatureTransition;

        // Because of that floor, this halving applies only when the transition is above 0.5.
        if (Options.Clothing.HatGivesSunProtection && transition > 0.5f)
        {
            temp *= 0.5f;
        }

        temp += CalculateSunburn(temperatureTransition);

        if (Options.RoomType == RoomType.Shadehouse)
        {
            temp *= 0.5f;
        }

        Temperature = temp;
    }

    private float CalculateSunburn(float temperatureTransition)
    {
        return Options.Clothing.MissingImportantClothArticles * 2 *
               temperatureTransition;
    }

    private float CalculateSunPositionFactor()
    {
        if (Entity.World?.Calendar == null)
        {
            return 1;
        }

        // Calculates sun temperature modifier via position in sky, with 12:00 is warmest and 00:00 coldest
        return GameMath.Clamp(
            (float)((Math.Cos((Entity.World.Calendar.HourOfDay / 24.0) * 2.0 * GameMath.PI - GameMath.PI) + 1.0) /
                    2.0), 0, 1);
    }
}
