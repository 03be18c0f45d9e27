// Plain stand-in for the game's rich text layout verdicts.
namespace Vintagestory.API.Client
{
    public enum EnumCalcBoundsResult { Continue, Multiline, Nextline }
}
