using System.Collections.Generic;
using Vintagestory.API.Common;

namespace rustboundmagic.src.system.interfaces;

/// <summary>
/// A thaumic foundry recipe as read from config/thaumicfoundryrecipes.json: the charge it costs, the
/// ingredients and their amounts keyed by ESynthesisRecipeSlot name, and the item or block it makes.
/// </summary>
public class ThaumicFoundryRecipes
{
    public int ChargeCost;
    public Dictionary<string, AssetLocation> IngredientItems = new Dictionary<string, AssetLocation>();
    public Dictionary<string, int> IngredientAmounts = new Dictionary<string, int>();
    public AssetLocation OutputItemId;
    public AssetLocation OutputBlockId;
    public int OutputAmount;
}
