// Plain stand-in for the game's harvestable (butchered) corpse: a harvest generates its drops into
// the corpse's inventory; the stand-in has no loot tables, so the inventory holds what was put in.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Vintagestory.GameContent
{
    public class EntityBehaviorHarvestable : EntityBehavior
    {
        public InventoryGeneric Inventory;
        public EntityBehaviorHarvestable(Entity entity) : base(entity) { Inventory = new InventoryGeneric(4, "harvestableContents", entity?.Api); }
        public override string PropertyName() => "harvestable";
        public void GenerateDrops(IPlayer byPlayer) { }
    }
}
