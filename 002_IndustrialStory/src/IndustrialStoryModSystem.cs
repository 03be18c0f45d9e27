/*
 * Sets up the mod on each side. Start registers the block, block entity, behavior and item classes
 * and a network channel on both sides. The server loads the apparatus recipes, the crucible alloy
 * recipes and the furnace recipe registries in AssetsFinalize, and it sends the apparatus recipes
 * and the crucible alloy JSON to each player who joins. The client builds its copies from those
 * packets and then attaches handbook behaviors to the collectibles involved. The plate glass and
 * casting sand mold data load on both sides. The server also adds two privileged debug chat
 * commands.
 */
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace IndustrialStory;

public class IndustrialStoryModSystem : ModSystem
{
    private ICoreAPI api;

    /// <summary>
    /// The four small-smelter-type registries share one class and differ only by the recipe asset
    /// folder passed in AssetsFinalize. Like the blast furnace registry, they are built only on the
    /// server.
    /// </summary>
    public SmallSmelterRecipeRegistry SmelterRecipeRegistry { get; private set; }
    public SmallSmelterRecipeRegistry BloomeryRecipeRegistry { get; private set; }
    public SmallSmelterRecipeRegistry RetortRecipeRegistry { get; private set; }
    public SmallSmelterRecipeRegistry DistillationRecipeRegistry { get; private set; }
    public BlastFurnaceRecipeRegistry BlastFurnaceRecipeRegistry { get; private set; }
    /// <summary>
    /// Built from assets on the server, and replaced on the client by a fresh instance each time a
    /// crucible alloy sync packet arrives.
    /// </summary>
    public CrucibleAlloyRecipeRegistry CrucibleAlloyRegistry { get; private set; }
    /// <summary>
    /// Built on both sides in AssetsFinalize, unlike the server-only registries above.
    /// </summary>
    public PlateGlassRecipeRegistry PlateGlassRegistry { get; private set; }

    public override void StartPre(ICoreAPI api)
    {
        base.StartPre(api);
        // Adding the name lets stacks that differ only in this attribute still compare as equal.
        // GlobalConstants is static, so when more than one side starts in the same process, the
        // check stops the name from being appended twice.
        if (!GlobalConstants.IgnoredStackAttributes.Contains("reverbRoastHours"))
        {
            GlobalConstants.IgnoredStackAttributes =
                GlobalConstants.IgnoredStackAttributes.Append("reverbRoastHours");
        }
    }

    public override void Start(ICoreAPI api)
    {
        base.Start(api);
        this.api = api;

        // The string names are the class codes that asset JSON refers to, so renaming one here
        // means changing every asset that uses it.
        api.RegisterBlockClass("BlockPitFurnace", typeof(BlockPitFurnace));
        api.RegisterBlockEntityClass("PitFurnace", typeof(BlockEntityPitFurnace));

        api.RegisterBlockClass("BlockRoastingHeap", typeof(BlockRoastingHeap));
        api.RegisterBlockEntityClass("RoastingHeap", typeof(BlockEntityRoastingHeap));

        api.RegisterBlockClass("BlockBrickFurnace", typeof(BlockBrickFurnace));
        api.RegisterBlockEntityClass("BrickFurnace", typeof(BlockEntityBrickFurnace));

        api.RegisterBlockClass("BlockCupel", typeof(BlockCupel));
        api.RegisterBlockClass("BlockImpregnatedCupel", typeof(BlockImpregnatedCupel));

        api.RegisterBlockClass("BlockSmallSmelter", typeof(BlockSmallSmelter));
        api.RegisterBlockEntityClass("SmallSmelter", typeof(BlockEntitySmallSmelter));

        // Copper smelter shares Small Smelter's block and block entity classes
        api.RegisterBlockClass("BlockCopperSmelter", typeof(BlockSmallSmelter));
        api.RegisterBlockEntityClass("CopperSmelter", typeof(BlockEntitySmallSmelter));


        api.RegisterBlockClass("BlockCastingSand", typeof(BlockCastingSand));
        api.RegisterBlockEntityClass("CastingSand", typeof(BlockEntityCastingSand));

        api.RegisterBlockBehaviorClass("MultiblockBehavior", typeof(MultiblockBehavior));
        api.RegisterBlockClass("BlockMultiblockDummy", typeof(BlockMultiblockDummy));
        api.RegisterBlockEntityClass("BEMultiblockDummy", typeof(BEMultiblockDummy));

        api.RegisterBlockClass("BlockRetortSmelter", typeof(BlockRetortSmelter));
        api.RegisterBlockEntityClass("RetortSmelter", typeof(BlockEntityRetortSmelter));

        api.RegisterBlockClass("BlockDistillationSmelter", typeof(BlockDistillationSmelter));
        api.RegisterBlockEntityClass("DistillationSmelter", typeof(BlockEntityDistillationSmelter));

        api.RegisterBlockClass("BlockStackKiln", typeof(BlockStackKiln));
        api.RegisterBlockEntityClass("StackKiln", typeof(BlockEntityStackKiln));

        api.RegisterBlockClass("BlockReverbHatch", typeof(BlockReverbHatch));
        api.RegisterBlockEntityClass("ReverberatoryFurnace", typeof(BlockEntityReverberatoryFurnace));

        api.RegisterBlockClass("BlockHearthHeap", typeof(BlockHearthHeap));
        api.RegisterBlockEntityClass("HearthHeap", typeof(BlockEntityHearthHeap));

        api.RegisterBlockClass("BlockBlastFurnace", typeof(BlockBlastFurnace));
        api.RegisterBlockEntityClass("BlastFurnace", typeof(BlockEntityBlastFurnace));

        api.RegisterBlockClass("BlockWindFurnaceFirebox", typeof(BlockWindFurnaceFirebox));
        api.RegisterBlockEntityClass("WindFurnace", typeof(BlockEntityWindFurnace));

        api.RegisterBlockClass("BlockSaggar", typeof(BlockSaggar));
        api.RegisterBlockEntityClass("Saggar", typeof(BlockEntitySaggar));

        api.RegisterBlockClass("BlockGraphiteCrucibleUnseasoned", typeof(BlockGraphiteCrucibleUnseasoned));

        // Registered as a collectible behavior, so items or blocks take it through their behaviors
        // list rather than as their class.
        api.RegisterCollectibleBehaviorClass("AdvancedGroundProcessable", typeof(BehaviorAdvancedGroundProcessable));

        api.RegisterBlockClass("BlockPlateGlassTable", typeof(BlockPlateGlassTable));
        api.RegisterBlockEntityClass("PlateGlassTable", typeof(BlockEntityPlateGlassTable));


        api.RegisterBlockClass("BlockStove", typeof(BlockStove));
        api.RegisterBlockClass("BlockStoveTop", typeof(BlockStoveTop));
        api.RegisterBlockEntityClass("Stove", typeof(BlockEntityStove));

        // The reaction vessel and the receiving flask each get a block entity, while the condenser
        // is registered as a block class only.
        api.RegisterBlockClass("ApparatusReactionVessel", typeof(ApparatusReactionVessel));
        api.RegisterBlockEntityClass("ApparatusReactionVesselEntity", typeof(ApparatusReactionVesselEntity));

        api.RegisterBlockClass("ApparatusCondenser", typeof(ApparatusCondenser));

        api.RegisterBlockClass("ApparatusReceivingFlask", typeof(ApparatusReceivingFlask));
        api.RegisterBlockEntityClass("ApparatusReceivingFlaskEntity", typeof(ApparatusReceivingFlaskEntity));

        api.RegisterBlockClass("BlockGlassware", typeof(BlockGlassware));

        api.RegisterItemClass("ItemHeatingPan", typeof(ItemHeatingPan));
        api.RegisterItemClass("ItemStoneHammer", typeof(ItemStoneHammer));
        api.RegisterItemClass("ItemMetalMass", typeof(ItemMetalMass));
        api.RegisterItemClass("ItemCrushedStone", typeof(ItemCrushedStone));
        api.RegisterItemClass("ItemShockableQuartz", typeof(ItemShockableQuartz));
        api.RegisterItemClass("ItemMeteoricIronPiece", typeof(ItemMeteoricIronPiece));
        api.RegisterItemClass("ItemMeteoricIronLayer", typeof(ItemMeteoricIronLayer));
        api.RegisterItemClass("ItemMeteoricIronDrawn", typeof(ItemMeteoricIronDrawn));
        api.RegisterItemClass("ItemRoastableNugget", typeof(ItemRoastableNugget));

        // The channel and both message types are registered here in Start on both sides, so the
        // server sender and the client handlers get the same channel by name and agree on its
        // message types.
        api.Network.RegisterChannel(ApparatusChannel)
            .RegisterMessageType<ApparatusRecipeSyncPacket>()
            .RegisterMessageType<CrucibleAlloySyncPacket>();
    }

    /// <summary>
    /// Channel name shared by the server-side sends and the client-side handlers.
    /// </summary>
    private const string ApparatusChannel = "industrialstoryapparatus";

    public override void StartServerSide(ICoreServerAPI sapi)
    {
        base.StartServerSide(sapi);
        // Each joining player gets the current apparatus recipe domains and JSON from
        // ApparatusRecipeSystem, followed by the crucible alloy JSON, because the client builds
        // neither from assets.
        sapi.Event.PlayerNowPlaying += player =>
        {
            sapi.Network.GetChannel(ApparatusChannel).SendPacket(new ApparatusRecipeSyncPacket
            {
                Domains = ApparatusRecipeSystem.SyncDomains.ToArray(),
                Jsons = ApparatusRecipeSystem.SyncJsons.ToArray()
            }, player);
            // If the server registry has not been built, an empty array is sent, and the client
            // still replaces its registry and clears its metal alloy list.
            sapi.Network.GetChannel(ApparatusChannel).SendPacket(new CrucibleAlloySyncPacket
            {
                Jsons = CrucibleAlloyRegistry?.SyncJsons.ToArray() ?? System.Array.Empty<string>()
            }, player);
        };

        // Debug: exports the nearest dynamically stamped casting sand shape to a JSON file for extraction
        sapi.ChatCommands.Create("amcastexport")
            .WithDescription("Export the nearest dynamically stamped casting sand mold shape to a JSON file")
            .RequiresPrivilege(Privilege.gamemode)
            .HandleWith(args =>
            {
                // Console and non-player callers are rejected because the search is centred on the
                // caller's position.
                if (args.Caller.Player is not IServerPlayer player) return TextCommandResult.Error("Must be run by a player");

                BlockEntityCastingSand mold = null;
                var center = player.Entity.Pos.AsBlockPos;
                // Scans a 9 by 7 by 9 box (dx and dz from -4 to 4, dy from -3 to 3) around the
                // player's block. The mold == null test in all three loop conditions stops the
                // scan at the first match in loop order.
                for (int dx = -4; dx <= 4 && mold == null; dx++)
                for (int dy = -3; dy <= 3 && mold == null; dy++)
                for (int dz = -4; dz <= 4 && mold == null; dz++)
                {
                    var pos = center.AddCopy(dx, dy, dz);
                    // Only casting sand that reports HasDynamicMold counts; other block entities
                    // and plain casting sand are skipped.
                    if (sapi.World.BlockAccessor.GetBlockEntity(pos) is BlockEntityCastingSand c && c.HasDynamicMold)
                    {
                        mold = c;
                    }
                }
                if (mold == null) return TextCommandResult.Error("No dynamically stamped casting sand block found within 4 blocks");

                // A null result from ExportShapeJson is reported as a failure, and the details are
                // left to the server log.
                string file = mold.ExportShapeJson();
                if (file == null) return TextCommandResult.Error("Export failed - see server log");
                return TextCommandResult.Success($"Shape exported to:\n{file}");
            });

        // Debug: set the silver content (parts per 100) on a held roasted copper/lead nugget
        sapi.ChatCommands.Create("amsilvergrade")
            .WithDescription("Debug: set silver content (parts per 100) on held roasted copper/lead ore")
            .RequiresPrivilege(Privilege.gamemode)
            .WithArgs(sapi.ChatCommands.Parsers.Int("partsPer100"))
            .HandleWith(args =>
            {
                if (args.Caller.Player is not IServerPlayer player) return TextCommandResult.Error("Must be run by a player");
                // The checks go by substrings of the code path. An empty hand gives an empty path,
                // which matches no test and returns the error.
                var slot = player.InventoryManager.ActiveHotbarSlot;
                var itemstack = slot?.Itemstack;
                string path = itemstack?.Collectible?.Code?.Path ?? "";
                bool isTetrahedriteGalena = path.Contains("tetrahedrite") || path.Contains("galena");
                // Copper or lead may appear anywhere in the path, but the path must begin with
                // "roasted-" or "metalbit-". For example, a path starting "metalbit-lead" passes,
                // while a copper path without either prefix fails this test.
                bool isRoastedCopperLeadNugget = (path.Contains("copper") || path.Contains("lead")) && (path.StartsWith("roasted-") || path.StartsWith("metalbit-"));
                bool isLiquationMixture = path.Contains("liquationmixture");
                if (!isTetrahedriteGalena && !isRoastedCopperLeadNugget && !isLiquationMixture)
                {
                    return TextCommandResult.Error("Held item must be tetrahedrite/galena ore, nugget or crushed; a roasted copper/lead nugget or crushed; a copper/lead bit; or a liquation mixture item");
                }
                // The value is stored as a fraction, so 25 becomes 0.25 under "silverGrade". It is
                // not range-checked, so 150 stores 1.5 and -5 stores -0.05.
                int partsPer100 = (int)args[0];
                itemstack.Attributes.SetDouble("silverGrade", partsPer100 / 100.0);
                // Marking the slot dirty makes the changed attribute reach the player's inventory.
                slot.MarkDirty();
                return TextCommandResult.Success($"Set silver content to {partsPer100} per 100 on {itemstack.GetName()}");
            });
    }

    public override void StartClientSide(ICoreClientAPI capi)
    {
        base.StartClientSide(capi);
        // Both handlers run on the client channel that Start registered, one for each message type
        // the server sends on join.
        capi.Network.GetChannel(ApparatusChannel)
            .SetMessageHandler<ApparatusRecipeSyncPacket>(packet => OnApparatusRecipeSync(capi, packet))
            .SetMessageHandler<CrucibleAlloySyncPacket>(packet => OnCrucibleAlloySync(capi, packet));
    }

    private void OnApparatusRecipeSync(ICoreClientAPI capi, ApparatusRecipeSyncPacket packet)
    {
        // Recipes are loaded from the packet and registered against the client world before
        // handbook behaviors are attached by matching codes against
        // ApparatusRecipeSystem.InvolvedCollectibleCodes.
        ApparatusRecipeSystem.LoadFromSync(packet.Domains, packet.Jsons);
        ApparatusRecipeSystem.RegisterRecipes(capi.World);
        AttachChemistryHandbookBehaviors(capi);
    }

    private void OnCrucibleAlloySync(ICoreClientAPI capi, CrucibleAlloySyncPacket packet)
    {
        // A fresh registry per packet means a repeated sync replaces the earlier recipes instead
        // of adding to them. The metal alloy list reached through ApiAdditions is then cleared
        // before behaviors are attached.
        CrucibleAlloyRegistry = new CrucibleAlloyRecipeRegistry(capi);
        CrucibleAlloyRegistry.LoadFromSync(packet.Jsons);
        ApiAdditions.GetMetalAlloys(capi).Clear();
        AttachCrucibleAlloyHandbookBehaviors(capi);
    }

    private void AttachCrucibleAlloyHandbookBehaviors(ICoreAPI api)
    {
        // involved gathers every collectible that will get the handbook behavior; as a set it
        // drops an item that appears in several recipes. metals gathers metal family names for the
        // ingot and metal bit sweep below.
        var involved = new System.Collections.Generic.HashSet<CollectibleObject>();
        var metals = new System.Collections.Generic.HashSet<string>();

        // Adds a recipe output or metal ingredient and records its metal family when
        // GetMetalFamily returns one. A null collectible from an unresolved stack is ignored.
        void addWithMetal(CollectibleObject coll)
        {
            if (coll == null) return;
            involved.Add(coll);
            var metal = CollectibleBehaviorCrucibleAlloyHandbook.GetMetalFamily(coll);
            if (metal != null) metals.Add(metal);
        }

        foreach (var recipe in CrucibleAlloyRegistry.Recipes)
        {
            addWithMetal(recipe.Output?.ResolvedItemstack?.Collectible);
            foreach (var i in recipe.MetalIngredients ?? System.Array.Empty<CrucibleMetalIngredient>())
            {
                addWithMetal(i.ResolvedCollectible);
            }
            // Catalysts get the behavior but contribute no metal family.
            foreach (var c in recipe.Catalysts)
            {
                if (c.ResolvedCollectible != null) involved.Add(c.ResolvedCollectible);
            }
        }
        // Also includes every ingot or metalbit item whose last code part is a collected family.
        // For example, if "tinbronze" was collected, "ingot-tinbronze" and "metalbit-tinbronze"
        // are included.
        if (metals.Count > 0)
        {
            foreach (var it in api.World.Items)
            {
                if (it?.Code == null) continue;
                var ns = it.FirstCodePart();
                if ((ns == "ingot" || ns == "metalbit") && metals.Contains(it.LastCodePart())) involved.Add(it);
            }
        }
        foreach (var c in involved)
        {
            // Collectibles that already carry the behavior are skipped so a repeated sync does not
            // add it twice. The result of Append is assigned back to the collectible.
            if (c.GetBehavior<CollectibleBehaviorCrucibleAlloyHandbook>() != null) continue;
            c.CollectibleBehaviors = c.CollectibleBehaviors.Append(new CollectibleBehaviorCrucibleAlloyHandbook(c));
        }
    }

    private static void AttachChemistryHandbookBehaviors(ICoreAPI api)
    {
        // Scans every collectible in the world and matches on the full code string, domain
        // included, against the involved codes.
        foreach (var coll in api.World.Collectibles)
        {
            var code = coll?.Code?.ToString();
            if (code == null || !ApparatusRecipeSystem.InvolvedCollectibleCodes.Contains(code)) continue;
            if (coll.GetBehavior<CollectibleBehaviorChemistryHandbook>() != null) continue;
            coll.CollectibleBehaviors = coll.CollectibleBehaviors.Append(new CollectibleBehaviorChemistryHandbook(coll));
        }
    }

    public override void AssetsFinalize(ICoreAPI api)
    {
        base.AssetsFinalize(api);

        PlateGlassRegistry = new PlateGlassRecipeRegistry(api);
        PlateGlassRegistry.LoadRecipes();

        // Populated on both sides before the side-specific branches below.
        CastingSandMoldRegistry.PopulateRegistry(api);

        // Client receives recipes from server packet; server and singleplayer load them here.
        if (api.Side == EnumAppSide.Server)
        {
            ApparatusRecipeSystem.RegisterRecipes(api.World);
        }

        // Server-only registries. The client gets CrucibleAlloyRegistry from the sync packet and
        // leaves the smelter, bloomery, retort, distillation and blast furnace registries null.
        if (api.Side == EnumAppSide.Server)
        {
            CrucibleAlloyRegistry = new CrucibleAlloyRecipeRegistry(api);
            CrucibleAlloyRegistry.LoadRecipes();

            // Each small-smelter-type registry reads its own subfolder of the recipes asset
            // category, e.g. "recipes/smelter/" here.
            SmelterRecipeRegistry = new SmallSmelterRecipeRegistry(api, AssetCategory.recipes.Code + "/smelter/");
            SmelterRecipeRegistry.LoadRecipes();

            BloomeryRecipeRegistry = new SmallSmelterRecipeRegistry(api, AssetCategory.recipes.Code + "/bloomery/");
            BloomeryRecipeRegistry.LoadRecipes();

            RetortRecipeRegistry = new SmallSmelterRecipeRegistry(api, AssetCategory.recipes.Code + "/retort/");
            RetortRecipeRegistry.LoadRecipes();

            DistillationRecipeRegistry = new SmallSmelterRecipeRegistry(api, AssetCategory.recipes.Code + "/distillation/");
            DistillationRecipeRegistry.LoadRecipes();

            this.BlastFurnaceRecipeRegistry = new BlastFurnaceRecipeRegistry(api, AssetCategory.recipes.Code + "/blastfurnace/");
            this.BlastFurnaceRecipeRegistry.LoadRecipes();

            // Both removals run only on the server, after the registries have loaded.
            DisableCeramicMoldClayforming(api);
            DisableVanillaChromiumTanning(api);
        }
    }

    // Clay is no longer a valid mold material - ceramic molds are only creatable with casting sand
    private static void DisableCeramicMoldClayforming(ICoreAPI api)
    {
        // RemoveAll edits the clayforming list reached through ApiAdditions in place. Output paths
        // beginning "toolmold-" or "tablewaremold-" are dropped, recipes with a null output are
        // kept, and the notification is logged only when at least one recipe was removed.
        int removed = ApiAdditions.GetClayformingRecipes(api).RemoveAll(r =>
        {
            var outputPath = r?.Output?.Code?.Path;
            return outputPath != null && (outputPath.StartsWith("toolmold-") || outputPath.StartsWith("tablewaremold-"));
        });
        if (removed > 0)
        {
            api.Logger.Notification($"[IndustrialStory] Disabled {removed} ceramic mold clayforming recipes (replaced by casting sand molds).");
        }
    }

    // Chromium-tanned hides are produced by barrel tanning instead of cooking recipes
    private static void DisableVanillaChromiumTanning(ICoreAPI api)
    {
        // The == true comparison turns a null anywhere in the chain into false, so recipes without
        // a CooksInto code are kept.
        int removed = ApiAdditions.GetCookingRecipes(api).RemoveAll(r =>
            r?.CooksInto?.Code?.Path?.StartsWith("hide-chromium") == true
        );
        if (removed > 0)
        {
            api.Logger.Notification($"[IndustrialStory] Disabled {removed} vanilla chromium tanning cooking recipes (replaced by barrel tanning).");
        }
    }
}
