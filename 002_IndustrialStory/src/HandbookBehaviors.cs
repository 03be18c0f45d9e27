using System.Linq;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace IndustrialStory
{
    /// <summary>
    /// Added on the client to every collectible a synced crucible alloy recipe makes or uses (and to
    /// ingots and bits of those metals): its info lists the alloys it takes part in.
    /// </summary>
    public class CollectibleBehaviorCrucibleAlloyHandbook : CollectibleBehavior
    {
        public CollectibleBehaviorCrucibleAlloyHandbook(CollectibleObject collObj) : base(collObj) { }

        /// <summary>The metal a collectible is made of: its "metal" variant, else the last code part of an ingot or metal bit.</summary>
        public static string GetMetalFamily(CollectibleObject coll)
        {
            if (coll?.Variant != null && coll.Variant.TryGetValue("metal", out string metal)) return metal;
            string first = coll?.FirstCodePart();
            return first == "ingot" || first == "metalbit" ? coll.LastCodePart() : null;
        }

        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
            var registry = world.Api.ModLoader.GetModSystem<IndustrialStoryModSystem>()?.CrucibleAlloyRegistry;
            if (registry == null) return;
            string metal = GetMetalFamily(collObj);
            foreach (var recipe in registry.Recipes)
            {
                var output = recipe.Output.ResolvedItemstack;
                bool makes = output.Collectible == collObj || (metal != null && GetMetalFamily(output.Collectible) == metal);
                bool uses = recipe.MetalIngredients.Any(i => i.ResolvedCollectible == collObj || (metal != null && GetMetalFamily(i.ResolvedCollectible) == metal))
                    || recipe.Catalysts.Any(c => c.ResolvedCollectible == collObj);
                if (!makes && !uses) continue;
                string ingredients = string.Join(", ", recipe.MetalIngredients.Select(i => Lang.Get("industrialstory:handbook-alloy-ingredient",
                    new ItemStack(i.ResolvedCollectible).GetName(), (int)(i.MinRatio * 100), (int)(i.MaxRatio * 100))));
                string catalysts = string.Join(", ", recipe.Catalysts.Select(c => new ItemStack(c.ResolvedCollectible).GetName()));
                dsc.AppendLine(Lang.Get("industrialstory:handbook-alloy", output.GetName(), ingredients, catalysts.Length > 0 ? catalysts : "-"));
            }
        }
    }

    /// <summary>
    /// Added on the client to every collectible a synced apparatus recipe uses or makes: its info
    /// lists those reactions.
    /// </summary>
    public class CollectibleBehaviorChemistryHandbook : CollectibleBehavior
    {
        public CollectibleBehaviorChemistryHandbook(CollectibleObject collObj) : base(collObj) { }

        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
            foreach (var recipe in ApparatusRecipeSystem.Recipes)
            {
                bool uses = recipe.AllInputs().Any(s => s?.ResolvedItemstack?.Collectible == collObj);
                bool makes = recipe.product?.ResolvedItemstack?.Collectible == collObj;
                if (!uses && !makes) continue;
                string inputs = string.Join(" + ", recipe.AllInputs().Where(s => s?.ResolvedItemstack != null).Select(s => s.ResolvedItemstack.GetName()));
                dsc.AppendLine(Lang.Get("industrialstory:handbook-reaction", inputs, recipe.product?.ResolvedItemstack?.GetName() ?? "-", recipe.device, recipe.requiredTemperature));
            }
        }
    }
}
