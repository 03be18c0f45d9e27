using System;
using rustboundmagic.src.common.particle;
using rustboundmagic.src.system;
using rustboundmagic.src.system.effects;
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
/// This class ItemWearableSoulboundRM is a wearable item that may carry magic stat modifiers loaded from its attributes.
/// When it is not yet soulbound, its interaction help prompts for soulbinding it. Collecting it unlocks an achievement,
/// and crafting it through a repair recipe restores a percentage of its maximum durability, never going beyond the maximum.
/// </summary>
public class ItemWearableSoulboundRM : Item {
    /// <summary>
    /// NAME is the static value that represents this class by name.
    /// </summary>
    public static string NAME { get; } = "ItemWearableSoulboundRM";
    protected string IsMagicUnlockedTextOnly { get; } = "entitybehavior-player-ismagicunlocked_rm";
    protected string CurrentManaTextOnly { get; } = "entitybehavior-resource-currentmana_rm";
    protected string AttributeIsSoulboundTextOnly { get; } = "item-attribute-soulbound_rm";
    protected string AttributeSoulboundPlayerIDTextOnly { get; } = "item-attribute-soulbound-playerid_rm";
    ICoreClientAPI capi { get; set; }
    public ParticleSystemRM ParticlesRM;
    public MagicStatModifiers MagicStatModifers;
    private int SoulboundManaCostTier1 { get; set; }
    private int SoulboundManaCostTier2 { get; set; }
    private int SoulboundManaCostTier3 { get; set; }
    private int SoulboundManaCostTier4 { get; set; }
    private int SoulboundManaCostAttunementCore { get; set; }
    private double RepairCost { get; set; }
    private int MaxDurabilityAmount { get; set; }
    public ItemWearableSoulboundRM() { }
    /// <summary>
    /// This method sets the soulbound mana costs, loads the magicStatModifiers from the item attributes,
    /// and picks the repair percentage from the configuration based on the kind and tier found in the item code.
    /// </summary>
    /// <param name="api"></param>
    public override void OnLoaded(ICoreAPI api) {
        base.OnLoaded(api);
        capi                           = api as ICoreClientAPI;
        SoulboundManaCostTier1         = 25;
        SoulboundManaCostTier2         = 100;
        SoulboundManaCostTier3         = 200;
        SoulboundManaCostTier4         = 160;
        SoulboundManaCostAttunementCore = 50;

        ParticlesRM = new ParticleSystemRM();
        ParticlesRM.InitEntityParticles();

        // A malformed magicStatModifiers block is logged and dropped, leaving the item without
        // modifiers instead of failing to load.
        JsonObject magicStatModifierss = Attributes?["magicStatModifiers"];
        if (magicStatModifierss != null && magicStatModifierss.Exists) {
            try {
                MagicStatModifers = magicStatModifierss.AsObject<MagicStatModifiers>(null);
            }
            catch (Exception e) {
                api.World.Logger.Error("Failed loading magicStatModifiers for item/block {0}. Will ignore. Exception: {1}", Code, e);
                MagicStatModifers = null;
            }
        }
        // Starts from the undefined amount and keeps it when no slot and tier pattern below
        // matches the code path.
        RepairCost                     = RustboundMagic.config.ITEM_MAGICALREPAIRKIT_UNDEFINED_DURABILITYAMOUNT;
        MaxDurabilityAmount            = 100;
        if (Code != null) {
            if (Code.Path != null) {
                string pathName        = Code.Path;
                // These checks are not exclusive; if a path matched several patterns, the last
                // matching one wins.
                if ((pathName.Contains("armorhead-") || pathName.Contains("armorlegs-") || pathName.Contains("armorbody-")) && pathName.Contains("tier1")) {
                    RepairCost = RustboundMagic.config.ITEM_MAGICALREPAIRKIT_APPRENTICEARMOR_DURABILITYAMOUNT;
                }
                if ((pathName.Contains("armorhead-") || pathName.Contains("armorlegs-") || pathName.Contains("armorbody-")) && pathName.Contains("tier2")) {
                    RepairCost = RustboundMagic.config.ITEM_MAGICALREPAIRKIT_MAGICIANSARMOR_DURABILITYAMOUNT;
                }
                if ((pathName.Contains("armorhead-") || pathName.Contains("armorlegs-") || pathName.Contains("armorbody-")) && pathName.Contains("tier3")) {
                    RepairCost = RustboundMagic.config.ITEM_MAGICALREPAIRKIT_ARCHMAGEARMOR_DURABILITYAMOUNT;
                }
                if (pathName.Contains("armorarm-") && pathName.Contains("tier1")) {
                    RepairCost = RustboundMagic.config.ITEM_MAGICALREPAIRKIT_ARMORARMTIER1_DURABILITYAMOUNT;
                }
                if (pathName.Contains("armorarm-") && pathName.Contains("tier2")) {
                    RepairCost = RustboundMagic.config.ITEM_MAGICALREPAIRKIT_ARMORARMTIER2_DURABILITYAMOUNT;
                }
                if (pathName.Contains("armorarm-") && pathName.Contains("tier3")) {
                    RepairCost = RustboundMagic.config.ITEM_MAGICALREPAIRKIT_ARMORARMTIER3_DURABILITYAMOUNT;
                }
                if (pathName.Contains("armorneck-") && pathName.Contains("tier1")) {
                    RepairCost = RustboundMagic.config.ITEM_MAGICALREPAIRKIT_ARMORNECKTIER1_DURABILITYAMOUNT;
                }
                if (pathName.Contains("armorneck-") && pathName.Contains("tier2")) {
                    RepairCost = RustboundMagic.config.ITEM_MAGICALREPAIRKIT_ARMORNECKTIER2_DURABILITYAMOUNT;
                }
                if (pathName.Contains("armorneck-") && pathName.Contains("tier3")) {
                    RepairCost = RustboundMagic.config.ITEM_MAGICALREPAIRKIT_ARMORNECKTIER3_DURABILITYAMOUNT;
                }
                if (pathName.Contains("armorwaist-") && pathName.Contains("tier1")) {
                    RepairCost = RustboundMagic.config.ITEM_MAGICALREPAIRKIT_ARMORWAISTTIER1_DURABILITYAMOUNT;
                }
                if (pathName.Contains("armorwaist-") && pathName.Contains("tier2")) {
                    RepairCost = RustboundMagic.config.ITEM_MAGICALREPAIRKIT_ARMORWAISTTIER2_DURABILITYAMOUNT;
                }
                if (pathName.Contains("armorwaist-") && pathName.Contains("tier3")) {
                    RepairCost = RustboundMagic.config.ITEM_MAGICALREPAIRKIT_ARMORWAISTTIER3_DURABILITYAMOUNT;
                }

            }
        }
    }
    /// <summary>
    /// This method renames the item based on the item code, appending the school and the set names found in it.
    /// </summary>
    /// <param name="itemStack"></param>
    /// <returns></returns>
    public override string GetHeldItemName(ItemStack itemStack) {
        string jonasAura               = "";
        string necronomiconAura        = "";
        // Each group keeps only its last match, so a path with two school words shows only the
        // later one in this order.
        if (itemStack.Collectible.Code.Path.Contains("evocation")) {
            jonasAura                  = Lang.Get("rustboundmagic:gui-ofevocation");
        }
        if (itemStack.Collectible.Code.Path.Contains("alteration")) {
            jonasAura                  = Lang.Get("rustboundmagic:gui-ofalteration");
        }
        if (itemStack.Collectible.Code.Path.Contains("incantation")) {
            jonasAura                  = Lang.Get("rustboundmagic:gui-ofincantation");
        }
        if (itemStack.Collectible.Code.Path.Contains("conjuration")) {
            jonasAura                  = Lang.Get("rustboundmagic:gui-ofconjuration");
        }
        if (itemStack.Collectible.Code.Path.Contains("-rustyjonas-")) {
            necronomiconAura           = Lang.Get("rustboundmagic:gui-rustyjonas");
        }
        if (itemStack.Collectible.Code.Path.Contains("-temporaljonas-")) {
            necronomiconAura           = Lang.Get("rustboundmagic:gui-temporaljonas");
        }
        if (itemStack.Collectible.Code.Path.Contains("-wanderer-")) {
            necronomiconAura           = Lang.Get("rustboundmagic:gui-wanderer");
        }
        if (itemStack.Collectible.Code.Path.Contains("-necromancer-")) {
            necronomiconAura           = Lang.Get("rustboundmagic:gui-necromancer");
        }
        // The school and set texts are appended straight onto the base name with no separator, so
        // the lang entries must carry their own spacing.
        return base.GetHeldItemName(itemStack) + jonasAura + necronomiconAura;
    }
    /// <summary>
    /// This method overrides the interaction help for the item. If the item is not soulbound yet,
    /// it will prompt for the soulbinding of the item.
    /// </summary>
    /// <param name="inSlot">The ItemSlot related to this item.</param>
    /// <returns>Additional interaction help entries.</returns>
    public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot) {
        // The prompt appears only when neither soulbound attribute is present; either one alone
        // counts as soulbound.
        if (!inSlot.Itemstack.Attributes.HasAttribute(AttributeIsSoulboundTextOnly) && !inSlot.Itemstack.Attributes.HasAttribute(AttributeSoulboundPlayerIDTextOnly)) {
            return new WorldInteraction[] {
                new WorldInteraction() {
                    ActionLangCode = "rustboundmagic:heldinteraction-world-soulbinditem",
                    HotKeyCode = "sneak",
                    MouseButton = EnumMouseButton.Right
                }
            }.Append(base.GetHeldInteractionHelp(inSlot));
        }
        else {
            return new WorldInteraction[] {
            }.Append(base.GetHeldInteractionHelp(inSlot));
        }
    }
    /// <summary>
    /// This method helps register achievements on the server side against the entity representing the player character, we use the Items to register the achievements.
    /// In the case of this item, we are manually adding it's achievement.
    /// </summary>
    /// <param name="stack">The itemstack collected</param>
    /// <param name="entity">The entity collecting the item entity.</param>
    public override void OnCollected(ItemStack stack, Entity entity) {
        // Every pickup attempts the unlock, so the achievement helper is relied on to handle
        // repeats.
        RMHelpers.SendFromServerPlayerMagicalAchievementUnlock(api.World, entity, EAchievementTriggers.achievementmagearmor.ToString(), true);
    }
    /// <summary>
    /// This method is used to refurbish the item. When crafted through a repair recipe, it adds the configured percentage
    /// of the maximum durability, never going beyond the maximum durability.
    /// </summary>
    /// <param name="inSlots">Input Itemslots</param>
    /// <param name="outputSlot">Output Itemslots</param>
    /// <param name="byRecipe">The recipe called upon crafting.</param>
    public override void OnCreatedByCrafting(ItemSlot[] inSlots, ItemSlot outputSlot, IRecipeBase byRecipe) {
        // Dummy slots are used for recipe previews, so durability is not changed for them.
        if (outputSlot is DummySlot) return;
        if (byRecipe.Name.Path.Contains("repair")) {
            int currentDurability      = outputSlot.Itemstack.Collectible.GetRemainingDurability(outputSlot.Itemstack);
            int maxDurability          = GetMaxDurability(outputSlot.Itemstack);
            // RepairCost is a percentage of maximum durability, rounded up: with max 300 and 15,
            // 300 × 0.15 = 45 is restored.
            int howMuchDur             = (int)Math.Ceiling(maxDurability * ((float)RepairCost / 100f));
            // Already-full items are left untouched.
            if (currentDurability < maxDurability) {
                // Capped at the maximum: at 280 of 300 with a 45 repair the result is 300, not
                // 325.
                if (currentDurability + howMuchDur > maxDurability) {
                    outputSlot.Itemstack.Attributes.SetInt("durability", maxDurability);
                }
                else {
                    // The addition reads the stored "durability" attribute, while the overflow
                    // check used GetRemainingDurability.
                    outputSlot.Itemstack.Attributes.SetInt("durability", howMuchDur + outputSlot.Itemstack.Attributes.GetInt("durability"));
                }
            }
        }
    }
}
