/*
 * Exercises the "002" content through a TestHost: casting sand export and silver grade commands,
 * forming, turning, charging, smelting and tapping the blast furnace, the hearth heap and its
 * reverberatory furnace, crucible alloying and liquation in the brick furnace, the sulfuric acid
 * apparatus, acid-proof liquid containers and client-side handbook data. Each test builds its own
 * host and drives it with command lines through Run, asserting on the reply text. Where the
 * replies don't show enough, it reaches into server block entities through Be or calls collectible
 * methods directly with slot indexes of the brick furnace. Coordinates are reused across tests
 * because each one starts from a new host.
 */
using System.IO;
using System.Linq;
using IndustrialStory;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Xunit;

namespace Tests
{
    public class Part002Tests
    {
        /// <summary>
        /// Reads the server world's block entity at a position and casts it with as, so a missing
        /// entity or one of another type gives null instead of an exception, and a caller that
        /// dereferences it fails there.
        /// </summary>
        static T Be<T>(TestHost h, int x, int y, int z) where T : BlockEntity => h.Session.Sapi.World.BlockAccessor.GetBlockEntity(new BlockPos(x, y, z)) as T;

        [Fact]
        public void CastExportAndSilverGrade()
        {
            var h = new TestHost("002");
            Assert.DoesNotContain("[Host Error]", h.All);
            Assert.Contains("No dynamically stamped casting sand", h.Run("tp 0.5 111 0.5", "/amcastexport"));
            var reply = h.Run("place industrialstory:castingsand-axe 2 111 2", "/amcastexport");
            // The export reply ends with the path of the written file on its own line, so the last
            // '\n'-separated piece is read back from disk and must contain a voxel key.
            var file = reply.Split('\n').Last();
            Assert.Contains("\"voxel1-0-0\"", File.ReadAllText(file));
            Assert.Contains("Set silver content to 25 per 100", h.Run("hold game:nugget-galena 3", "/amsilvergrade 25"));
            // The command takes a share per 100 and stores it on the held stack as a fraction: 25
            // per 100 becomes silverGrade 0.25.
            Assert.Equal(0.25, h.Session.PlayerState.Inventory.ActiveHotbarSlot.Itemstack.Attributes.GetDouble("silverGrade"));
            Assert.Contains("Error: Held item must be", h.Run("hold game:charcoal", "/amsilvergrade 10"));
        }
    
        /// <summary>
        /// Command lines that build a complete north-facing blast furnace around the core at
        /// (10,111,10): one granite brick just north of it at the same height, two one block up at
        /// (9,112,9) and (11,112,9), then a use on the core to form it.
        /// </summary>
        static readonly string[] BlastFurnace =
        {
            "place game:stonebricks-granite 10 111 9", "place game:stonebricks-granite 9 112 9", "place game:stonebricks-granite 11 112 9",
            "place industrialstory:blastfurnace-north 10 111 10", "look 10 111 10", "use"
        };

        [Fact]
        public void MultiblockFormsAndDismantles()
        {
            var h = new TestHost("002");
            // With only the core placed the reply counts 3, the three bricks that are still
            // absent; after they are placed the same use completes the structure.
            Assert.Contains("Structure incomplete: 3 blocks", h.Run("place industrialstory:blastfurnace-north 10 111 10", "look 10 111 10", "use"));
            Assert.Contains("Structure complete", h.Run(BlastFurnace));
            // Forming leaves a multiblock dummy at the brick (9,112,9), and that dummy has the air
            // input role.
            var dummy = Be<BEMultiblockDummy>(h, 9, 112, 9);
            Assert.Equal(EnumMultiblockIO.AirInput, dummy.IOType);
            Assert.Contains("Ready for a charge", h.Run("look 9 112 9", "info"));
            // The look target from the previous Run still applies, so break hits the dummy at
            // (9,112,9) and drops the plain brick; the other upper brick then reads as granite
            // bricks again and the core reports it is no longer formed.
            var broke = h.Run("break", "look 11 112 9", "info", "look 10 111 10", "info");
            Assert.Contains("Dropped 1x game:stonebricks-granite", broke);
            Assert.Contains("Granite bricks", broke);
            Assert.Contains("The structure is not formed.", broke);
        }

        [Fact]
        public void StructureTurnsWithTheCoresSide()
        {
            var h = new TestHost("002");
            // East is 270 degrees: the offset (x, y, z) stands at (-z, y, x).
            Assert.Contains("Structure complete", h.Run("place game:stonebricks-granite 41 111 40", "place game:stonebricks-granite 41 112 39",
                "place game:stonebricks-granite 41 112 41", "place industrialstory:blastfurnace-east 40 111 40", "look 40 111 40", "use"));
            // Traced through the rule above: a north brick at offset (0,0,-1) stands at (1,0,0),
            // and the first stack position, offset (0,1,-1) for a north core, maps to (1,1,0),
            // which from the east core at (40,111,40) is (41,112,40).
            Assert.Equal(new BlockPos(41, 112, 40), Be<BlockEntityBlastFurnace>(h, 40, 111, 40).StackPositions[0]);
        }

        [Fact]
        public void BlastFurnaceChargesSmeltsAndTaps()
        {
            var h = new TestHost("002");
            h.Run(BlastFurnace);
            // The player stands over x 10, z 9, the column of a north furnace's stack, so the
            // dropped hematite, charcoal and lime fall into the charge; 40 hematite nuggets show
            // as 200 of 2400 units of ore.
            var charged = h.Run("tp 10.5 114 9.5", "hold game:nugget-hematite 40", "drop", "hold game:charcoal 4", "drop", "hold game:lime 1", "drop", "wait 2", "info");
            Assert.Contains("Charge: 200/2400 units of Pig iron ore", charged);
            var be = Be<BlockEntityBlastFurnace>(h, 10, 111, 10);
            // Holding use for 4 s with a lit torch on the core lights the furnace.
            Assert.Contains("Used game:torch-basic-lit-up", h.Run("hold game:torch-basic-lit-up", "look 10 111 10", "use 4"));
            Assert.True(be.IsBurning);
            // Air blown into the air-input dummy reaches the furnace, which writes the 0.3 rate
            // into its saved tree as extraOxygenRate.
            Be<BEMultiblockDummy>(h, 9, 112, 9).BlowAirInto(h.Session.Sapi.World, new BlockPos(9, 112, 9), 0.3f, BlockFacing.NORTH);
            var tree = new Vintagestory.API.Datastructures.TreeAttribute();
            be.ToTreeAttributes(tree);
            Assert.Equal(0.3f, tree.GetFloat("extraOxygenRate"));
            // After 200 s of waiting the whole 200-unit charge has melted to pig iron.
            Assert.Contains("Molten: 200 units of Pig iron", h.Run("wait 200", "info"));
            // Called before any casting sand is placed below the furnace, tapping returns false.
            Assert.False(be.TryTapMoltenMetal(h.Session.ServerPlayer));
            // A channel directly south of and below the core, with an axe mold on each side of it
            // at the same height, to receive the tapped metal.
            h.Run("place industrialstory:castingsand-channel 10 110 11", "place industrialstory:castingsand-axe 9 110 11", "place industrialstory:castingsand-axe 11 110 11");
            // The tap needs the controller's front face (south for a north furnace).
            Assert.Contains("hammer-iron does nothing here", h.Run("sneak on", "hold game:hammer-iron", "look 10 111 10", "use"));
            Assert.Equal(200, be.MoltenUnits);
            // Adding south to look aims at the core's front face; sneaking and the hammer are
            // still set from the previous Run, so this use taps and the furnace drops from 200 to
            // 0 units.
            h.Run("look 10 111 10 south", "use");
            Assert.Equal(0, be.MoltenUnits);
            // The mold east of the channel reports full at 100 units, half of the 200 tapped.
            Assert.Contains("100/100 units of Pig iron", h.Run("look 11 110 11", "info"));
        }
    
        [Fact]
        public void CastComesOutOfTheMoldOnceCooled()
        {
            var h = new TestHost("002");
            h.Run("place industrialstory:castingsand-axe 11 110 11", "look 11 110 11", "hold nothing");
            var sand = Be<BlockEntityCastingSand>(h, 11, 110, 11);
            int amount = 100;
            // Metal goes straight into the block entity without a furnace: BeginFill at the centre
            // of the mold's top face, then 100 units of lead at 1200 degrees.
            sand.BeginFill(new Vec3d(11.5, 111, 11.5));
            sand.ReceiveLiquidMetal(Stack(h, "game:metalbit-lead"), ref amount, 1200);
            // With an empty hand, using the still liquid mold yields nothing; after 240 s it reads
            // hardened and a use moves one lead axe head into the inventory.
            Assert.Contains("Nothing to use", h.Run("use"));
            Assert.Contains("Hardened", h.Run("wait 240", "info"));
            Assert.Contains("1x game:axehead-lead", h.Run("use", "inv"));
        }

        [Fact]
        public void HearthHeapRoastsSmeltsPuddlesAndCools()
        {
            var h = new TestHost("002");
            // Two granite bricks flank the heap at (20,111,19) on the west and east, and the hatch
            // sits south of it at (20,111,20); a use on the hatch forms the structure.
            Assert.Contains("Structure complete", h.Run("place game:stonebricks-granite 19 111 19", "place game:stonebricks-granite 21 111 19",
                "place industrialstory:hearthheap 20 111 19", "place industrialstory:reverbhatch-north 20 111 20", "look 20 111 20", "use"));
            var heap = Be<BlockEntityHearthHeap>(h, 20, 111, 19);
            var world = h.Session.Sapi.World;
            // Local helper that looks up items only, size 1; inside this test it hides the
            // class-level Stack.
            ItemStack Stack(string code) => new ItemStack(world.GetItem(new AssetLocation(code)));
            Assert.True(heap.TryAddProcessable(Stack("game:nugget-galena")));
            // Pig iron is refused while the galena is in the heap; once the heap is empty again it
            // is accepted for puddling.
            Assert.False(heap.TryAddProcessable(Stack("industrialstory:ingot-pigiron")));
            // 51% after 490 s puts the whole roast near 960 s (490 / 0.51), so 480 s more finishes
            // it, and the product is taken at 1400 degrees.
            Assert.Contains("Roasting: 51%", h.Run("wait 490", "look 20 111 19", "info"));
            Assert.Contains("1x Roasted galena (1400°C)", h.Run("wait 480", "info"));
            // The roasted galena is taken out and put straight back, and the heap now smelts it:
            // 961 s later it holds 5 units of molten lead.
            Assert.True(heap.TryAddProcessable(heap.TakeItem()));
            Assert.Contains("5 units of molten Lead", h.Run("wait 961", "info"));
            // The east brick is now a multiblock dummy; a sneaking hammer use on it taps the lead
            // into the axe mold placed just below it.
            Assert.Contains("Used industrialstory:multiblock-dummy", h.Run("place industrialstory:castingsand-axe 21 110 19", "sneak on", "hold game:hammer-iron", "look 21 111 19", "use"));
            Assert.Contains("5/100 units of Lead", h.Run("look 21 110 19", "info"));
            Assert.Equal(HearthSlotCategory.Empty, heap.Category);
            Assert.True(heap.TryAddProcessable(Stack("industrialstory:ingot-pigiron")));
            // Puddling still reads 0% after 250 s, and 1200 s later the heap holds one rough
            // wrought iron ingot.
            Assert.Contains("Puddling: 0%", h.Run("wait 250", "look 20 111 19", "info"));
            Assert.Contains("1x Rough wrought iron ingot", h.Run("wait 1200", "info"));
            // Half an hour without heat takes 500 / 2 degrees off.
            Assert.Matches(@"\(11[45]\d°C\)", h.Run("look 19 111 19", "break", "wait 60", "look 20 111 19", "info"));
        }
    
        [Fact]
        public void HearthHeapTakesItemsByHandAndSpillsWhenBroken()
        {
            var h = new TestHost("002");
            // Each use while holding roasted galena moves one into the heap, so two uses leave 2
            // in it and the hand empty.
            var put = h.Run("place industrialstory:hearthheap 20 111 19", "look 20 111 19", "hold industrialstory:roasted-galena 2", "use", "use", "info");
            Assert.Contains("2x Roasted galena", put);
            // With an empty hand a use takes one back into hotbar slot 0, and breaking the heap
            // drops the one left in it.
            Assert.Contains("hotbar 0*: 1x industrialstory:roasted-galena", h.Run("use", "inv"));
            Assert.Contains("Dropped 1x industrialstory:roasted-galena", h.Run("break"));
        }

        [Fact]
        public void ReverberatoryFurnaceDismantlesWithoutItsHeap()
        {
            var h = new TestHost("002");
            Assert.Contains("Formed", h.Run("place game:stonebricks-granite 19 111 19", "place game:stonebricks-granite 21 111 19",
                "place industrialstory:hearthheap 20 111 19", "place industrialstory:reverbhatch-north 20 111 20", "look 20 111 20", "use", "info"));
            // Breaking the heap, a member of the formed structure, unforms it: 6 s later the hatch
            // reports not formed and the west brick reads as granite bricks again.
            var after = h.Run("look 20 111 19", "break", "wait 6", "look 20 111 20", "info", "look 19 111 19", "info");
            Assert.Contains("The structure is not formed.", after);
            Assert.Contains("Granite bricks", after);
        }

        /// <summary>
        /// Builds a stack of any collectible by code; only a positive silver value is written as
        /// silverGrade, so zero leaves the attribute unset.
        /// </summary>
        static ItemStack Stack(TestHost h, string code, int size = 1, double silver = 0)
        {
            var s = new ItemStack(h.Session.Sapi.World.GetCollectibleObject(new AssetLocation(code)), size);
            if (silver > 0) s.Attributes.SetDouble("silverGrade", silver);
            return s;
        }

        /// <summary>
        /// Places a brick furnace at (30,111,30) and fills slots directly: a burned crucible in
        /// slot 1 and the given stacks in slots 3, 4 and on, in order. Returns the block entity
        /// with the crucible's block cast to a smelting container, which the tests then call with
        /// the furnace's slots: slot 2 takes the smelted result.
        /// </summary>
        static (BlockEntityBrickFurnace, Vintagestory.GameContent.BlockSmeltingContainer) Furnace(TestHost h, params ItemStack[] cooking)
        {
            h.Run("place industrialstory:brickfurnace 30 111 30");
            var be = Be<BlockEntityBrickFurnace>(h, 30, 111, 30);
            be.Inventory[1].Itemstack = Stack(h, "game:crucible-burned");
            for (int i = 0; i < cooking.Length; i++) be.Inventory[3 + i].Itemstack = cooking[i];
            return (be, (Vintagestory.GameContent.BlockSmeltingContainer)be.Inventory[1].Itemstack.Collectible);
        }

        [Fact]
        public void CrucibleMakesModAlloysWithCatalystAndSilver()
        {
            var h = new TestHost("002");
            var w = h.Session.Sapi.World;
            var (be, crucible) = Furnace(h, Stack(h, "game:metalbit-copper", 18, 0.2), Stack(h, "game:metalbit-tin", 2));
            // Copper and tin in bronze proportions still lack the borax catalyst, so the output
            // text asks for it and CanSmelt is false.
            Assert.Equal("Needs 1 more Borax", crucible.GetOutputText(w, be, be.Inventory[1]));
            Assert.False(crucible.CanSmelt(w, be, be.Inventory[1].Itemstack, null));
            // Three borax in slot 5 satisfy the catalyst; smelting uses one, leaving the stack at
            // 2.
            be.Inventory[5].Itemstack = Stack(h, "game:powder-borax", 3);
            Assert.True(crucible.CanSmelt(w, be, be.Inventory[1].Itemstack, null));
            Assert.Equal(950, crucible.GetMeltingPoint(w, be, be.Inventory[1]));
            Assert.Equal(30, crucible.GetMeltingDuration(w, be, be.Inventory[1]));
            crucible.DoSmelt(w, be, be.Inventory[1], be.Inventory[2]);
            var output = be.Inventory[2].Itemstack;
            Assert.Equal("game:crucible-smelted", output.Collectible.Code.ToString());
            // 18 + 2 = 20 bits give 100 units, 5 units per bit; 90% copper and 10% tin fall in the
            // tin bronze ranges.
            Assert.Equal(100, output.Attributes.GetInt("units"));
            var metal = output.Attributes.GetItemstack("contents");
            Assert.Equal("game:ingot-tinbronze", metal.Collectible.Code.ToString());
            // Silver is averaged over all bits: 18 copper at 0.2 and 2 tin at 0 give 18 × 0.2 / 20
            // = 0.18.
            Assert.Equal(0.18, metal.Attributes.GetDouble("silverGrade"), 6);
            Assert.Equal(2, be.Inventory[5].Itemstack.StackSize);
            Assert.True(be.Inventory[3].Empty && be.Inventory[1].Empty);
        }

        [Fact]
        public void BrickFurnaceSmeltsTheCrucibleWhenLit()
        {
            var h = new TestHost("002");
            // The same fill as Furnace, but through the GUI: crucible to slot 1, copper and tin to
            // 3 and 4, borax to 5 and charcoal as fuel in slot 0.
            var filled = h.Run("place industrialstory:brickfurnace 30 111 30", "look 30 111 30", "use", "hold game:crucible-burned", "gui put 1",
                "hold game:metalbit-copper 18", "gui put 3", "hold game:metalbit-tin 2", "gui put 4", "hold game:powder-borax 3", "gui put 5",
                "hold game:charcoal 4", "gui put 0", "gui");
            Assert.Contains("Will create 100 units of tinbronze", filled);
            // Lit with a 4 s torch use, the furnace has finished after 60 s and the smelted
            // crucible is taken from output slot 2 into the empty hand.
            h.Run("hold game:torch-basic-lit-up", "use 4", "wait 60", "hold nothing", "gui take 2");
            var metal = h.Session.PlayerState.Inventory.ActiveHotbarSlot.Itemstack.Attributes.GetItemstack("contents");
            Assert.Equal("game:ingot-tinbronze", metal.Collectible.Code.ToString());
        }

        [Fact]
        public void CrucibleLooseOutputAndLiquation()
        {
            var h = new TestHost("002");
            var w = h.Session.Sapi.World;
            var (be, crucible) = Furnace(h, Stack(h, "game:metalbit-copper", 10), Stack(h, "game:metalbit-lead", 10));
            // Copper with lead is not an alloy but liquation mixture, and the result comes out as
            // loose bits: all 20 go back into slot 3 and slot 4 is emptied.
            Assert.Equal("Will produce 20 Liquation mixture bit", crucible.GetOutputText(w, be, be.Inventory[1]));
            crucible.DoSmelt(w, be, be.Inventory[1], be.Inventory[2]);
            Assert.Equal("20x industrialstory:metalbit-liquationmixture", be.Inventory[3].Itemstack.ToString());
            Assert.True(be.Inventory[4].Empty);

            be.Inventory[3].Itemstack = Stack(h, "industrialstory:metalbit-liquationmixture", 10, 0.1);
            be.Inventory[1].Itemstack = Stack(h, "game:crucible-burned");
            // 10 mixture bits at silver 0.1 liquate into 35 units of lead in the crucible plus 3
            // loose copper bits, which land in slot 7.
            Assert.Equal("Will liquate into 35 units of lead and 3 copper bits", crucible.GetOutputText(w, be, be.Inventory[1]));
            crucible.DoSmelt(w, be, be.Inventory[1], be.Inventory[2]);
            var lead = be.Inventory[2].Itemstack.Attributes.GetItemstack("contents");
            Assert.Equal("game:ingot-lead", lead.Collectible.Code.ToString());
            Assert.Equal(35, be.Inventory[2].Itemstack.Attributes.GetInt("units"));
            // The silver of 10 bits × 5 = 50 units is concentrated into the 35 lead units: 0.1 ×
            // 50 / 35 ≈ 0.143.
            Assert.Equal(0.1 * 50 / 35, lead.Attributes.GetDouble("silverGrade"), 6);
            Assert.Equal("3x game:metalbit-copper", be.Inventory[7].Itemstack.ToString());
            Assert.True(be.Inventory[3].Empty && be.Inventory[1].Empty);
        }
    
        [Fact]
        public void ApparatusMakesSulfuricAcidIntoTheReceivingFlask()
        {
            var h = new TestHost("002");
            // The reaction vessel sits on the brick furnace and is followed eastward by the
            // condenser and the receiving flask; 10 water and 10 sulfur go into the vessel, which
            // then waits for heat.
            var put = h.Run("place industrialstory:brickfurnace 40 111 40", "place industrialstory:reactionvessel 40 112 40", "place industrialstory:condenser 41 112 40",
                "place industrialstory:receivingflask 42 112 40", "look 40 112 40", "hold game:waterportion 10", "use", "hold game:powder-sulfur 10", "use", "info");
            Assert.Contains("Waiting to start: industrialstory:sulfuricacid", put);
            // Fuel and a 4 s torch use on the furnace below, then 30 s of waiting, bring 0.1 L of
            // acid into the flask at (42,112,40).
            h.Run("look 40 111 40", "hold game:charcoal 4", "use", "gui put 0", "hold game:torch-basic-lit-up", "use 4", "wait 30");
            Assert.Contains("0.1 L of Sulfuric acid", h.Run("look 42 112 40", "info"));
            // A bucket can't take acid from the flask, while a held glass flask fills with it.
            Assert.Contains("bucket-empty does nothing here", h.Run("hold game:bucket-empty", "use"));
            h.Run("hold industrialstory:glassflask", "use");
            var flask = h.Session.PlayerState.Inventory.ActiveHotbarSlot.Itemstack;
            Assert.Equal("industrialstory:sulfuricacidportion", flask.Attributes.GetString("contentCode"));
        }

        [Fact]
        public void CorrosiveLiquidsOnlyGoIntoAcidProofContainers()
        {
            var h = new TestHost("002");
            var bucket = Stack(h, "game:bucket-empty");
            var flask = Stack(h, "industrialstory:glassflask");
            var acid = Stack(h, "industrialstory:sulfuricacidportion", 100);
            // TryPutLiquid returns the amount moved: the bucket takes 0 of the acid and all 100 of
            // the water, the glass flask all 100 of the acid.
            Assert.Equal(0, ((Vintagestory.GameContent.BlockLiquidContainerBase)bucket.Collectible).TryPutLiquid(bucket, acid, 1));
            Assert.Equal(100, ((Vintagestory.GameContent.BlockLiquidContainerBase)bucket.Collectible).TryPutLiquid(bucket, Stack(h, "game:waterportion", 100), 1));
            Assert.Equal(100, ((Vintagestory.GameContent.BlockLiquidContainerBase)flask.Collectible).TryPutLiquid(flask, acid, 1));
            var handbook = new Vintagestory.GameContent.CollectibleBehaviorHandbookTextAndExtraInfo(acid.Collectible);
            var all = new[] { Stack(h, "game:bucket-empty"), Stack(h, "industrialstory:glassflask"), Stack(h, "game:charcoal") };
            // The handbook lists only acid-proof containers for acid, while water lists both;
            // charcoal, not a container, appears in neither.
            Assert.Equal(new[] { "Glass flask" }, handbook.addStorableInfo(acid, all));
            Assert.Equal(new[] { "Bucket", "Glass flask" }, handbook.addStorableInfo(Stack(h, "game:waterportion"), all));
        }

        [Fact]
        public void HeldFlaskPoursAcidOnlyIntoAnAcidProofPlacedContainer()
        {
            var h = new TestHost("002");
            // A placed bucket and a placed receiving flask, and a glass flask in hand filled with
            // 10 acid portions, which show as 0.1 L.
            h.Run("place game:bucket-empty 44 112 40", "place industrialstory:receivingflask 46 112 40", "hold industrialstory:glassflask");
            var flask = h.Session.PlayerState.Inventory.ActiveHotbarSlot.Itemstack;
            ((Vintagestory.GameContent.BlockLiquidContainerBase)flask.Collectible).TryPutLiquid(flask, Stack(h, "industrialstory:sulfuricacidportion", 10), 1);
            h.Run("look 44 112 40", "use");
            // Pouring into the bucket moves nothing; pouring into the receiving flask moves all
            // 0.1 L and leaves the held flask at 0 litres.
            Assert.True(Be<Vintagestory.GameContent.BlockEntityBucket>(h, 44, 112, 40).Inventory[0].Empty);
            Assert.Contains("0.1 L of Sulfuric acid", h.Run("look 46 112 40", "use", "info"));
            Assert.Equal(0, flask.Attributes.GetFloat("litres"), 3);
        }

        [Fact]
        public void JoiningPlayerGetsRecipesAndHandbookInfo()
        {
            var h = new TestHost("002");
            var client = h.Session.Capi.World;
            // The alloy handbook behaviour is attached on the client world only; the same item on
            // the server world has none.
            Assert.NotNull(client.GetItem(new AssetLocation("game:ingot-copper")).GetBehavior<CollectibleBehaviorCrucibleAlloyHandbook>());
            Assert.Null(h.Session.Sapi.World.GetItem(new AssetLocation("game:ingot-copper")).GetBehavior<CollectibleBehaviorCrucibleAlloyHandbook>());
            Assert.Contains("Crucible alloy Tin bronze ingot: Copper bit 85-95%, Tin bit 5-15%; catalysts: Borax", h.Run("hold game:ingot-tinbronze", "tooltip"));
            Assert.Contains("Reaction: Water + Sulfur -> Sulfuric acid in the reactionvessel at 300°C", h.Run("hold game:powder-sulfur", "tooltip"));
            // The reaction's output is in the set of codes collected for the apparatus recipes.
            Assert.Contains("industrialstory:sulfuricacidportion", ApparatusRecipeSystem.InvolvedCollectibleCodes);
        }
    }
}
