using System;
using System.Collections.Generic;
using RenteVo.Config;
using RenteVo.Idol;
using RenteVo.Shipwright.Commands;
using RenteVo.Shipwright.Util;
using RenteVo.Systems;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright
{
    public class SanctificationRitual
    {
        private enum RitualStep { AwaitingDrink = 0, AwaitingJumps = 1, AwaitingWater = 2 }
        private class PerPlayerRitualState
        {
            public RitualStep Step;
            public long ZoneId;
            public double LastStateChangeSec;
            public int JumpCount;
            public double IntoxicationLevelOnDrink;
            public bool WasGrounded;
        }

        // Retry guard set when a drink fails validation. A single refused drink must not
        // re-validate (and re-refuse) every tick: the refusal latches the intoxication level
        // it was refused at, and only a further rise past that level counts as a new drink.
        // The guard is cleared when the player sobers up or leaves the shipyard.
        // Kept separate from _states so a refused player gets no HUD.
        private class RefusalLatch
        {
            public long ZoneId;
            public float IntoxFloor;
        }

        private readonly struct LaunchValidationResult
        {
            public readonly bool IsValid;
            public readonly string Reason;

            public LaunchValidationResult(bool ok, string reason)
            {
                IsValid = ok;
                Reason = reason ?? "";
            }

            public static LaunchValidationResult Ok() => new LaunchValidationResult(true, "");

            public static LaunchValidationResult Fail(string reason) => new LaunchValidationResult(false, reason);
        }

        private const string CORNER_TEMPLATE_ID = "shipyard-corner-totem";
        public const int MinBlockCount = 20;
        public const int MaxWheels = 1;
        public const int MaxSails = 4;
        public const int MaxOars = 4;
        public const int RequiredJumps = 3;
        public const double DrinkToJumpWindowSec = 10.0;
        public const double JumpToWaterWindowSec = 5.0;
        private const float RetryDrinkEpsilon = 0.05f;

        private readonly Dictionary<string, PerPlayerRitualState> _states = new Dictionary<string, PerPlayerRitualState>();
        private readonly Dictionary<string, RefusalLatch> _refusalLatch = new Dictionary<string, RefusalLatch>();
        private readonly ICoreServerAPI _sapi;
        private readonly ProtectedZoneRegistry _zoneRegistry;
        private long _tickListenerId;

        public SanctificationRitual(ICoreServerAPI sapi, ProtectedZoneRegistry zoneRegistry)
        {
            _sapi = sapi;
            _zoneRegistry = zoneRegistry;
        }

        public void Start()
        {
            // Fires every 250 ms, so each window is checked to within a quarter second: the 10 s
            // drink window and the 5 s water window each close one tick after their limit at most.
            _tickListenerId = _sapi.Event.RegisterGameTickListener(OnTick, 250);
        }

        public void Stop()
        {
            if (_tickListenerId != 0) { _sapi.Event.UnregisterGameTickListener(_tickListenerId); _tickListenerId = 0; }
        }

        private const float LaunchSoundRange = 32f;
        private const float LaunchSoundVolume = 1.0f;
        private static readonly Vintagestory.API.Common.AssetLocation SfxLaunch =
            new Vintagestory.API.Common.AssetLocation("rentevo", "sounds/ritual/shiplaunch");

        private void OnTick(float dt)
        {
            // All window timing uses server elapsed time in seconds, so the windows keep running
            // while the game is paused or the calendar is changed.
            double nowSec = _sapi.World.ElapsedMilliseconds / 1000.0;

            // Snapshot the entries first so the loop body can safely mutate _states.
            var keys = new List<KeyValuePair<string, PerPlayerRitualState>>(_states);
            foreach (var kvp in keys)
            {
                string uid = kvp.Key;
                PerPlayerRitualState state = kvp.Value;
                IServerPlayer player = _sapi.World.PlayerByUid(uid) as IServerPlayer;
                // A player who has gone offline loses their ritual state without spending any
                // charges and without a HUD packet, since nobody is left to receive it.
                if (player == null) { _states.Remove(uid); continue; }

                // Example: drink detected at 100.0 s and the tick runs at 110.25 s gives an
                // elapsed time of 10.25 s, which is over the 10 s window, so the ritual expires.
                double elapsed = nowSec - state.LastStateChangeSec;

                // Window-elapsed checks: AwaitingJumps is the drink-to-jump phase,
                // AwaitingWater the last-jump-to-water phase. An expired window spends the charges.
                if (state.Step == RitualStep.AwaitingJumps && elapsed > DrinkToJumpWindowSec)
                {
                    _states.Remove(uid);
                    SendHiddenHudPacket(player);
                    ConsumeChargesForZone(state.ZoneId);
                    continue;
                }
                if (state.Step == RitualStep.AwaitingWater && elapsed > JumpToWaterWindowSec)
                {
                    _states.Remove(uid);
                    SendHiddenHudPacket(player);
                    ConsumeChargesForZone(state.ZoneId);
                    continue;
                }

                switch (state.Step)
                {
                    case RitualStep.AwaitingDrink:
                        TryDetectDrink(player, state, nowSec);
                        break;
                    case RitualStep.AwaitingJumps:
                        TryDetectJump(player, state, nowSec);
                        break;
                    case RitualStep.AwaitingWater:
                        TryDetectWaterEntry(player, state, nowSec);
                        break;
                }

                // Re-read from _states because the step handlers may have removed the entry (on
                // water entry) or changed its step. A removed entry gets no HUD packet here, since
                // the launch path hides the HUD itself.
                if (_states.TryGetValue(uid, out var still) && still.Step != RitualStep.AwaitingDrink)
                {
                    BroadcastHudPacket(player, still);
                }
            }

            // Drop the refusal guards of players who are no longer online.
            if (_refusalLatch.Count > 0)
            {
                List<string> offline = null;
                foreach (string latchedUid in _refusalLatch.Keys)
                {
                    if (_sapi.World.PlayerByUid(latchedUid) == null)
                    {
                        if (offline == null) offline = new List<string>();
                        offline.Add(latchedUid);
                    }
                }
                if (offline != null)
                {
                    foreach (string latchedUid in offline)
                    {
                        _refusalLatch.Remove(latchedUid);
                    }
                }
            }

            // Drinking raises no event, so the drink trigger is a per-tick poll of each
            // online player's intoxication that is not yet in a ritual.
            foreach (Vintagestory.API.Common.IPlayer iPlayer in _sapi.World.AllOnlinePlayers)
            {
                IServerPlayer serverPlayer = iPlayer as IServerPlayer;
                if (serverPlayer == null) continue;
                if (_states.ContainsKey(serverPlayer.PlayerUID)) continue;   // already in a state — nothing to detect

                var state = new PerPlayerRitualState
                {
                    Step = RitualStep.AwaitingDrink,
                    LastStateChangeSec = nowSec,
                    WasGrounded = IsGrounded(serverPlayer)
                };
                TryDetectDrink(serverPlayer, state, nowSec);
            }
        }

        private void TryDetectDrink(IServerPlayer player, PerPlayerRitualState fresh, double nowSec)
        {
            // The trigger is any intoxication above 0.01 while standing in a shipyard zone.
            long playerZoneId = FindShipyardZoneAt(player.Entity.Pos.AsBlockPos);
            // Zone ID 0 means "no zone" throughout this class, so a real zone must never use ID 0.
            if (playerZoneId == 0)
            {
                _refusalLatch.Remove(player.PlayerUID);    // left the shipyard — no refusal to remember
                return;
            }
            float intox = player.Entity.WatchedAttributes.GetFloat("intoxication", 0f);
            // Intoxication at or below 0.01 counts as sober. Dropping to that level clears any
            // refusal, so the next drink gets a full validation again.
            if (intox <= 0.01f)
            {
                _refusalLatch.Remove(player.PlayerUID);    // sober again — a later drink is a fresh detection
                return;
            }
            if (_states.ContainsKey(player.PlayerUID)) return;       // already mid-ritual; nothing to do

            // Retry guard: after a refusal in this zone, wait until intoxication rises
            // clearly above the lowest level seen since the refusal.
            if (_refusalLatch.TryGetValue(player.PlayerUID, out var pressed) && pressed.ZoneId == playerZoneId)
            {
                // Example: refused at 0.40, the level decays to 0.30 and becomes the new floor; a
                // later drink to 0.36 is over 0.35 (0.30 + 0.05) and triggers a new validation.
                if (intox < pressed.IntoxFloor) pressed.IntoxFloor = intox;     // level falling — track it down
                if (intox <= pressed.IntoxFloor + RetryDrinkEpsilon) return;    // no fresh drink yet
                _refusalLatch.Remove(player.PlayerUID);                         // rose past the floor — revalidate
            }

            RenteVo.Systems.ProtectedZone zone = null;
            foreach (var z in _zoneRegistry.AllZones)
            {
                if (z.Id == playerZoneId) { zone = z; break; }
            }
            // If the zone index and the registry disagree, nothing happens and nothing is latched,
            // so the check is simply tried again on the next tick.
            if (zone == null) return;

            // The full check, including the corner charges, runs at drink time. A refusal here
            // spends no charges, unlike an expired window or a failed launch.
            LaunchValidationResult preTrace = ValidatePreLaunch(player, zone, skipChargeCheck: false);
            bool preOk = preTrace.IsValid;
            if (!preOk)
            {
                player.SendMessage(GlobalConstants.GeneralChatGroup,
                    "Sanctification refused: " + preTrace.Reason,
                    EnumChatType.Notification);
                _sapi.Logger.Notification($"[RenteVo] [RA:shipyard/validation-fail] " +
                    $"zone #{zone.Id} player={player.PlayerName}: " +
                    $"\"{preTrace.Reason}\"");
                // Record where and at what level the drink was refused so only a new drink revalidates.
                _refusalLatch[player.PlayerUID] = new RefusalLatch { ZoneId = playerZoneId, IntoxFloor = intox };
                return;
            }

            fresh.Step = RitualStep.AwaitingJumps;                   // drink-to-jump window now open
            fresh.ZoneId = playerZoneId;
            fresh.LastStateChangeSec = nowSec;
            fresh.JumpCount = 0;
            fresh.IntoxicationLevelOnDrink = intox;
            // The grounded flag is sampled at the moment of the drink, so a player already in the
            // air does not score a jump until they land and take off again.
            fresh.WasGrounded = IsGrounded(player);
            _states[player.PlayerUID] = fresh;
            _refusalLatch.Remove(player.PlayerUID);    // the ritual now owns this drink — clear the guard
            BroadcastHudPacket(player, fresh);

            // The launch sound plays when the ritual starts, not at the actual launch, and it is
            // centred on the zone so that nearby players hear it.
            _sapi.World.PlaySoundAt(
                SfxLaunch,
                zone.CentroidX + 0.5, zone.CentroidY + 0.5, zone.CentroidZ + 0.5,
                null, false, LaunchSoundRange, LaunchSoundVolume);
        }

        private void TryDetectJump(IServerPlayer player, PerPlayerRitualState state, double nowSec)
        {
            bool grounded = IsGrounded(player);
            // Grounded last tick and airborne now counts as one jump, however long the player stays airborne.
            if (state.WasGrounded && !grounded)
            {
                state.JumpCount++;
                if (state.JumpCount >= RequiredJumps)
                {
                    // Once this step is reached, later airborne ticks no longer count, because
                    // OnTick sends the AwaitingWater step to TryDetectWaterEntry.
                    state.Step = RitualStep.AwaitingWater;                   // jump-to-water window opens now
                    state.LastStateChangeSec = nowSec;
                    BroadcastHudPacket(player, state);
                }
            }
            state.WasGrounded = grounded;
        }

        private void TryDetectWaterEntry(IServerPlayer player, PerPlayerRitualState state, double nowSec)
        {
            // The player must stand in liquid at the feet block.
            BlockPos feet = player.Entity.Pos.AsBlockPos;
            // Only the fluid layer is read, so water that shares a block with a solid also counts.
            Block standing = player.Entity.World.BlockAccessor.GetBlock(feet, BlockLayersAccess.Fluid);
            if (standing == null || !standing.IsLiquid()) return;

            // The state is removed before the launch, so a launch that throws or fails cannot
            // re-enter on the next tick.
            _states.Remove(player.PlayerUID);
            TryFireLaunch(player, state.ZoneId);
        }

        /// <summary>Return the ID of the ShipyardBuild-kind ProtectedZone whose inclusive
        /// bounding box (X / Z / Y axes) contains <paramref name="pos"/>,
        /// or 0 if no zone contains the position.</summary>
        private long FindShipyardZoneAt(BlockPos pos)
        {
            if (pos == null || _zoneRegistry == null) return 0L;
            foreach (var z in _zoneRegistry.AllZones)
            {
                if (z.Kind != ZoneKind.ShipyardBuild) continue;
                if (pos.X < z.CentroidX - z.HalfExtentXZ || pos.X > z.CentroidX + z.HalfExtentXZ) continue;
                // The Z check uses EffectiveHalfExtentZ, while the X check uses HalfExtentXZ, so
                // the zone may be rectangular in the horizontal plane.
                if (pos.Z < z.CentroidZ - z.EffectiveHalfExtentZ || pos.Z > z.CentroidZ + z.EffectiveHalfExtentZ) continue;
                if (pos.Y < z.CentroidY - z.HalfExtentY || pos.Y > z.CentroidY + z.HalfExtentY) continue;
                return z.Id;
            }

            return 0L;
        }

        /// <summary>
        /// A missing entity counts as grounded, so a tick with no entity can never be taken as a
        /// takeoff.
        /// </summary>
        private static bool IsGrounded(IServerPlayer player) => player.Entity?.OnGround ?? true;

        private void TryFireLaunch(IServerPlayer player, long zoneId)
        {
            RenteVo.Systems.ProtectedZone zone = null;
            foreach (var z in _zoneRegistry.AllZones)
            {
                if (z.Id == zoneId) { zone = z; break; }
            }
            if (zone == null)
            {
                SendHiddenHudPacket(player);
                return;
            }

            // Re-validate immediately before the launch; the corner charges are not re-checked here.
            LaunchValidationResult reTrace = ValidatePreLaunchVolatile(player, zone);
            if (!reTrace.IsValid)
            {
                _sapi.Logger.Notification($"[RenteVo] [RA:shipyard/launch-fail-volatile] " +
                    $"zone #{zone.Id} player={player.PlayerName}: " +
                    $"\"{reTrace.Reason}\"");
                SendHiddenHudPacket(player);
                // A failed re-validation still spends the charges, the same as an expired window,
                // so a failed attempt always costs a recharge.
                ConsumeCornerCharges(zone);
                return;
            }

            // Launched ships are single-use: the corner charges are spent by the ritual.
            ConsumeCornerCharges(zone);

            // The backup is taken before the launch moves the build, while the blocks are still in
            // place inside the zone.
            TryAutoTemplateSave(player, zone);

            try
            {
                SanctificationLaunchHelper.LaunchFromZone(_sapi, zone, player);
            }
            catch (Exception ex)
            {
                _sapi.Logger.Error($"[RenteVo] Sanctification launch threw at zone #{zoneId}: {ex.Message}\n{ex.StackTrace}");
                player.SendMessage(GlobalConstants.GeneralChatGroup,
                    "The Sanctification's launch failed unexpectedly. Check the server log for details.",
                    EnumChatType.Notification);
            }

            // The HUD is hidden on both outcomes, whether the launch succeeds or throws.
            SendHiddenHudPacket(player);
        }

        private void BroadcastHudPacket(IServerPlayer player, PerPlayerRitualState state)
        {
            SanctificationHudPhase phase;
            double budget;
            switch (state.Step)
            {
                case RitualStep.AwaitingJumps: phase = SanctificationHudPhase.AwaitingJumps; budget = DrinkToJumpWindowSec; break;
                case RitualStep.AwaitingWater: phase = SanctificationHudPhase.AwaitingWater; budget = JumpToWaterWindowSec; break;
                default: SendHiddenHudPacket(player); return;
            }
            double nowSec = _sapi.World.ElapsedMilliseconds / 1000.0;
            double elapsed = nowSec - state.LastStateChangeSec;
            RenteVoModSystem.RitualNet?.SendSanctificationHud(player, new SanctificationHudPacket
            {
                Phase = (byte)phase,
                WindowElapsedSeconds = elapsed,
                WindowBudgetSeconds = budget,
                JumpsCompleted = state.JumpCount,
                RequiredJumps = RequiredJumps
            });
        }

        private void SendHiddenHudPacket(IServerPlayer player)
        {
            RenteVoModSystem.RitualNet?.SendSanctificationHud(player, new SanctificationHudPacket
            {
                Phase = (byte)SanctificationHudPhase.Hidden,
                WindowElapsedSeconds = 0,
                WindowBudgetSeconds = 0,
                JumpsCompleted = 0,
                RequiredJumps = RequiredJumps
            });
        }

        /// <summary>Launch-time re-validation: the full pre-launch validation without the
        /// corner-idol charge check.</summary>
        private LaunchValidationResult ValidatePreLaunchVolatile(IServerPlayer player, RenteVo.Systems.ProtectedZone zone)
        {
            return ValidatePreLaunch(player, zone, skipChargeCheck: true);
        }

        private LaunchValidationResult ValidatePreLaunch(IServerPlayer player, RenteVo.Systems.ProtectedZone zone, bool skipChargeCheck = false)
        {
            // Step 0: refuse if any corner idol is not currently charged.
            var uncharged = skipChargeCheck ? LaunchValidationResult.Ok() : CheckCornerIdolsCharged(zone);
            if (!uncharged.IsValid) return uncharged;

            // Block count over the build box, with the corner totems excluded.
            var exclusions = BuildCornerExclusionList(zone);
            int blockCount = CountNonAirBlocks(zone, exclusions);
            if (blockCount < MinBlockCount)
            {
                return LaunchValidationResult.Fail($"Ship has only {blockCount} blocks; need at least {MinBlockCount}.");
            }

            // Water check: every column under the build footprint needs enough clear water.
            int footprintX = zone.BuildMaxX - zone.BuildMinX + 1;
            int footprintZ = zone.BuildMaxZ - zone.BuildMinZ + 1;
            int requiredDepth = WaterColumnChecker.RequiredDepthForFootprint(footprintX, footprintZ);
            var water = WaterColumnChecker.CheckFootprint(_sapi.World, zone.BuildMinX, zone.BuildMaxX, zone.BuildMinZ, zone.BuildMaxZ,
                zone.CentroidY - zone.HalfExtentY - 1, 0, requiredDepth);
            if (!water.AllColumnsOk)
            {
                ShipyardFailureHighlighter.HighlightWaterFailures(_sapi, player, zone, requiredDepth, 0, 0.0, null);
                return LaunchValidationResult.Fail(WaterColumnChecker.FormatFailureMessage(water, _sapi.World) +
                    " Failing columns are briefly marked: red = obstructed, orange = too shallow.");
            }

            // Corner totems must stand clear of the water.
            var wetCorners = ShipyardReadinessEvaluator.FindWetCorners(_sapi.World, zone);
            if (wetCorners.Count > 0)
            {
                ShipyardFailureHighlighter.HighlightWetCorners(_sapi, player, wetCorners, 0.0);
                BlockPos firstWet = wetCorners[0];
                return LaunchValidationResult.Fail($"{wetCorners.Count} corner totem(s) stand in the water " +
                    $"(first at {PlayerCoords.Format(_sapi.World, firstWet)}; highlighted yellow). " +
                    "The Shipyard must hang clear above the water, or the sea floods the base of the build. " +
                    "Raise the totem(s) above the waterline and re-form the boundary.");
            }

            // The build must form a single connected hull.
            var contiguity = ContiguityChecker.Check(_sapi.World, zone.BuildMinX, zone.BuildMaxX + 1,
                zone.CentroidY - zone.HalfExtentY, zone.CentroidY + zone.HalfExtentY + 1,
                zone.BuildMinZ, zone.BuildMaxZ + 1, 0, exclusions);
            if (!contiguity.AllContiguous)
            {
                ShipyardFailureHighlighter.HighlightStructure(_sapi, player, zone, 0, 0.0);
                string orphanHint = contiguity.FirstOrphanPos != null
                    ? " First orphan: " + PlayerCoords.Format(_sapi.World, contiguity.FirstOrphanPos) + "."
                    : "";
                return LaunchValidationResult.Fail($"Ship has {contiguity.OrphanBlocks} disconnected " +
                    $"block(s) — only {contiguity.ReachedBlocks} of {contiguity.TotalBlocks} form a single connected hull." +
                    orphanHint +
                    " Disconnected block(s) are highlighted amber; any blocks below the frame are purple (out of bounds); everything else is your main hull.");
            }

            // No part of the ship may sit below the shipyard frame.
            var hull = HullStructureAnalyzer.Analyze(_sapi.World, zone.BuildMinX, zone.BuildMaxX, zone.BuildMinZ, zone.BuildMaxZ,
                zone.CentroidY - zone.HalfExtentY, zone.CentroidY + zone.HalfExtentY, 16, 0, exclusions, 300);
            if (hull.PurpleCount > 0)
            {
                ShipyardFailureHighlighter.HighlightStructure(_sapi, player, hull, 0.0);
                string firstAt = hull.PurpleCells.Count > 0
                    ? " First at " + PlayerCoords.Format(_sapi.World, hull.PurpleCells[0]) + "."
                    : "";
                return LaunchValidationResult.Fail($"{hull.PurpleCount} block(s) of your ship sit below the " +
                    "shipyard frame, out of bounds (highlighted purple)." + firstAt +
                    " The launch only lifts what is inside the box, so it would leave them behind and the ship would land on them. Raise them to at or above the frame floor.");
            }

            // The build must float.
            var buoyancy = BuoyancyProjector.Check(_sapi.World, zone.BuildMinX, zone.BuildMaxX + 1,
                zone.CentroidY - zone.HalfExtentY, zone.CentroidY + zone.HalfExtentY + 1,
                zone.BuildMinZ, zone.BuildMaxZ + 1, 1000.0, 0, exclusions);
            if (!buoyancy.WillFloat)
            {
                return LaunchValidationResult.Fail(BuoyancyProjector.FormatFailureMessage(in buoyancy));
            }

            // Fixtures: one dormant wheel, some propulsion, sails ≤ 4, oars ≤ 4.
            var fixtures = CheckDormantFixtures(zone);
            if (!fixtures.IsValid) return fixtures;

            return LaunchValidationResult.Ok();
        }

        /// <summary>Fixture checks of the build: exactly one Dormant Wheel, at least one sail or oar,
        /// sails ≤ 4, oars ≤ 4 — using the
        /// <see cref="ShipyardReadinessEvaluator.CountDormantFixtures"/> scan.</summary>
        private LaunchValidationResult CheckDormantFixtures(RenteVo.Systems.ProtectedZone zone)
        {
            var counts = ShipyardReadinessEvaluator.CountDormantFixtures(_sapi.World, zone);
            if (!counts.WheelOk)
            {
                return LaunchValidationResult.Fail($"The Sanctification needs exactly one Dormant Wheel " +
                    $"in the build; found {counts.Wheels}. Place a single dormant " +
                    "helm before performing the ritual.");
            }
            if (!counts.HasPropulsion)
            {
                return LaunchValidationResult.Fail("The Sanctification needs at least one Dormant Sail or Dormant Oar in the build — the ship needs some way to move once awakened.");
            }
            if (!counts.SailsWithinCap)
            {
                return LaunchValidationResult.Fail($"The build has {counts.Sails} Dormant Sails; the maximum " +
                    $"is {MaxSails}. Remove the excess before sanctifying.");
            }
            if (!counts.OarsWithinCap)
            {
                return LaunchValidationResult.Fail($"The build has {counts.Oars} Dormant Oars; the maximum " +
                    $"is {MaxOars}. Remove the excess before sanctifying.");
            }

            return LaunchValidationResult.Ok();
        }

        /// <summary>The corner totem positions of the zone, so they are not counted as
        /// content blocks. Returns an empty list if the zone has no stored corners.</summary>
        private static List<BlockPos> BuildCornerExclusionList(RenteVo.Systems.ProtectedZone zone)
        {
            var excl = new List<BlockPos>();
            if (zone.CornerCoords == null) return excl;
            // CornerCoords is a flat list of x, y, z triples. A trailing partial triple is ignored
            // by the integer division.
            int n = zone.CornerCoords.Count / 3;
            for (int i = 0; i < n; i++)
                excl.Add(new BlockPos(zone.CornerCoords[i * 3], zone.CornerCoords[i * 3 + 1], zone.CornerCoords[i * 3 + 2], 0));
            return excl;
        }

        /// <summary>Corner-charge consume by zone ID; does nothing if the zone no longer exists.</summary>
        private void ConsumeChargesForZone(long zoneId)
        {
            // Zone ID 0 is the "no zone" marker, so there is nothing to consume.
            if (zoneId == 0) return;
            foreach (var z in _zoneRegistry.AllZones)
            {
                if (z.Id == zoneId) { ConsumeCornerCharges(z); return; }
            }
        }

        private void ConsumeCornerCharges(RenteVo.Systems.ProtectedZone zone)
        {
            // Clear the charge on each corner totem's block entity; a missing entity or
            // behavior is logged and skipped.
            int consumed = 0;
            // A single probe position is reused for every corner to avoid allocating one per
            // corner.
            var probe = new BlockPos(0, 0, 0, 0);
            foreach (var pos in BuildCornerExclusionList(zone))
            {
                probe.Set(pos.X, pos.Y, pos.Z);
                var cornerEntity = _sapi.World.BlockAccessor.GetBlockEntity(probe);
                var charge = cornerEntity?.GetBehavior<RenteVo.Idol.BEBehaviorShipwrightIdolCharge>();
                if (charge == null)
                {
                    _sapi.Logger.Debug($"[RenteVo] ConsumeCornerCharges: no charge " +
                        $"behavior at corner ({pos.X},{pos.Y},{pos.Z}) " +
                        $"(zone #{zone.Id}); skipping.");
                    continue;
                }
                // Both the flag and the accumulated hours are reset, so a corner must charge for
                // the full time again. MarkDirty sends the change to clients and to the save.
                charge.IsCharged = false;
                charge.ChargedHours = 0.0;
                cornerEntity?.MarkDirty(true);
                consumed++;
            }
        }

        /// <summary>Return the count of non-air, non-liquid blocks in the zone's build volume.
        /// Positions listed in <paramref name="excludePositions"/> (the corner totems) are skipped.</summary>
        private int CountNonAirBlocks(RenteVo.Systems.ProtectedZone zone, IList<BlockPos> excludePositions = null)
        {
            int count = 0;
            int minX = zone.BuildMinX;
            int maxX = zone.BuildMaxX;
            int minZ = zone.BuildMinZ;
            int maxZ = zone.BuildMaxZ;
            int minY = zone.CentroidY - zone.HalfExtentY;
            int maxY = zone.CentroidY + zone.HalfExtentY;
            var scan = new BlockPos(0, 0, 0, 0);

            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    for (int z = minZ; z <= maxZ; z++)
                    {
                        scan.Set(x, y, z);
                        var blk = _sapi.World.BlockAccessor.GetBlock(scan);
                        // Block ID 0 is air. Liquids are skipped as well, so water inside the box
                        // does not count toward the 20-block minimum.
                        if (blk == null || blk.Id == 0 || blk.IsLiquid()) continue;

                        // Skip corner positions — they are corner totems, not ship content.
                        bool isCornerExcluded = false;
                        if (excludePositions != null)
                        {
                            // This is a linear scan of the excluded corners for every block. It
                            // stays cheap because a zone only has a few corners.
                            for (int i = 0; i < excludePositions.Count; i++)
                            {
                                var cp = excludePositions[i];
                                if (cp.X == x && cp.Y == y && cp.Z == z) { isCornerExcluded = true; break; }
                            }
                        }
                        if (isCornerExcluded) continue;

                        count++;
                    }
                }
            }
            return count;
        }

        /// <summary>Verify all corner idols of the zone are currently charged. Zones with fewer
        /// than four stored corners pass. Used as a launch precondition.</summary>
        private LaunchValidationResult CheckCornerIdolsCharged(RenteVo.Systems.ProtectedZone zone)
        {
            // Fewer than 12 values means fewer than four complete corners, and such a zone passes
            // with no charge check at all.
            if (zone.CornerCoords == null || zone.CornerCoords.Count < 12)
                return LaunchValidationResult.Ok();

            int n = zone.CornerCoords.Count / 3;
            for (int i = 0; i < n; i++)
            {
                int cx = zone.CornerCoords[i * 3];
                int cy = zone.CornerCoords[i * 3 + 1];
                int cz = zone.CornerCoords[i * 3 + 2];
                var probe = new BlockPos(cx, cy, cz, 0);
                var entity = _sapi.World.BlockAccessor.GetBlockEntity(probe);
                var charge = entity?.GetBehavior<RenteVo.Idol.BEBehaviorShipwrightIdolCharge>();
                if (charge == null || !charge.IsCharged)
                {
                    return LaunchValidationResult.Fail("Corner idol at " + PlayerCoords.Format(_sapi.World, cx, cy, cz) +
                        " is not charged. Place idols at a leyline hotspot for 2 in-game hours.");
                }
            }
            return LaunchValidationResult.Ok();
        }

        /// <summary>Name prefix of the templates saved automatically before a launch.</summary>
        internal const string AutoTemplatePrefix = "sanctified-";

        /// <summary>When enabled, save the zone as <c>sanctified-&lt;UTC timestamp&gt;</c>
        /// before launch. A failed save is logged and the launch proceeds. After a save,
        /// prune auto-saved templates down to <c>RitualConfig.SanctificationAutoTemplateRetainCount</c>.</summary>
        private void TryAutoTemplateSave(IServerPlayer player, RenteVo.Systems.ProtectedZone zone)
        {
            var cfg = RenteVoModSystem.Config;
            if (cfg?.SanctificationAutoTemplateSaveEnabled != true) return;
            // Timestamp names sort in time order, and saves made within the same second share a
            // name.
            string name = $"{AutoTemplatePrefix}{DateTime.UtcNow:yyyy-MM-dd-HH-mm-ss}";
            var cuboid = SanctificationLaunchHelper.ZoneToCuboidi(zone);
            // The height is HalfExtentY * 2 + 1 because the vertical range is inclusive around the
            // centroid. Example: a half extent of 3 gives a height of 7.
            var size = new Vec3i(zone.BuildMaxX - zone.BuildMinX + 1, zone.HalfExtentY * 2 + 1, zone.BuildMaxZ - zone.BuildMinZ + 1);
            try
            {
                var res = ShipTemplateCommand.SaveImpl(_sapi, name, cuboid, -1, size, zone.BowFacing);
                if (res.Success)
                {
                    // After a successful auto-save, prune surplus sanctified-* entries.
                    int retain = cfg.SanctificationAutoTemplateRetainCount;
                    PruneOldAutoTemplates(retain);
                }
                else
                {
                    _sapi.Logger.Warning($"[RenteVo] Auto-template-save '{name}' " +
                        $"FAILED: {res.ErrorMessage}. Launch proceeds without backup.");
                }
            }
            catch (Exception ex)
            {
                _sapi.Logger.Error($"[RenteVo] Auto-template-save '{name}' threw: {ex.Message}. Launch proceeds without backup.");
            }
        }

        /// <summary>After an auto-save, delete the first <c>sanctified-*</c> templates in listing
        /// order beyond <paramref name="retainCount"/> (at least one is kept). Only names with
        /// the auto-save prefix are candidates. Does nothing when at or under the cap; logs
        /// one line per pass with the count pruned.</summary>
        private void PruneOldAutoTemplates(int retainCount)
        {
            // A retain count of zero or less is raised to 1, so pruning never deletes every
            // auto-save.
            if (retainCount < 1) retainCount = 1;
            try
            {
                var allNames = ShipTemplate.ListTemplateNames(_sapi);
                var autoTemplateNameBuffer = new List<string>(allNames.Count);
                foreach (var n in allNames)
                {
                    if (n != null && n.StartsWith(AutoTemplatePrefix, StringComparison.Ordinal))
                    {
                        autoTemplateNameBuffer.Add(n);
                    }
                }
                int totalAuto = autoTemplateNameBuffer.Count;
                int surplus = totalAuto - retainCount;
                if (surplus <= 0) return;    // fast path

                int pruned = 0;
                // The entries deleted are the first `surplus` names in listing order. They are the
                // oldest only if ListTemplateNames returns names in ascending order, and the
                // timestamp format keeps that order sortable.
                for (int i = 0; i < surplus; i++)
                {
                    string victim = autoTemplateNameBuffer[i];
                    try
                    {
                        bool ok = ShipTemplate.DeleteFromDisk(_sapi, victim);
                        // A delete that returns false is not counted and not retried, so the
                        // surplus may remain until the next save.
                        if (ok) pruned++;
                    }
                    catch (Exception innerEx)
                    {
                        _sapi.Logger.Warning($"[RenteVo] Failed to prune auto-template " +
                            $"'{victim}': {innerEx.Message}");
                    }
                }
                if (pruned > 0)
                {
                    ModLog.Debug(_sapi.Logger, $"Auto-template retention: pruned {pruned} old " +
                        $"sanctified-* template(s); kept newest {retainCount} (was {totalAuto}).");
                }
            }
            catch (Exception ex)
            {
                _sapi.Logger.Warning($"[RenteVo] Auto-template prune pass threw: {ex.Message}. Launch unaffected.");
            }
        }
    }
}
