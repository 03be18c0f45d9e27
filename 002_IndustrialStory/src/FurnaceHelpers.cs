using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace IndustrialStory
{
    /// <summary>Metal codes ("copper", "pigiron") to the items and names the furnaces show and drop.</summary>
    public static class MetalResolve
    {
        /// <summary>The metal's bit item, the game's first, else this mod's; null when neither exists.</summary>
        public static Item BitItem(IWorldAccessor world, string metal)
        {
            if (metal == null) return null;
            return world.GetItem(new AssetLocation("game:metalbit-" + metal)) ?? world.GetItem(new AssetLocation("industrialstory:metalbit-" + metal));
        }

        public static string Name(string metal) => metal == null ? "" : Lang.Get("material-" + metal);
    }

    /// <summary>Flames rising from a furnace block, scaled by how hot it burns.</summary>
    public static class FurnaceFireParticles
    {
        private static readonly SimpleParticleProperties fire = new(
            2f, 4f, ColorUtil.ToRgba(255, 80, 140, 255),
            new Vec3d(), new Vec3d(),
            new Vec3f(-0.1f, 0.3f, -0.1f), new Vec3f(0.1f, 0.6f, 0.1f),
            0.6f, -0.02f, 0.4f, 0.8f, EnumParticleModel.Quad);

        public static void SpawnFireColumn(IWorldAccessor world, BlockPos pos, float intensity, float scale)
        {
            fire.MinQuantity = 2f * intensity;
            fire.MinPos.Set(pos.X + 0.25, pos.Y, pos.Z + 0.25);
            fire.AddPos.Set(0.5, 0.5 * scale, 0.5);
            world.SpawnParticles(fire);
        }
    }
}
