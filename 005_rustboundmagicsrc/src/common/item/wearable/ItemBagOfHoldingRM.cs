using rustboundmagic.src.common.particle;
using rustboundmagic.src.system.enums;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace rustboundmagic.src.common.item.wearable;
/// <summary>
/// This class ItemBagOfHoldingRM is a bag item that provides backpack storage and is held with both hands.
/// </summary>
public class ItemBagOfHoldingRM : Item {
    /// <summary>
    /// NAME is the static value that represents this class by name.
    /// </summary>
    public static string NAME { get; } = "ItemBagOfHoldingRM";
    protected string IsMagicUnlockedTextOnly { get; } = "entitybehavior-player-ismagicunlocked_rm";
    public ParticleSystemRM ParticlesRM;
    public SimpleParticleProperties particlesHeld;
    ICoreClientAPI capi { get; set; }
    public ItemBagOfHoldingRM() { }
    /// <summary>
    /// This methods adds additional configuration for particles.
    /// </summary>
    /// <param name="api"></param>
    public override void OnLoaded(ICoreAPI api) {
        base.OnLoaded(api);
        capi                           = api as ICoreClientAPI;

        ParticlesRM                    = new ParticleSystemRM();
        ParticlesRM.InitEntityParticles();

        particlesHeld                  = new SimpleParticleProperties(1f, 1f, ColorUtil.ToRgba(50, 220, 220, 220),
            new Vec3d(), new Vec3d(), new Vec3f(-0.1f, -0.1f, -0.1f), new Vec3f(0.1f, 0.1f, 0.1f), 1.5f, 0.0F, 0.5f, 0.75f,
            EnumParticleModel.Cube);
        particlesHeld.SizeEvolve       = EvolvingNatFloat.create(EnumTransformFunction.QUADRATIC, -0.6f);
        particlesHeld.AddPos.Set(0.1f, 0.1f, 0.1f);
        particlesHeld.addLifeLength    = 0.5f;
        particlesHeld.RandomVelocityChange = true;
    }
    public override void GetHeldItemInfo(ItemSlot inSlot, System.Text.StringBuilder dsc, IWorldAccessor world, bool withDebugInfo) {
        string ItemCodeplace1          = inSlot.Itemstack.Collectible.FirstCodePart(0);
        string ItemCodeplace2          = inSlot.Itemstack.Collectible.FirstCodePart(1);
        // The tooltip key combines the first two code parts with a "-1" suffix, so each variant
        // needs its own lang entry.
        dsc.AppendLine(Lang.Get("rustboundmagic:tooltip-item-" + ItemCodeplace1 + "-" + ItemCodeplace2 + "-1"));
        dsc.AppendLine(Lang.Get(" "));
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
    }
    /// <summary>
    /// This methods allows fluid animation when holding both hands on a a large item.
    /// </summary>
    /// <param name="activeHotbarSlot"></param>
    /// <param name="forEntity"></param>
    /// <param name="hand"></param>
    /// <returns></returns>
    public override string GetHeldTpIdleAnimation(ItemSlot activeHotbarSlot, Entity forEntity, EnumHand hand) {
        // The same two-handed idle animation is used for every hand and entity.
        return "holdbothhandslarge";
    }
    /// <summary>
    /// This allows to give the bag backback storage, allowing other items that requires said storage to work beyond the bag of holding.
    /// </summary>
    /// <param name="itemstack"></param>
    /// <returns></returns>
    public override EnumItemStorageFlags GetStorageFlags(ItemStack itemstack) {
        // A backpack-flagged bag reports General as well only while it holds nothing, so an empty
        // bag can be stored like an ordinary item but a filled one cannot.
        if ((StorageFlags & EnumItemStorageFlags.Backpack) > 0 && CollectibleObject.IsEmptyBackPack(itemstack)) {
            return EnumItemStorageFlags.General | EnumItemStorageFlags.Backpack;
        }
        return StorageFlags;
    }
    /// <summary>
    /// This methods spawns particles of a randomly picked hue and brightness at the given position.
    /// </summary>
    /// <param name="world"></param>
    /// <param name="pos"></param>
    /// <param name="final"></param>
    private void SpawnParticles(IWorldAccessor world, Vec3d pos, bool final) {
        // Unless final is set, about one call in five spawns particles (random value above 0.8).
        if (final || (world.Rand.NextDouble() > 0.8)) {
            // Hue falls in 110 to 124 and value in 100 to 149, giving a narrow band of similar
            // colours.
            int color = 110 + world.Rand.Next(15);
            int rain  = 100 + world.Rand.Next(50);

            particlesHeld.MinPos = pos;
            particlesHeld.Color  = ColorUtil.ReverseColorBytes(ColorUtil.HsvToRgba(color, 180, rain));
            particlesHeld.MinSize = 0.02f;
            particlesHeld.MaxSize = 0.25f;
            particlesHeld.ParticleModel = EnumParticleModel.Quad;
            particlesHeld.OpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -150f);
            // This replaces the colour set just above, so the earlier assignment has no effect on
            // what is spawned.
            particlesHeld.Color  = ColorUtil.ReverseColorBytes(ColorUtil.HsvToRgba(color, 180, rain, 150));
            world.SpawnParticles(particlesHeld);
        }
    }
}
