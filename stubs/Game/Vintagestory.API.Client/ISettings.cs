// Plain stand-in for the game's client settings.
namespace Vintagestory.API.Client
{
    public interface ISettings
    {
        ISettingsClass<int> Int { get; }
        ISettingsClass<float> Float { get; }
    }
}
