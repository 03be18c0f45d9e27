// Plain stand-in for the game's client calendar: the light levels the sky is drawn with.
namespace Vintagestory.API.Common
{
    public interface IClientGameCalendar : IGameCalendar
    {
        float DayLightStrength { get; }
        float MoonLightStrength { get; }
    }
}
