using rustboundmagic.src.common.particle;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace rustboundmagic.src.common.item.tool;
/// <summary>
/// This class ItemEssenceLacrimaRM is a container that stores essence. Players with magic unlocked can read in its tooltip
/// the stored amount against the configured maximum.
/// </summary>
public class ItemEssenceLacrimaRM : Item {
    /// <summary>
    /// NAME is the static value that represents this class by name.
    /// </summary>
    public static string NAME { get; } = "ItemEssenceLacrimaRM";
    ICoreClientAPI capi { get; set; }
    public ParticleSystemRM ParticlesRM;
    public SimpleParticleProperties particlesHeld;
    public ItemEssenceLacrimaRM() { }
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
        // The tooltip reads the local player's watched attributes through capi, so it is built on
        // the client only.
        if (capi.World.Player.Entity.WatchedAttributes.HasAttribute("entitybehavior-player-ismagicunlocked_rm")) {
            // Players without the unlocked flag, or with it set to false, see only the
            // incomprehension message.
            if (capi.World.Player.Entity.WatchedAttributes.GetBool("entitybehavior-player-ismagicunlocked_rm", false)) {
                dsc.AppendLine(Lang.Get("rustboundmagic:tooltip-item-" + ItemCodeplace1 + "-" + ItemCodeplace2 + "-1"));
                dsc.AppendLine("");
                int currentDV              = 0;
                // A container with no stored attribute shows 0 against the configured maximum.
                if (inSlot.Itemstack.Attributes.HasAttribute("itemstack-attribute-essencelacrima-stored_rm")) {
                    currentDV              = inSlot.Itemstack.Attributes.GetInt("itemstack-attribute-essencelacrima-stored_rm");
                }
                dsc.AppendLine(Lang.Get("rustboundmagic:tooltip-item-" + ItemCodeplace1 + "-" + ItemCodeplace2 + "-2", currentDV, RustboundMagic.config.ITEM_ESSENCELACRIMA_MAXESSENCE));
                
            }
            else {
                dsc.AppendLine(Lang.Get("rustboundmagic:msg-world-thisisbeyondyourcomprehension"));
            }
        }
        else {
            dsc.AppendLine(Lang.Get("rustboundmagic:msg-world-thisisbeyondyourcomprehension"));
        }
        dsc.AppendLine(Lang.Get(" "));
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
    }
    /// <summary>
    /// This allows to give the item backback storage, allowing other items that requires said storage to work.
    /// </summary>
    /// <param name="itemstack"></param>
    /// <returns></returns>
    public override EnumItemStorageFlags GetStorageFlags(ItemStack itemstack) {
        // A backpack-flagged item reports General as well only while it holds nothing, so an empty
        // one can be stored like an ordinary item but a filled one cannot.
        if ((StorageFlags & EnumItemStorageFlags.Backpack) > 0 && CollectibleObject.IsEmptyBackPack(itemstack)) {
            return EnumItemStorageFlags.General | EnumItemStorageFlags.Backpack;
        }
        return StorageFlags;
    }
    /// <summary>
    /// This methods allows fluid animation when holding both hands on a a large item.
    /// </summary>
    /// <param name="activeHotbarSlot"></param>
    /// <param name="forEntity"></param>
    /// <param name="hand"></param>
    /// <returns></returns>
    public override string GetHeldTpIdleAnimation(ItemSlot activeHotbarSlot, Entity forEntity, EnumHand hand) {
        return "holdbothhandslarge";
    }
}
