/*
 * Gives each registered block, block entity, item and behaviour class name a type of its own. Each
 * type inherits all behaviour from its Vintage Story base unchanged, so blocks of these classes
 * act like plain blocks.
 */
using Vintagestory.API.Common;

namespace IndustrialStory
{
    // Classes IndustrialStoryModSystem registers whose members nothing in this mod calls: each is
    // the plainest subclass of the base its registration needs, with no behaviour of its own.

    public class BlockPitFurnace : Block { }
    public class BlockRoastingHeap : Block { }
    public class BlockCupel : Block { }
    public class BlockImpregnatedCupel : Block { }
    public class BlockSmallSmelter : Block { }
    public class BlockRetortSmelter : Block { }
    public class BlockDistillationSmelter : Block { }
    public class BlockStackKiln : Block { }
    public class BlockReverbHatch : Block { }
    public class BlockWindFurnaceFirebox : Block { }
    public class BlockSaggar : Block { }
    public class BlockGraphiteCrucibleUnseasoned : Block { }
    public class BlockPlateGlassTable : Block { }
    public class BlockStove : Block { }
    public class BlockStoveTop : Block { }
    public class ApparatusCondenser : Block { }
    public class BlockGlassware : Block { }

    /// <summary>
    /// These block entities add no fields and override no save or load method, so they keep only
    /// what BlockEntity itself stores.
    /// </summary>
    public class BlockEntityPitFurnace : BlockEntity { }
    public class BlockEntityRoastingHeap : BlockEntity { }
    public class BlockEntitySmallSmelter : BlockEntity { }
    public class BlockEntityRetortSmelter : BlockEntity { }
    public class BlockEntityDistillationSmelter : BlockEntity { }
    public class BlockEntityStackKiln : BlockEntity { }
    public class BlockEntityWindFurnace : BlockEntity { }
    public class BlockEntitySaggar : BlockEntity { }
    public class BlockEntityPlateGlassTable : BlockEntity { }
    public class BlockEntityStove : BlockEntity { }

    /// <summary>
    /// The items likewise override nothing, so held use, info text and crafting run through Item's
    /// own code.
    /// </summary>
    public class ItemHeatingPan : Item { }
    public class ItemStoneHammer : Item { }
    public class ItemMetalMass : Item { }
    public class ItemCrushedStone : Item { }
    public class ItemShockableQuartz : Item { }
    public class ItemMeteoricIronPiece : Item { }
    public class ItemMeteoricIronLayer : Item { }
    public class ItemMeteoricIronDrawn : Item { }
    public class ItemRoastableNugget : Item { }

    public class BehaviorAdvancedGroundProcessable : CollectibleBehavior
    {
        /// <summary>
        /// The constructor only hands the collectible to the base class, so attaching this
        /// behaviour changes nothing about the item.
        /// </summary>
        public BehaviorAdvancedGroundProcessable(CollectibleObject collObj) : base(collObj) { }
    }
}
