using System.Collections.Generic;
using Newtonsoft.Json;

namespace VS_ImmersiveBodyTemperature
{
    /// <summary>
    /// Server-side mod configuration.
    /// </summary>
    public class ModConfigServer
    {
        /// <summary>
        /// Disable GameMath.SmoothStep normalization of windchill effect. Provides a harsher body temperature penalty when wind is excessive.
        /// </summary>
        /// <remarks>DISABLE WITH CAUTION IN-GAME</remarks>
        public bool HarshWindchill { get; set; }

        /// <summary>
        /// Emulate vanilla body temperature, no speed penalty, no personalised body temperature, and no changing of health during the transition between hot and cold, very slow ambient temperature affect on player temperature.
        /// </summary>
        public bool VanillaCold { get; set; }

        /// <summary>
        /// Offset of what temperature is considered comfortable to the player. Positive makes the player generally colder.
        /// </summary>
        public float ComfyTemperatureOffset { get; set; }

        /// <summary>
        /// Player joins with repaired clothing.
        /// </summary>
        public bool StartWithBetterCloth { get; set; }

        /// <summary>
        /// Food consumed and admin give commands give or take a portion of body temperature, if hungry, doubly so.
        /// </summary>
        public bool ConsumablesAffectBodyTemperature { get; set; }

        /// <summary>
        /// REGEX pattern tested against warm non-vanilla clothing (from a mod) that is often better than vanilla winter clothing. Items in the list are treated as vanilla winter clothing, and have their warmth increased by the <see cref="WinterClothesWarmthMultiplier"/>
        /// </summary>
        // AssetsFinalize reads this and the multiplier before StartServerSide loads the file, so these
        // two start with their defaults here.
        public List<string> WinterClothes { get; set; } = ["winter"];

        /// <summary>
        /// Warmth multiplier added to any clothing detected with a code in <see cref="WinterClothes"/>
        /// </summary>
        public float WinterClothesWarmthMultiplier { get; set; } = 1.5f;

        /// <summary>
        /// Speed that wetness evaporates, serves no benefit otherwise.
        /// </summary>
        public float WetnessDrySpeed { get; set; }

        /// <summary>
        /// Acceleration of player body temperature change when conditions are colder than the player's <see cref="GetTemperatureTransitionRange"/> minimum.
        /// </summary>
        public float BodyTemperatureChangeAcceleration { get; set; }

        /// <summary>
        /// Speed penalty applied when overheating to simulate fatigue and is taken away when body temperature goes below 37.25
        /// </summary>
        public bool SpeedPenalty { get; set; }

        /// <summary>
        /// Reduce temporary maximum health before taking damage while <see cref="CharacterSystemExtension.IsHeatStroke(Entity, float?)"/>
        /// </summary>
        public bool ReduceMaxHealthBeforeTakingDamage { get; set; }

        /// <summary>
        /// Will replace the player's current armor with "best" clothing inside rooms
        /// </summary>
        public bool IgnoreClothingInRooms { get; set; }

        /// <summary>
        /// Will ignore warmth provided by species (on protos using a mod providing species warmth) while in a room.
        /// </summary>
        public bool IgnoreSpeciesInRooms { get; set; }

        /// <summary>
        /// How much heatstroke and hypothermia damages the player in 6-hours (half a day/night)
        /// </summary>
        public float HealthDamagePerHour { get; set; }

        /// <summary>
        /// Toggle to make water at sea level or below warmer than air temperature.
        /// </summary>
        public bool BelowSeaLevelIsWarm { get; set; }

        /// <summary>
        /// Value of damage applied directly after <see cref="HealthDamagePerHour"/> every 5-seconds (frame rate dependent) while cold.
        /// </summary>
        [JsonIgnore]
        public float MaxHealthDamagePerHour => HealthDamagePerHour / 9;

        /// <summary>
        /// Gets the temperature transition range that is influenced by offsetting it with <see cref="ComfyTemperatureOffset"/> and checking if <see cref="VanillaCold"/> is enabled
        /// </summary>
        /// <returns>
        /// Temperature transition tuple containing minimum and maximum temperatures
        /// </returns>
        public (float, float) GetTemperatureTransitionRange()
        {
            // Both bounds move with ComfyTemperatureOffset, and VanillaCold only raises the
            // minimum. With an offset of 2 the range is 12 to 27, or 22 to 27 under VanillaCold.
            // Values are read from the shared Instance, not from the object this method is called
            // on.
            if (Instance.VanillaCold)
                return (20 + Instance.ComfyTemperatureOffset,25 + Instance.ComfyTemperatureOffset);

            // Default span is 15 degrees wide before the offset.
            return (10 + Instance.ComfyTemperatureOffset, 25 + Instance.ComfyTemperatureOffset);
        }

        /// <summary>
        /// Accessor for synchronous read of config data.
        /// </summary>
        public static ModConfigServer Instance { get; set; } = new();
    }
}
