/*
 * Builds the hover tooltip for a foundry tablet and sets its durability from a spell tier. The
 * tooltip uses the item code's second part, with hyphens removed, as a key into the shared foundry
 * recipe dictionary. It prints the charge cost, an ingredient line for each recipe slot and the
 * result, all between two separator rules. Durability uses the same code part, left unchanged, as
 * a key into the full spell dictionary. A private helper sends a localized chat notice to a
 * player, and it only does so on the server.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using rustboundmagic.src.common.particle;
using rustboundmagic.src.system.enums;
using rustboundmagic.src.system.interfaces;
using rustboundmagic.src.system.spells;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace rustboundmagic.src.common.item;
/// <summary>
/// This class ItemToolThaumicFoundryTabletRM is a tablet whose tooltip shows the thaumic foundry recipe matching its code:
/// the charge cost, the list of ingredients and the resulting item or block.
/// Its maximum durability depends on the tier of the spell matching its code.
/// </summary>
public class ItemToolThaumicFoundryTabletRM : Item {
    /// <summary>
    /// NAME is the static value that represents this class by name.
    /// </summary>
    public static string NAME { get; } = "ItemToolThaumicFoundryTabletRM";
    protected string CurrentSpellCastTimerTextOnly { get; } = "entitybehavior-currentspellcasttimer_rm";
    protected string IsCastingSpellTextOnly { get; } = "entitybehavior-iscastingspell_rm";
    protected string IsMagicUnlockedTextOnly { get; } = "entitybehavior-player-ismagicunlocked_rm";
    /// <summary>
    /// The `as` cast leaves this null when the item is loaded on the server side.
    /// </summary>
    private ICoreClientAPI capi;
    public ParticleSystemRM ParticlesRM;
    public SpellcastingModifierSystemRM SpellcastingModifiersRM;
    public ItemToolThaumicFoundryTabletRM() { }
    /// <summary>
    /// This methods adds additional configuration for particles and spellcasting modifiers.
    /// </summary>
    /// <param name="api"></param>
    public override void OnLoaded(ICoreAPI api) {
        base.OnLoaded(api);
        capi = api as ICoreClientAPI;

        ParticlesRM                    = new ParticleSystemRM();
        ParticlesRM.InitEntityParticles();
        SpellcastingModifiersRM        = new SpellcastingModifierSystemRM();
    }
    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo) {
        // The first code part selects the description key; for example, a first part of "tablet"
        // reads "rustboundmagic:tooltip-item-tablet-2".
        string ItemCodeplace1          = inSlot.Itemstack.Collectible.FirstCodePart(0);
        dsc.AppendLine(Lang.Get("rustboundmagic:tooltip-item-" + ItemCodeplace1 + "-2"));
        dsc.AppendLine(" ");
        dsc.AppendLine("===============================");
        // The recipe key is the second code part with every hyphen stripped, so it must match the
        // dictionary key written without hyphens.
        string recipeID               = Regex.Replace(inSlot.Itemstack.Collectible.FirstCodePart(1), "-", "");
        if (RustboundMagic.ThaumicFoundryRecipes.TryGetValue(recipeID, out ThaumicFoundryRecipes Recipe)) {
            dsc.AppendLine(Lang.Get("rustboundmagic:tooltip-block-thaumicfoundry-chargecost", Recipe.ChargeCost));
            dsc.AppendLine("");
            dsc.AppendLine(Lang.Get("rustboundmagic:tooltip-block-thaumicfoundry-ingredientlist"));
            // Walking the enum rather than the dictionary lists ingredients in slot declaration
            // order. Slots that the recipe does not fill are skipped.
            foreach (ESynthesisRecipeSlot Entry in Enum.GetValues(typeof(ESynthesisRecipeSlot))) {
                if (Recipe != null && Recipe.IngredientItems.ContainsKey(Entry.ToString())) {
                    AssetLocation loc = Recipe.IngredientItems[Entry.ToString()];
                    // The amount is read with the same slot key, so a slot that is in
                    // IngredientItems but missing from IngredientAmounts throws
                    // KeyNotFoundException.
                    int amount        = Recipe.IngredientAmounts[Entry.ToString()];

                    // Wildcard locations get a generic label instead of an item name. These checks
                    // are independent of the item and block lookups below, so a location that also
                    // resolves to an item or block adds further lines.
                    if (loc.ToString().Equals("rustboundmagic:wildcard-essenceashtier1")) {
                        dsc.AppendLine("<font color=\"#99c9f9\">• " + Lang.Get("rustboundmagic:tooltip-block-thaumicfoundry-anyessenceashtier", "1") + " x" + amount.ToString() + "</font>"); 
                    }
                    if (loc.ToString().Equals("rustboundmagic:wildcard-elementalcrystalssmall")) {
                        dsc.AppendLine("<font color=\"#99c9f9\">• " + Lang.Get("rustboundmagic:tooltip-block-thaumicfoundry-anysmallmagicalcrystal") + " x" + amount.ToString() + "</font>"); 
                    }
                    if (loc.ToString().Equals("rustboundmagic:wildcard-elementalcrystalsmedium")) {
                        dsc.AppendLine("<font color=\"#99c9f9\">• " + Lang.Get("rustboundmagic:tooltip-block-thaumicfoundry-anymediummagicalcrystal") + " x" + amount.ToString() + "</font>"); 
                    }
                    if (loc.ToString().Equals("rustboundmagic:wildcard-elementalcrystalslarge")) {
                        dsc.AppendLine("<font color=\"#99c9f9\">• " + Lang.Get("rustboundmagic:tooltip-block-thaumicfoundry-anylargemagicalcrystal") + " x" + amount.ToString() + "</font>"); 
                    }
                    // Item and block lookups are tested separately, so a location that resolves as
                    // both prints two lines. The shown count is the stack size, which equals the
                    // amount given to the stack.
                    if (api.World.GetItem(loc) != null) {
                        dsc.AppendLine("<font color=\"#99c9f9\">• " + new ItemStack(api.World.GetItem(loc), amount).GetName() + " x" + new ItemStack(api.World.GetItem(loc), amount).StackSize.ToString() + "</font>"); 
                    }
                    if (api.World.GetBlock(loc) != null) {
                        dsc.AppendLine("<font color=\"#99c9f9\">• " + new ItemStack(api.World.GetBlock(loc), amount).GetName() + " x" + new ItemStack(api.World.GetBlock(loc), amount).StackSize.ToString() + "</font>"); 
                    }
                }
            }
            dsc.AppendLine(" ");
            // The two result checks are independent. A recipe with both an item id and a block id
            // shows two "Result" lines, each with OutputAmount.
            if (Recipe.OutputItemId != null) {
                dsc.AppendLine("Result:<font color=\"#99c9f9\">\n• " + new ItemStack(api.World.GetItem(Recipe.OutputItemId), Recipe.OutputAmount).GetName() + " x" + Recipe.OutputAmount.ToString() + "</font>"); 
            }
            if (Recipe.OutputBlockId != null) {
                dsc.AppendLine("Result:<font color=\"#99c9f9\">\n• " + new ItemStack(api.World.GetBlock(Recipe.OutputBlockId), Recipe.OutputAmount).GetName() + " x" + Recipe.OutputAmount.ToString() + "</font>"); 
            }
        } else {
            // When no recipe matches, this single line sits between the two separator rules.
            dsc.AppendLine(Lang.Get("rustboundmagic:tooltip-block-thaumicfoundry-norecipe"));
        }
        dsc.AppendLine("===============================");
        // Base tooltip info is appended after the closing rule, so it appears below the recipe
        // block.
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
    }
    /// <summary>
    /// This method gets the item max durability according to the tier number of the spell matching the item code.
    /// </summary>
    /// <param name="itemstack">The itemstack that represent this item.</param>
    /// <returns>The maximum amount of durability the item has.</returns>
    public override int GetMaxDurability(ItemStack itemstack) {
        // Only tiers 1 to 3 map to configured durabilities. An unknown spell key or any other
        // tier, such as tier 4, gives a maximum durability of 1.
        if (RustboundMagic.FullSpellDictionary.ContainsKey(FirstCodePart(1))) {
            if (RustboundMagic.FullSpellDictionary[FirstCodePart(1)].Tier == 1) {
                return RustboundMagic.config.ITEMSPELLSCROLL_BASE_MAXDURABILITY_TIER1;
            }
            else if (RustboundMagic.FullSpellDictionary[FirstCodePart(1)].Tier == 2) {
                return RustboundMagic.config.ITEMSPELLSCROLL_BASE_MAXDURABILITY_TIER2;
            }
            else if (RustboundMagic.FullSpellDictionary[FirstCodePart(1)].Tier == 3) {
                return RustboundMagic.config.ITEMSPELLSCROLL_BASE_MAXDURABILITY_TIER3;
            }
            else {
                return 1;
            }
        }
        else {
            return 1;
        }
    }
    /// <summary>
    /// This method sends a message to the player, and uses the lang keywords to translate internally.
    /// </summary>
    /// <param name="byEntityIn">The player entity.</param>
    /// <param name="messageIn">The localization keyword for client UI translation.</param>
    private void SendServerToPlayerMessage(EntityPlayer byEntityIn, string messageIn) {
        // On the client the method does nothing. On the server, a UID that resolves to no
        // IServerPlayer leaves ServerPlayer null and the SendMessage call throws.
        if (byEntityIn.World.Side == EnumAppSide.Server) {
            IServerPlayer ServerPlayer = byEntityIn.World.PlayerByUid(byEntityIn.PlayerUID) as IServerPlayer;

            // The message key is prefixed with the mod domain, so "msg-x" is looked up as
            // "rustboundmagic:msg-x".
            ServerPlayer.SendMessage(GlobalConstants.GeneralChatGroup,
                Lang.Get("rustboundmagic:" + messageIn), EnumChatType.Notification);
        }
    }
}
