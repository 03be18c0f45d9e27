// Plain stand-in for the game's burning behaviour of fire blocks: rain on an open sky puts the fire out.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
namespace Vintagestory.GameContent
{
    public class BEBehaviorBurning : BlockEntityBehavior
    {
        public BlockPos FirePos;
        public bool IsBurning = true;
        public BEBehaviorBurning(BlockEntity blockentity) : base(blockentity) { }
        protected virtual void OnSlowServerTick(float dt)
        {
            var pos = FirePos ?? Pos;
            if (Api.World.BlockAccessor.GetRainMapHeightAt(pos.X, pos.Z) > pos.Y) return;
            var weather = Api.ModLoader.GetModSystem<WeatherSystemBase>();
            if (weather != null && weather.GetPrecipitation(pos.ToVec3d()) > 0.1f) IsBurning = false;
        }
    }
}
