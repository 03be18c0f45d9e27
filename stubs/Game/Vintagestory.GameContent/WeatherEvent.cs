// Plain stand-in for the game's weather events (a storm, a rain shower): started and left as they are.
namespace Vintagestory.GameContent
{
    public class WeatherEvent
    {
        public virtual void OnBeginUse() { }
    }
}
