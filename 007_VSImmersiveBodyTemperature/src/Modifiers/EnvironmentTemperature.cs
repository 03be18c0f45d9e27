/*
 * Works out the air temperature around the entity and stores it in the shared parameters, where
 * the sun, clothing and hydration modifiers read its transition. Comfort rooms use the hardiness
 * comfort temperature, open air uses the local climate, and water uses a seasonal average that
 * ignores the time of day.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
namespace VS_ImmersiveBodyTemperature.Modifiers
{
    public class EnvironmentTemperature(Entity entity, BodyTemperatureParameters options,
        ICachingBlockAccessor blockAccessor)
        : TemperatureModifier(entity, options)
    {
        private readonly ICachingBlockAccessor _blockAccessor = blockAccessor;

        protected override ushort Interval => 1;
        protected override string Name => "modifier-environment";

        protected override void InternalCalculate()
        {
            var season = GetSeasonalAverageTemperature();
            float currentTemp;
            if (Options.RoomType.GrantsComfort())
            {
                currentTemp = GetRoomTemperature();
            }
            else
            {
                currentTemp = GetEnvironmentTemperature();
            }


            if (Entity.Swimming)
            {
                Temperature = GameMath.Clamp(season, 4, 100);
            }
            else if (Entity.FeetInLiquid)
            {
                // Feet in liquid take the midpoint of air and water; for example, air 20 and
                // season 10 give 15.
                Temperature = (currentTemp + season) * 0.5f;
            }
            else
            {
                Temperature = currentTemp;
            }

            Options.EnvironmentTemperature.Value = Temperature;
        }

        private float GetRoomTemperature()
        {
            return Options.Hardiness.ComfortTemperature;
        }

        private float GetEnvironmentTemperature()
        {
            return Entity.GetClimateCondition(_blockAccessor)?.Temperature ??
                   Options.Hardiness.ComfortTemperature;
        }

        /// <summary>
        /// Reads the climate for today's date, subtracts 0.67 per block above sea level, then
        /// scales by 0.67 and keeps the result within 4 to 100; for example, 25 at six blocks up
        /// gives (25 - 4.02) * 0.67 ≈ 14.06.
        /// </summary>
        private float GetSeasonalAverageTemperature()
        {
            var climate = _blockAccessor.GetClimateAt(
                Entity.Pos.AsBlockPos,
                EnumGetClimateMode.ForSuppliedDate_TemperatureRainfallOnly,
                Entity.World.Calendar.TotalDays);
            var temperatureAtBlockPos = climate?.Temperature ?? 20;
            var heightAboveSeaLevel =
                (float)GameMath.Max(Entity.Pos.Y - Climate.Sealevel, 0);
            return Math.Clamp((temperatureAtBlockPos - heightAboveSeaLevel * 0.67f) * 0.67f, 4, 100);
        }
    }
}
