// Plain stand-in for the game's mouse events: where the mouse is and whether a handler took it.
namespace Vintagestory.API.Client
{
    public class MouseEvent
    {
        public int X, Y;
        public bool Handled;
    }
}
