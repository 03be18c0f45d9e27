/*
 * An immutable snapshot built by the renderer each frame and passed by in reference to the
 * decorator's tone and mesh-variant hooks.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Fixtures
{
    /// <summary>
    /// Per-frame placement target handed to preview decorators.
    /// </summary>
    public readonly struct PlacementPreviewTarget
    {
        public readonly IWorldAccessor World;
        public readonly IPlayer Player;
        public readonly BlockPos Anchor;
        /// <summary>
        /// Facing is the quarter-turn count q used for the footprint and rotation.
        /// </summary>
        public readonly int Facing;
        public readonly bool FootprintFree;
        /// <summary>
        /// Taken from the world's ElapsedMilliseconds, so decorators can time animations.
        /// </summary>
        public readonly long NowMs;

        public PlacementPreviewTarget(IWorldAccessor world, IPlayer player, BlockPos anchor,
            int facing, bool footprintFree, long nowMs)
        {
            World = world;
            Player = player;
            Anchor = anchor;
            Facing = facing;
            FootprintFree = footprintFree;
            NowMs = nowMs;
        }
    }
}
