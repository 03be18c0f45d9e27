// Plain stand-in for the game's mouse wheel event: the wheel step and whether a handler took it.
namespace Vintagestory.API.Client
{
    public class MouseWheelEventArgs
    {
        public int delta;
        public bool IsHandled;
        public void SetHandled(bool value = true) => IsHandled = value;
    }
}
