// Plain stand-in for the game's land claims.
using Vintagestory.API.MathTools;
namespace Vintagestory.API.Common
{
    public interface ILandClaimAPI
    {
        System.Collections.Generic.List<LandClaim> All { get; }
        bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag);
    }
}
