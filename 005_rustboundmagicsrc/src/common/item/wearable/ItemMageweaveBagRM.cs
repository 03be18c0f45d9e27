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
/// This class ItemMageweaveBagRM is a bag item that provides backpack storage and is held with both hands.
/// </summary>
public class ItemMageweaveBagRM : Item {
    /// <summary>
    /// NAME is the static value that represents this class by name.
    /// </summary>
    public static string NAME { get; } = "ItemMageweaveBagRM";
    public ParticleSystemRM ParticlesRM;
    public SimpleParticleProperties particlesHeld;
    ICoreClientAPI capi { get; set; }
    public ItemMageweaveBagRM() { }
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
    /// <returns>The idle animation of this item.</returns>
    public override string? GetHeldTpIdleAnimation(ItemSlot activeHotbarSlot, Entity forEntity, EnumHand hand) {
        return "holdbothhandslarge";
    }
    /// <summary>
    /// This allows to give the bag backback storage, allowing other items that requires said storage to work beyond the bag of holding.
    /// </summary>
    /// <param name="itemstack">The itemstack that represent this item.</param>
    /// <returns>The storage flags the item will use.</returns>
    public override EnumItemStorageFlags GetStorageFlags(ItemStack itemstack) {
        // A backpack-flagged bag reports General as well only while it holds nothing, so an empty
        // bag can be stored like an ordinary item but a filled one cannot.
        if ((StorageFlags & EnumItemStorageFlags.Backpack) > 0 && IsEmptyBackPack(itemstack)) {
            return EnumItemStorageFlags.General | EnumItemStorageFlags.Backpack;
        }
        return StorageFlags;
    }
}
