/*
 * Immutable pair of an ignition flag and a temperature, both set once in the constructor.
 */
namespace IndustrialStory
{
    public readonly struct VesselInitiationState
    {
        public bool Ignited { get; }
        public float Temperature { get; }

        public VesselInitiationState(bool ignited, float temperature)
        {
            Ignited = ignited;
            Temperature = temperature;
        }
    }
}
