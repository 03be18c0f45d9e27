// Part 004 /ra ship commands, typed by the player as the start registers them (DevMode on in rentevo.json).
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test boots its own host and drives it through text lines passed to Run. It then checks
    /// the reply text. Only the restart test shares state, by starting two processes on one data
    /// folder.
    /// </summary>
    public class Part004ShipCommandTests
    {
        /// <summary>
        /// Loads only part 004, with rentevo.json holding DevMode true, so every test gets a fresh
        /// host and a fresh world.
        /// </summary>
        static TestHost Boot() => TestHost.WithModConfig(new[] { "004" }, null, ("rentevo.json", "{ \"DevMode\": true }"));

        /// <summary>
        /// Spawns a 3x3 deck and takes the ship id from the 'spawned ship #N' reply. If that text
        /// were missing, the match would yield an empty string, but the deck check above fails
        /// first.
        /// </summary>
        static string Spawn(TestHost h)
        {
            string reply = h.Run("/ra ship spawn 3");
            Assert.Contains("painted a 3x3 deck", reply);
            return Regex.Match(reply, @"spawned ship #(\d+)").Groups[1].Value;
        }

        [Fact]
        public void SpawnInfoListTpAndDelete()
        {
            var h = Boot();
            string id = Spawn(h);
            // The one id is reused for info, list (which prints it as entity-id), tp and
            // break-deck, so they all address the same ship.
            Assert.Contains($"Ship #{id}", h.Run($"/ra ship info {id}"));
            Assert.Contains($"entity-id {id}", h.Run("/ra ship list"));
            // Matching "rror" catches both "Error" and "error" in the teleport reply.
            Assert.DoesNotContain("rror", h.Run($"/ra ship tp {id}"));
            // Ship-local cell (0, 0, 0) is broken twice. The first call breaks the deck block and
            // the second finds the cell empty, which shows the first break changed the ship's
            // blocks.
            Assert.Contains($"broke block on ship #{id}", h.Run($"/ra ship break-deck {id} 0 0 0"));
            Assert.Contains("is already empty", h.Run($"/ra ship break-deck {id} 0 0 0"));
            Assert.Contains($"Deleted ship #{id}", h.Run($"/ra ship delete {id}"));
            // The list runs after a 0.1 s wait that follows the delete, and must then report no
            // ship entity at all.
            Assert.Contains("No EntityChunkyShip", h.Run("wait 0.1", "/ra ship list"));
        }

        [Fact]
        public void LagPatchTargetsTheServersUdpNetwork()
        {
            var h = Boot();
            // Lag starts at 0 ms on a fresh host, so the reply reports 200 as the new value and 0
            // as the previous one.
            Assert.Contains("Lag set to 200 ms (previously 0 ms)", h.Run("/ra ship lag 200"));
        }

        [Fact]
        public void ShipSubDimensionIdsAreMintedFromOneMillion()
        {
            var h = Boot();
            // Both ids come from consecutive spawns on one host. The first must be at least
            // 1,000,000 and the second strictly greater, so no id is handed out twice in a run.
            // The failure message carries both values.
            int a = int.Parse(Regex.Match(h.Run("/ra ship spawn 3"), @"sub-dim id (\d+)").Groups[1].Value);
            int b = int.Parse(Regex.Match(h.Run("/ra ship spawn 3"), @"sub-dim id (\d+)").Groups[1].Value);
            Assert.True(a >= 1_000_000 && b > a, $"{a} {b}");
        }

        [Fact]
        public void FindWithAnIdReportsThatShip()
        {
            var h = Boot();
            string id = Spawn(h);
            Assert.Contains($"Ship #{id} is currently loaded", h.Run($"/ra ship find {id}"));
        }

        [Fact]
        public void SmoothingInfoReportsTheVisualSmoothingFedByServerPositions()
        {
            var h = Boot();
            string id = Spawn(h);
            // One second of waiting lets the smoothing behavior receive position pushes.
            // TotalPushes must be above 1, so a single initial push does not pass.
            string reply = h.Run("wait 1", $"/ra ship smoothing-info {id}");
            Assert.Contains($"EntityBehaviorShipVisualSmoothing for ship #{id}", reply);
            Assert.True(int.Parse(Regex.Match(reply, @"TotalPushes:\s+(\d+)").Groups[1].Value) > 1, reply);
        }

        [Fact]
        public void AShipSpawnedAfterARestartGetsANewId()
        {
            // Two runs of the program on one data folder, as a user starts it twice.
            var data = TestHost.ModConfigFolder(null, ("rentevo.json", "{ \"DevMode\": true }"));
            // Runs Host.dll from the test output folder as a separate dotnet process, with the
            // data folder as its only argument. It writes the given lines to standard input and
            // closes it, so the host sees end of input. Output is read to the end before
            // WaitForExit, so the child never blocks on a full output pipe.
            string Start(string lines)
            {
                var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
                psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
                psi.ArgumentList.Add(data);
                using var p = Process.Start(psi)!;
                p.StandardInput.Write(lines);
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
            // The first run spawns a ship and then saves, so the ship and the id counter are
            // written into the shared data folder.
            string first = Regex.Match(Start("/ra ship spawn 3\nsave\n"), @"spawned ship #(\d+)").Groups[1].Value;
            // The second run spawns again. Its id must differ from the first, and find must count
            // two ships, so the saved ship came back with the restart.
            string reply = Start("/ra ship spawn 3\n/ra ship find\n");
            Assert.NotEqual(first, Regex.Match(reply, @"spawned ship #(\d+)").Groups[1].Value);
            Assert.Contains("Ship-position index: 2 ship(s)", reply);
        }

        [Fact]
        public void FixturePlaceSailsPlacesItsThreeSiblingsAndBreakingOneTearsItDown()
        {
            var h = Boot();
            // A granite block is placed at (2, 110, 2) and looked at. The fixture command then
            // places on it, one block higher at y 111.
            h.Run("place game:rockpolished-granite 2 110 2", "look 2 110 2");
            Assert.Contains("Placed sails fixture at 2, 111, 2", h.Run("/ra ship fixture place sails"));
            // Breaking at (5, 111, 2), three blocks east of the origin, hits a sibling block. The
            // origin cell then reads air, so breaking one sibling removes the whole fixture.
            Assert.Contains("rentevo:awakenedfixturesibling", h.Run("look 5 111 2", "break"));
            Assert.Contains("air", h.Run("look 2 111 2"));
        }

        [Fact]
        public void RoomAtFindsTheLaunchedRoomWithItsWallsAndSkylight()
        {
            var h = Boot();
            h.Run("place rentevo:shipyardmarker 0 111 0");
            // Planks go only on the faces of the box from (1, 112, 1) to (5, 115, 5), leaving a
            // hollow 3x2x3 room. For example, (3, 113, 3) is inside and skipped.
            for (int x = 1; x <= 5; x++) for (int y = 112; y <= 115; y++) for (int z = 1; z <= 5; z++)
                if (x is 1 or 5 || y is 112 or 115 || z is 1 or 5) h.Run($"place game:planks-oak-ud {x} {y} {z}");
            // The launch gets 30 s to finish before the player is moved to (3.5, 109.5, 3.5) to
            // query the room.
            h.Run("/ra ship launch", "wait 30", "tp 3.5 109.5 3.5");
            string reply = h.Run("/ra ship room-at");
            // The foot cell's x and z match any number; only its y and the room size are fixed.
            Assert.Matches(@"foot cell \(\d+, 8194, \d+\): indoor room 3x2x3", reply);
            // The 42 walls are the faces round the 3x2x3 room: four sides of 6 cells plus a floor
            // and a ceiling of 9 each. The 9 covered skylight cells are the 3x3 roof.
            Assert.Contains("walls 0 cooling / 42 non-cooling, skylight 0 / 9 covered, exits 0", reply);
        }

        [Fact]
        public void DockDuringTheLaunchSettleCentresTheHull()
        {
            var h = Boot();
            h.Run("place rentevo:shipyardmarker 0 111 0", "place game:planks-oak-ud 1 112 1");
            // Dock is issued straight after launch, with no wait between them.
            string id = Regex.Match(h.Run("/ra ship launch"), @"launched ship #(\d+)").Groups[1].Value;
            // The one-block hull sits at ship-local (9, 1, 9); its centre-bottom goes onto the launch volume's (0, 111, 0).
            Assert.Contains("pos (-9.5, 110.0, -9.5)", h.Run($"/ra ship shipyard dock {id}"));
        }

        [Fact]
        public void AShipSpawnedAboveTheWaterSettlesToItsWaterline()
        {
            var h = Boot();
            // spawn-at takes x, y, z, a size of 3 and a block code, so the 3x3 oak deck starts at
            // height 120.
            string id = Regex.Match(h.Run("/ra ship spawn-at 0 120 10 3 game:planks-oak-ud"), @"spawned ship #(\d+)").Groups[1].Value;
            // Nine planks of 700 kg: the deck floats 0.7 deep once no player stands near it.
            string info = h.Run("tp 200 111 200", "wait 40", $"/ra ship info {id}");
            Assert.Contains("Pos (0.00, 109.30, 10.00)", info);
            Assert.Contains("Mass 6300 kg", info);
        }

        [Fact]
        public void AHullWithASealedAirPocketFloatsAtItsWaterline()
        {
            var h = Boot();
            string id = Regex.Match(h.Run("/ra ship spawn-at 0 120 10 3 game:planks-oak-ud"), @"spawned ship #(\d+)").Groups[1].Value;
            // A closed 3x3x3 plank box: the deck, a ring of eight planks round one air cell, and a 3x3 roof.
            var ship = (RenteVo.Shipwright.EntityChunkyShip)h.Session.Sapi.World.GetEntityById(long.Parse(id));
            int planks = h.Session.Sapi.World.GetBlock(new Vintagestory.API.Common.AssetLocation("game:planks-oak-ud")).Id;
            // The loops fill ship-local layers y 1 and 2 over the 3x3 footprint and skip only (1,
            // 1, 1), the sealed air cell. That adds 8 + 9 = 17 planks to the deck's 9, giving 26.
            for (int y = 1; y <= 2; y++)
                for (int x = 0; x < 3; x++)
                    for (int z = 0; z < 3; z++)
                    {
                        if (y == 1 && x == 1 && z == 1) continue;
                        var pos = new Vintagestory.API.MathTools.BlockPos(x, y, z, 0);
                        // Each local position is shifted into the ship's sub-dimension coordinates
                        // and tagged with dimension 1 before SetBlock, so the plank lands in the
                        // ship and not in the main world.
                        ship.Dimension.AdjustPosForSubDimension(pos);
                        pos.SetDimension(1);
                        ship.Dimension.SetBlock(planks, pos);
                    }
            string info = h.Run("tp 200 111 200", "wait 40", $"/ra ship info {id}");
            // 26 planks weigh 18200 kg: deck, ring and the air cell (18 m3) go under and the roof 0.02 deep.
            Assert.Contains("Mass 18200 kg", info);
            Assert.Contains("Pos (0.00, 107.98, 10.00)", info);
        }

        [Fact]
        public void ThrottleSpinFreezeAndStopMoveAndHoldTheShip()
        {
            var h = Boot();
            string id = Spawn(h);
            // Throttle and spin start the ship moving and one second lets it move. Stop and freeze
            // are then checked. Freeze's reply is lowercased, so "Frozen" and "frozen" both match.
            Assert.Contains("throttle set", h.Run($"/ra ship throttle 2 0 {id}"));
            Assert.Contains("spin", h.Run($"/ra ship spin 30 {id}"));
            h.Run("wait 1");
            Assert.Contains("stopped ship", h.Run($"/ra ship stop {id}"));
            Assert.Contains("frozen", h.Run($"/ra ship freeze {id}").ToLowerInvariant());
        }

        [Fact]
        public void TemplateSaveListPasteDelete()
        {
            var h = Boot();
            // Two shipyard markers stand 40 blocks apart, with two granite blocks next to the
            // first. The save picks up exactly those two cells.
            h.Run("place rentevo:shipyardmarker 0 111 0", "place game:rockpolished-granite 1 111 1", "place game:rockpolished-granite 2 111 1",
                  "place rentevo:shipyardmarker 40 111 0");
            Assert.Contains("Saved template 'hull1' (2 cells)", h.Run("/ra ship template save hull1"));
            // Templates are stored as <name>.json under ModData/rentevo/ship_templates in the
            // host's data folder.
            Assert.True(File.Exists(Path.Combine(h.DataPath, "ModData", "rentevo", "ship_templates", "hull1.json")));
            Assert.Contains("hull1", h.Run("/ra ship template list"));
            // Paste reports the same two blocks. After the delete, the list is empty again.
            Assert.Contains("2 blocks", h.Run("/ra ship template paste hull1"));
            Assert.Contains("Deleted ship template 'hull1'", h.Run("/ra ship template delete hull1"));
            Assert.Contains("No ship templates", h.Run("/ra ship template list"));
        }

        [Fact]
        public void LaunchShipyardShowAndTraceStartStop()
        {
            var h = Boot();
            h.Run("place rentevo:shipyardmarker 0 111 0", "place game:planks-oak-ud 1 112 1");
            // One marker with one plank beside it counts as one shipyard within 64 blocks of the
            // player.
            Assert.Contains("Shipyards within 64 blocks: 1", h.Run("/ra ship shipyard show"));
            string launch = h.Run("/ra ship launch");
            string id = Regex.Match(launch, @"launched ship #(\d+)").Groups[1].Value;
            Assert.NotEmpty(id);
            // Trace start takes the ship id plus the arguments 5 and t1. After a second, stop must
            // return a trace, not the "No deck-rider trace" reply.
            Assert.Contains("Started", h.Run($"/ra ship trace start {id} 5 t1"));
            h.Run("wait 1");
            Assert.DoesNotContain("No deck-rider trace", h.Run("/ra ship trace stop"));
            Assert.Contains("Seats on ship", h.Run($"/ra ship seats {id}"));
        }
    }
}
