// Plain stand-in for the game's charcoal pit: it burns on only while a player is near and its blocks' chunk is loaded.
using Vintagestory.API.Common;
namespace Vintagestory.GameContent
{
    public class BlockEntityCharcoalPit : BlockEntity
    {
        public bool Burning;
        protected void OnServerTick(float dt)
        {
            Burning = Api.World.NearestPlayer(Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5) != null && WalkPit();
        }
        protected bool WalkPit() => Api.World.BlockAccessor.GetChunkAtBlockPos(Pos) != null;
    }
}
