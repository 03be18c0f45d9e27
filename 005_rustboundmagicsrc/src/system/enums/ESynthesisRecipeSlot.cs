namespace rustboundmagic.src.system.enums;

/// <summary>
/// The ingredient slots of a thaumic foundry synthesis recipe; a recipe keys its ingredients and
/// amounts by these names, and tooltips list them in this order.
/// </summary>
public enum ESynthesisRecipeSlot
{
    slot1,
    slot2,
    slot3,
    slot4,
    slot5,
    slot6
}
