// Plain stand-in for the game's climate constants.
namespace Vintagestory.API.Common
{
    public static class Climate
    {
        public static int Sealevel = 110;
    }
}
