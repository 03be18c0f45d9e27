// Plain stand-in for the game's text flow path: one horizontal band text may fill.
namespace Vintagestory.API.Client
{
    public class TextFlowPath
    {
        public double X1, Y1, X2, Y2;
    }
}
