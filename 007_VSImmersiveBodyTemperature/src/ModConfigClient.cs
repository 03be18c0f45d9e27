namespace VS_ImmersiveBodyTemperature
{
    /// <summary>
    /// Client-side mod configuration.
    /// </summary>
    public class ModConfigClient
    {
        /// <summary>
        /// Force the status HUD to display fahrenheit rather than celsius
        /// <para>
        /// Does not affect temperature in a given block, such as <see cref="EntityBehaviorBodyTemperature"/>
        /// </para>
        /// </summary>
        /// <remarks>STATUS HUD ONLY</remarks>
        public bool UseFahrenheit { get; set; }

        /// <summary>
        /// The mouse is forced to move when overheating, making it difficult or occasionally impossible to break the vanilla block hitbox. Disable this if it causes problems for you. A satisfactory alternative is to get dizzy, which stops this movement.
        /// </summary>
        public bool MouseMoveDuringHeatstroke { get; set; } = true;

        /// <summary>
        /// Accessor for synchronous read of config data.
        /// </summary>
        public static ModConfigClient Instance { get; set; } = new();
    }
}
