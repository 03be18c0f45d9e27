/*
 * Checks part 005's magic items through a booted host: tablet, lacrima, bag and robe tooltips,
 * robe pickup and repair crafting, loading of the robe's stat modifiers, and a settings packet
 * from server to client. Each test boots its own TestHost, and booting a new one shuts the
 * previous session down. Host commands are run as text lines, and Run returns only what those
 * lines printed.
 */
using Newtonsoft.Json.Linq;
using rustboundmagic.src;
using rustboundmagic.src.common.item.wearable;
using rustboundmagic.src.system;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Xunit;

namespace Tests
{
    public class Part005Tests
    {
        /// <summary>
        /// Robe item code shared by the pickup, repair and stat-modifier tests.
        /// </summary>
        const string Robe = "magearmor-armorbody-tier2-wanderer-evocation";

        [Fact]
        public void TabletTooltipListsItsRecipeAndTierDurability()
        {
            var h = new TestHost("005");
            Assert.DoesNotContain("[Host Error]", h.All);
            var t = h.Run("hold thaumicfoundrytablet-transmutation1", "tooltip");
            // The expected text is matched exactly, including the line breaks and the font color
            // markup around each ingredient line.
            Assert.Contains("Charge cost: 150\n\nIngredients:\n<font color=\"#99c9f9\">• Essence lacrima x1</font>\n<font color=\"#99c9f9\">• Any small magical crystal x4</font>\n<font color=\"#99c9f9\">• Any tier 1 essence ash x2</font>", t);
            Assert.Contains("• Magical repair kit x2", t);
            Assert.Contains("Durability: 50 / 50", t);
            // Durability differs by tablet type: 50 for the transmutation tablet and 200 for the
            // brick tablet.
            Assert.Contains("Durability: 200 / 200", h.Run("hold thaumicfoundrytablet-magiciansbrick", "tooltip"));
        }

        [Fact]
        public void TabletWithoutSpellOrRecipeHasNoRecipeAndDurabilityOne()
        {
            var t = new TestHost("005").Run("hold thaumicfoundrytablet-blank", "tooltip");
            // A blank tablet prints its message between separator lines and shows no durability
            // line at all.
            Assert.Contains("===============================\nNo synthesis is known for this tablet.\n===============================", t);
            Assert.DoesNotContain("Durability", t);
        }

        [Fact]
        public void LacrimaShowsStoredEssenceOnlyToUnlockedMages()
        {
            var h = new TestHost("005");
            Assert.Contains("This is beyond your comprehension.", h.Run("hold essencelacrima-vessel", "tooltip"));
            // The unlock flag is set as a watched attribute on the server, and Pump carries it to
            // the client. The next tooltip reuses the item that is still held.
            h.Session.ServerPlayer.Entity.WatchedAttributes.SetBool("entitybehavior-player-ismagicunlocked_rm", true);
            h.Session.Pump();
            Assert.Contains("A crystallised tear that stores essence.\n\nEssence stored: 0 / 500", h.Run("tooltip"));
        }

        [Fact]
        public void BagTooltips()
        {
            var h = new TestHost("005");
            Assert.Contains("Bag of holding\nA bag far larger inside than out.", h.Run("hold bagofholding-tier1", "tooltip"));
            Assert.Contains("Mageweave bag\nA bag woven from mageweave.", h.Run("hold mageweavebag-small", "tooltip"));
        }

        [Fact]
        public void SoulboundRobeNameHelpAndAchievementOnFirstPickupOnly()
        {
            var h = new TestHost("005");
            var t = h.Run("hold " + Robe, "tooltip");
            Assert.Contains("Magician's robe of Evocation (Wanderer)", t);
            Assert.Contains("[sneak + Right click] Soulbind the item", t);
            Assert.Contains("Achievement unlocked: Mage armor", h.Run("pickup " + Robe));
            // A second pickup of the same robe prints no achievement, so the award is given only
            // once.
            Assert.DoesNotContain("Achievement", h.Run("pickup " + Robe));
        }

        [Fact]
        public void RepairRecipeRestoresItsShareOfDurabilityUpToTheMaximum()
        {
            var h = new TestHost("005");
            // Two repair kits are picked up so that two repair crafts can run.
            h.Run("hold " + Robe, "damage 20", "pickup magicalrepairkit 2", "craft repair-magearmor");
            Assert.Contains("Durability: 300 / 300", h.Run("tooltip"));
            h.Run("damage 100", "craft repair-magearmor");
            // The second craft takes the robe from 200 to 245, which is 45 points. The first
            // craft, done on a robe down only 20, must therefore have stopped at the 300 maximum.
            Assert.Contains("Durability: 245 / 300", h.Run("tooltip"));
        }

        [Fact]
        public void StatModifiersLoadAndAMalformedBlockIsDropped()
        {
            var h = new TestHost("005");
            var robe = (ItemWearableSoulboundRM)h.Session.Sapi.World.GetItem(new AssetLocation("rustboundmagic:" + Robe));
            Assert.NotNull(robe.MagicStatModifers);
            // A bare number where the modifiers block is expected must leave the property null and
            // log a load failure, not throw.
            var bad = new ItemWearableSoulboundRM { Code = robe.Code, Attributes = new JsonObject(JToken.Parse("{ \"magicStatModifiers\": 5 }")) };
            bad.OnLoaded(h.Session.Sapi);
            Assert.Null(bad.MagicStatModifers);
            Assert.Contains("Failed loading magicStatModifiers", h.All);
        }

        [Fact]
        public void ServerSettingsReachTheClient()
        {
            var h = new TestHost("005");
            Assert.DoesNotContain("[Host Error]", h.All);
            RMHelpers.SendPacketSyncConfigsAtLoginGateway(h.Session.Sapi.World, h.Session.ServerPlayer, 2.5f);
            // Right after the send, the config still holds 1. It reads 2.5 only after Pump
            // delivers the packet.
            Assert.Equal(1f, RustboundMagic.config.GATEWAY_ESSENCECOST_GLOBALMODIFIER);
            h.Session.Pump();
            Assert.Equal(2.5f, RustboundMagic.config.GATEWAY_ESSENCECOST_GLOBALMODIFIER);
        }
    }
}
