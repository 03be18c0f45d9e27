// Plain stand-in for the server's land claims: the world has none, so every access is allowed.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
namespace Vintagestory.Server
{
    public class LandClaims : ILandClaimAPI
    {
        public bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag) => true;
    }
}
