/*
 * Maps the string class names used in block, item, entity and behavior asset definitions to this
 * mod's C# types, so the game can create those types when it loads the assets. Start runs on both
 * client and server, so both sides get the same registrations.
 */
using GardaRio.BlockEntities;
using GardaRio.Blocks;
using GardaRio.Entities;
using GardaRio.Items;
using GardaRio.Behaviors;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace GardaRio
{
    public class GardaRioModSystem : ModSystem
    {
        /// <summary>
        /// Each key must exactly match the class name written in the asset JSON. A key registered
        /// nowhere leaves that asset unable to resolve its class.
        /// </summary>
        public override void Start(ICoreAPI api)
        {
            api.RegisterItemClass("ItemCannedFood", typeof(ItemCannedFood));
            api.RegisterItemClass("ItemCanningTongs", typeof(ItemCanningTongs));
            api.RegisterBlockClass("BlockOpenedCan", typeof(BlockOpenedCan));
            api.RegisterBlockClass("BlockPreservedCan", typeof(BlockPreservedCan));
            api.RegisterBlockClass("BlockJar", typeof(BlockJar));
            api.RegisterBlockEntityClass("BlockEntityPreservedCan", typeof(BlockEntityPreservedCan));
            // Collectible behaviors are registered apart from block and item classes;
            // "CanOpenPreserved" is the key an item's behavior list names.
            api.RegisterCollectibleBehaviorClass("CanOpenPreserved", typeof(CollectibleBehaviorCanOpenPreserved));
            // The can press is split into a base and a top block, and each has its own block
            // entity class.
            api.RegisterBlockClass("BlockCanPress",    typeof(BlockCanPress));
            api.RegisterBlockClass("BlockCanPressTop", typeof(BlockCanPressTop));
            api.RegisterBlockEntityClass("BlockEntityCanPress",    typeof(BlockEntityCanPress));
            api.RegisterBlockEntityClass("BlockEntityCanPressTop", typeof(BlockEntityCanPressTop));
            api.RegisterBlockClass("BlockCanningBench", typeof(BlockCanningBench));
            api.RegisterBlockEntityClass("BlockEntityCanningBench", typeof(BlockEntityCanningBench));
            api.RegisterBlockClass("BlockPressureCooker", typeof(BlockPressureCooker));
            api.RegisterBlockEntityClass("BlockEntityPressureCooker", typeof(BlockEntityPressureCooker));
            api.RegisterBlockClass("BlockCanningPot", typeof(BlockCanningPot));
            api.RegisterBlockEntityClass("BlockEntityCanningPot", typeof(BlockEntityCanningPot));
            api.RegisterEntity("EntityThrownEmptyCan", typeof(EntityThrownEmptyCan));
        }
    }
}
