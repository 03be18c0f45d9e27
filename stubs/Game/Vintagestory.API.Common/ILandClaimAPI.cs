// Plain stand-in for the game's land claims.
using Vintagestory.API.MathTools;
namespace Vintagestory.API.Common
{
    public enum EnumBlockAccessFlags { None = 0, BuildOrBreak = 1, Use = 2, Traverse = 4 }
    public interface ILandClaimAPI
    {
        bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag);
    }
}
