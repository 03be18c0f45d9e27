// Part 007 (Immersive Body Temperature): each job run through the host, then rules the jobs rest on.
using System;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using ModsHost;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using VS_ImmersiveBodyTemperature;
using VS_ImmersiveBodyTemperature.Patches;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test boots part 007 on its own data folder and usually speeds time up. It sets a
    /// climate, waits, and reads the body temperature tree, stats or GUI text. The last tests call
    /// a patch and an extension method directly.
    /// </summary>
    public class Part007Tests
    {
        /// <summary>Boots part 007 on a fresh data folder (the start writes the shipped server config there).</summary>
        static TestHost Boot(params string[] extraParts) => new TestHost(new[] { "007" }.Concat(extraParts).ToArray());

        /// <summary>Game time runs 100 times faster: a real second is 0.83 game hours.</summary>
        static TestHost Fast(TestHost h) { h.Session.Universe.Calendar.SpeedOfTime = 6000; return h; }
        static Entity Player(TestHost h) => h.Session.ServerPlayer.Entity;
        /// <summary>
        /// Reads bodytemp from the player's watched bodyTemp tree. A missing tree makes the call
        /// fail.
        /// </summary>
        static float Temp(TestHost h) => Player(h).WatchedAttributes.GetTreeAttribute("bodyTemp").GetFloat("bodytemp");

        [Fact]
        public void ColdClimateCoolsTheBodyAndHurts()
        {
            var h = Fast(Boot());
            // At SpeedOfTime 6000, 20 real seconds are about 17 game hours of -30 cold.
            h.Run("climate -30 -30 0", "wait 20");
            // That cold brings the body to 31 to 33. Freezing is then at full strength, walk speed
            // is down 0.1 and max health is down 7.5.
            Assert.InRange(Temp(h), 31f, 33f);
            Assert.Equal(1f, Player(h).WatchedAttributes.GetFloat("freezingEffectStrength"));
            Assert.Equal(-0.1f, Player(h).Stats["walkspeed"].ValuesByKey["bodytemperature"].Value);
            Assert.Contains("maxhealthmodifiers: {bodytemperature: -7.5}", h.Run("watched health"));
            Assert.Contains("Frost damage", h.All);
            Assert.Contains("apparentTemp: Freezing", h.Run("watched bodyTemp"));
        }

        [Fact]
        public void WalkSpeedStatReachesTheClientsCharacterDialog()
        {
            var h = Fast(Boot());
            // The 90% is a walk speed of 1 minus the 0.1 cold penalty, shown once the key opens
            // the character dialog.
            Assert.Contains("playerstats: 90%", h.Run("climate -30 -30 0", "wait 20", "key characterdialog", "gui"));
        }

        [Fact]
        public void WarmClimateHeatsTheBodyAndHurts()
        {
            var h = Fast(Boot());
            h.Run("climate 45 45 0", "wait 20");
            // The heat brings the body to 41 to 43 and costs 0.05 walk speed, half the cold
            // penalty.
            Assert.InRange(Temp(h), 41f, 43f);
            Assert.Equal(-0.05f, Player(h).Stats["walkspeed"].ValuesByKey["bodytemperature"].Value);
            Assert.Contains("Heat damage", h.All);
            Assert.Contains("apparentTemp: Hot", h.Run("watched bodyTemp"));
        }

        [Fact]
        public void InitializeReviveAndClothRepair()
        {
            var h = Boot();
            Assert.Equal(37f, Temp(h));
            // A shirt worn at condition 0.3 is raised to 0.7 within 2 s, and the repairCloth flag
            // turns false. GetModData's second argument is only the default for a missing key.
            h.Run("wear clothes-upperbody-linenshirt 0.3", "wait 2");
            var shirt = h.Session.PlayerState.Inventory.Character[(int)EnumCharacterDressType.UpperBody].Itemstack;
            Assert.Equal(0.7f, shirt.Attributes.GetFloat("condition"), 3);
            Assert.False(h.Session.ServerPlayer.GetModData("repairCloth", true));
            Fast(h).Run("climate -30 -30 0", "wait 10");
            Assert.True(Temp(h) < 36);
            // Revive resets the cooled body to 37 and the stored maxHealthDamage to 0.
            Player(h).Revive();
            Assert.Equal(37f, Temp(h));
            Assert.Equal(0, Player(h).WatchedAttributes.GetTreeAttribute("bodyTemp").GetDouble("maxHealthDamage"));
        }

        [Fact]
        public void UnderwaterClimateBlendsWithSeaLevel()
        {
            var h = Boot();
            // The climate line gives -10 at y 111 and 10 at y 5, as the checks below confirm. At y
            // 85 the environment modifier reads -5.
            Assert.Contains("modifier-environment: -5,", h.Run("climate -10 10", "tp 0.5 85 0.5", "wait 2", "watched bodyTemp"));
            var acc = h.Session.Sapi.World.BlockAccessor;
            Assert.Equal(10f, acc.GetClimateAt(new BlockPos(0, 5, 0), EnumGetClimateMode.NowValues).Temperature);
            Assert.Equal(-10f, acc.GetClimateAt(new BlockPos(0, 111, 0), EnumGetClimateMode.NowValues).Temperature);
        }

        [Fact]
        public void MealWarmthIsCappedAtHalfWhenConsumablesAffectTemperatureAndAtZeroOtherwise()
        {
            // The stand-in's BlockMeal.Consume has no Clamp, so the transpiler is fed the game's pair.
            var clamp = AccessTools.Method(typeof(GameMath), nameof(GameMath.Clamp), new[] { typeof(float), typeof(float), typeof(float) });
            // Builds a body of a float 5 load followed by the Clamp call and returns the operand
            // of the first instruction the transpiler yields. That operand is the cap it put in
            // place of 5. The setting is written to the shared config instance and stays changed
            // after the test.
            float Cap(bool enabled)
            {
                ModConfigServer.Instance.ConsumablesAffectBodyTemperature = enabled;
                var code = new[] { new CodeInstruction(OpCodes.Ldc_R4, 5f), new CodeInstruction(OpCodes.Call, clamp) };
                return (float)BlockMealConsumePatch.Transpiler(code).First().operand;
            }
            Assert.Equal((0.5f, 0f), (Cap(true), Cap(false)));
        }

        [Fact]
        public void ConfigFilesCreatedThenReadForTheDialogInCelsiusAndFahrenheit()
        {
            var h = new TestHost("007");
            var dir = Path.Combine(h.DataPath, "ModConfig", "ImmersiveBodyTemperature");
            // The first boot writes ServerConfig.json with its shipped values, WetnessDrySpeed 1.0
            // among them.
            Assert.Contains("\"WetnessDrySpeed\": 1.0", File.ReadAllText(Path.Combine(dir, "ServerConfig.json")));
            Assert.Contains("playerstats: 37.0°C", h.Run("key characterdialog", "gui"));
            // Writing UseFahrenheit into ClientConfig.json and booting a second host on the same
            // data folder shows 37 °C as 98.6 °F.
            File.WriteAllText(Path.Combine(dir, "ClientConfig.json"), "{ \"UseFahrenheit\": true }");
            Assert.Contains("playerstats: 98.6°F", new TestHost(new[] { "007" }, h.DataPath).Run("key characterdialog", "gui"));
        }

        [Fact]
        public void FeltTemperatureStatFollowsTheBodyTree()
        {
            var h = Boot();
            // Two seconds at -30 are enough for the dialog to show the felt temperature as
            // Freezing with the environment at -30.0 °C.
            var gui = h.Run("climate -30 -30 0", "wait 2", "key characterdialog", "gui");
            Assert.Contains("playerstats: Felt temperature", gui);
            Assert.Contains("playerstats: Freezing", gui);
            Assert.Contains("Environment: -30.0°C", gui);
            Assert.Contains("playerstats: Hot", h.Run("climate 45 45 0", "wait 2", "gui"));
        }

        [Fact]
        public void HeatstrokeSwaysTheView()
        {
            var h = Fast(Boot());
            h.Run("climate 45 45 0", "wait 20");
            var capi = h.Session.Capi;
            // Heatstroke sets extra bloom to 1, selects the heatstroke perception effect and moves
            // the mouse yaw off zero.
            Assert.Equal(1f, capi.Render.ShaderUniforms.ExtraBloom);
            Assert.Equal(capi.Render.PerceptionEffects.RegisteredEffects["heatstroke"].PerceptionEffectId, capi.Render.ShaderUniforms.PerceptionEffectId);
            Assert.NotEqual(0f, capi.Input.MouseYaw);
        }

        [Fact]
        public void StatusHudShowsTheDeviation()
        {
            var h = Fast(Boot("StatusHud"));
            // The status HUD line shows the deviation from normal as a minus sign and one digit
            // with one decimal.
            Assert.Matches(@"statushud-bodyheat\)\n  -\d\.\d°C", h.Run("climate -30 -30 0", "wait 5", "gui"));
        }

        [Fact]
        public void WinterClothesWarmerAndNewPlayerGetsBetterCloth()
        {
            var h = Boot();
            Assert.True(h.Session.ServerPlayer.GetModData("repairCloth", false));
            // The winter coat's warmth is 6 against the linen shirt's 1. Wearing the coat puts 6
            // into the equipment modifier.
            Assert.Equal(6f, h.Session.Sapi.World.GetItem(new AssetLocation("game:clothes-upperbody-wintercoat")).Attributes["warmth"].AsFloat());
            Assert.Equal(1f, h.Session.Sapi.World.GetItem(new AssetLocation("game:clothes-upperbody-linenshirt")).Attributes["warmth"].AsFloat());
            Assert.Contains("modifier-equipment: 6,", h.Run("wear clothes-upperbody-wintercoat 0.3", "climate -10", "wait 2", "watched bodyTemp"));
        }

        [Fact]
        public void ClientTooltipShowsTheServersWinterWarmth()
        {
            Assert.Contains("Warmth: +6°C", Boot().Run("hold clothes-upperbody-wintercoat", "tooltip"));
        }

        [Fact]
        public void ALitFirepitWarms()
        {
            // A lit firepit two blocks from the player gives a heat-source modifier of 8.x after 5
            // s.
            Assert.Matches(@"modifier-heat-source: 8\.\d", Boot().Run("place game:firepit-lit 2 111 0", "wait 5", "watched bodyTemp"));
        }

        [Fact]
        public void TooltipShowsClothingCooling()
        {
            var h = Boot();
            Assert.Contains("Cooling: 3.0°C (max 3.0°C)", h.Run("hold clothes-head-strawhat", "tooltip"));
        }

        [Fact]
        public void FahrenheitShowsDifferencesWithoutOffset()
        {
            ModConfigClient.Instance = new ModConfigClient { UseFahrenheit = true };
            // Differences convert by 9/5 only, so 10 becomes 18.0 °F. With true the value is
            // absolute and gets the +32 offset: 37 × 1.8 + 32 = 98.6 °F.
            Assert.Equal("18.0°F", 10f.ToTemperatureString());
            Assert.Equal("98.6°F", 37f.ToTemperatureString(true));
            // The client config goes back to defaults so later tests see Celsius.
            ModConfigClient.Instance = new ModConfigClient();
        }
    }
}
