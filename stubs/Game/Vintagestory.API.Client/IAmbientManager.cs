// Plain stand-in for the game's ambient (fog, light) manager.
namespace Vintagestory.API.Client
{
    public interface IAmbientManager
    {
        float BlendedFogDensity { get; }
        float BlendedCloudDensity { get; }
    }
}
