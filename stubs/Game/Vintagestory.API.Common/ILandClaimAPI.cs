// Plain stand-in for the game's land claims.
using Vintagestory.API.MathTools;
namespace Vintagestory.API.Common
{
    public interface ILandClaimAPI
    {
        bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag);
    }
}
