/*
 * Builds a plain-text report of the static diagnostic counters kept by the ship carry, collision,
 * rendering, relight and block-edit classes. It returns the report as the command's chat reply and
 * also writes it to the server log. The single handler first checks that an in-game player on the
 * server called it. It then reads the counters section by section into one StringBuilder and
 * derives percentages only when their denominators are positive, so no line shows NaN or Infinity.
 * An optional "reset" argument zeroes the listed classes' counters only after every value has been
 * read, so the returned report always shows the totals from before the reset.
 */
using System;
using System.Text;
using RenteVo.Commands;
using RenteVo.Shipwright.Behaviors;
using RenteVo.Shipwright.Fixtures;
using RenteVo.Shipwright.Patches;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Commands
{
    /// <summary>
    /// In-game diagnostic for player and entity movement on ships.
    /// Dumps the static diagnostic counters to chat and to the server log,
    /// so the user can identify which path is dead.
    /// </summary>
    public static class ShipCarryCountersCommand
    {
        /// <summary>
        /// Gets its result by reading each counter, formatting it beside a label and hint text, and
        /// returning TestOutput.Success with the whole report. The two early returns use
        /// TestOutput.Error, so they skip the report, the log write and the reset.
        /// </summary>
        public static TextCommandResult HandleCarryCounters(TextCommandCallingArgs args)
        {
            // The type test is false both when Player is null, as for a console or other
            // non-player caller, and when the player object is not a server player. Either case
            // stops here before any counter is read.
            if (!(args.Caller.Player is IServerPlayer))
                return TestOutput.Error("This command must be run by an in-game player.");

            // The null-conditional on Entity and the as-cast turn a missing entity and a
            // non-server API into the same null. The next check turns that null into an error.
            // Within this method, sapi is used only to write the log.
            var sapi = (args.Caller.Player.Entity?.Api as ICoreServerAPI);
            if (sapi == null)
                return TestOutput.Error("Could not resolve server API.");

            // Optional "reset" subcommand zeroes all counters after dump.
            bool doReset = args.ArgCount >= 1
                && args[0] is string s
                && string.Equals(s.Trim(), "reset", StringComparison.OrdinalIgnoreCase);

            // All sections go into one builder in a fixed order, so the chat reply and the log
            // entry list the counters in the same sequence every time.
            var sb = new StringBuilder();
            // The CLIENT and SERVER words in the headings are only label text. The method prints
            // whatever values the static fields hold in the process where the command runs.
            sb.AppendLine("ClientSideRiderCarry diagnostic counters (CLIENT side):");
            sb.AppendLine($"  OnClientTickInvocations: {ClientSideRiderCarry.Diag_OnClientTickInvocations}");
            sb.AppendLine($"  CapiNullCount:           {ClientSideRiderCarry.Diag_CapiNullCount}");
            sb.AppendLine($"  PlayerNullCount:         {ClientSideRiderCarry.Diag_PlayerNullCount}");
            sb.AppendLine($"  ShipsNullCount:          {ClientSideRiderCarry.Diag_ShipsNullCount}");
            sb.AppendLine($"  ShipsEmptyCount:         {ClientSideRiderCarry.Diag_ShipsEmptyCount}");
            sb.AppendLine($"  TryCarryCalled:          {ClientSideRiderCarry.Diag_TryCarryCalled}");
            sb.AppendLine($"  TryCarryReturnedTrue:    {ClientSideRiderCarry.Diag_TryCarryReturnedTrue}");
            sb.AppendLine($"  TryYawCarryCalled:       {ClientSideRiderCarry.Diag_TryYawCarryCalled}");
            sb.AppendLine($"  YawAppliedCount:         {ClientSideRiderCarry.Diag_YawAppliedCount}");
            // Empty AppendLine calls add a blank line between sections, which keeps each group
            // readable in chat and in the log.
            sb.AppendLine("");
            sb.AppendLine("Linear carry under-fire diagnostic (added 2026-05-06):");
            sb.AppendLine($"  FingerprintChangesObserved: {ClientSideRiderCarry.Diag_FingerprintChangesObserved}");
            sb.AppendLine($"  LinearCarryCommitted:       {ClientSideRiderCarry.Diag_LinearCarryCommitted}");
            sb.AppendLine($"  LinearCarryFallback:        {ClientSideRiderCarry.Diag_LinearCarryFallback}");
            // Reading the two values into locals lets the commit rate here and the rollback rate
            // in the rollback section divide by the same FingerprintChangesObserved reading.
            long fpObs = ClientSideRiderCarry.Diag_FingerprintChangesObserved;
            long commit = ClientSideRiderCarry.Diag_LinearCarryCommitted;
            // Without this guard, a zero denominator in the double division would print Infinity
            // or NaN instead of a percentage.
            if (fpObs > 0)
            {
                // Multiplying by 100.0 first makes the expression floating point, so no integer
                // division cuts the result. For example, 150 commits over 200 fingerprint changes
                // give 75.0%.
                double commitRate = 100.0 * commit / fpObs;
                sb.AppendLine($"  Commit-rate: {commitRate:F1}% (Committed / FingerprintChangesObserved)");
            }
            // This hint text is printed unconditionally, even when no commit-rate line was written
            // above it.
            sb.AppendLine("  (Commit + Fallback should sum to FingerprintChangesObserved.");
            sb.AppendLine("   Healthy: ~100% commit-rate when ship is moving and player is on deck.");
            sb.AppendLine("   Low commit-rate = many ticks where fingerprint advanced but carry didn't");
            sb.AppendLine("   apply -- the ship's per-tick motion is not being transferred to the player,");
            sb.AppendLine("   producing the observed under-fire that feels like deck-vibration.)");
            sb.AppendLine("");
            // The partition counters are copied into locals because the same values feed both the
            // lines below and the player share computed after the chisel section.
            long postfixForPlayer = CollisionTesterShipAppend.Diag_PostfixForPlayer;
            long postfixForNonPlayer = CollisionTesterShipAppend.Diag_PostfixForNonPlayer;
            long postfixForNoEntity = CollisionTesterShipAppend.Diag_PostfixForNoEntity;
            long postfixEarlyBail = CollisionTesterShipAppend.Diag_PostfixEarlyBail;
            long postfixForMulti = MultiCollisionTesterShipAppend.Diag_PostfixForMultiTester;
            sb.AppendLine("Collision-postfix invocation partition (added 2026-05-08, #078):");
            sb.AppendLine($"  PostfixForPlayer:    {postfixForPlayer}  (CachingCollisionTester invoked DURING player physics)");
            sb.AppendLine($"  PostfixForNonPlayer: {postfixForNonPlayer}  (CachingCollisionTester invoked for ships, items, mobs, ...)");
            sb.AppendLine($"  PostfixForNoEntity:  {postfixForNoEntity}  (CurrentEntity null -- caller bypassed our prefix)");
            sb.AppendLine($"  PostfixEarlyBail:    {postfixEarlyBail}  (NearbyShips null/empty; postfix did nothing)");
            sb.AppendLine($"  PostfixForMultiTester: {postfixForMulti}  (MultiCollisionTester path -- usually 0)");
            // The append counters are printed as NonZero/Zero pairs per entity kind. Nothing is
            // derived from them, so a missing pair shows plainly as two zeros.
            long appendForPlayerNonZero = CollisionTesterShipAppend.Diag_PostfixAppendForPlayerNonZero;
            long appendForPlayerZero = CollisionTesterShipAppend.Diag_PostfixAppendForPlayerZero;
            long appendForNonPlayerNonZero = CollisionTesterShipAppend.Diag_PostfixAppendForNonPlayerNonZero;
            long appendForNonPlayerZero = CollisionTesterShipAppend.Diag_PostfixAppendForNonPlayerZero;
            // This cumulative count is printed as a raw total. Dividing it by the NonZero counts
            // above would give slabs per pushing fire, but the code leaves that step to the
            // reader.
            long cumulativeAppend = CollisionTesterShipAppend.Diag_PostfixCumulativeAppendCount;
            sb.AppendLine($"  Append for Player:    NonZero={appendForPlayerNonZero}  Zero={appendForPlayerZero}  (M5.12-D follow-up: did the postfix actually push voxels?)");
            sb.AppendLine($"  Append for NonPlayer: NonZero={appendForNonPlayerNonZero}  Zero={appendForNonPlayerZero}  (Zero high = items/falling-blocks postfix runs but finds no deck voxel in sweep)");
            sb.AppendLine($"  Cumulative slabs appended: {cumulativeAppend}  (sum of LastAppendCount across all postfix fires)");
            // Chisel-block collision partition.
            long chiselEncounters   = CollisionTesterShipAppend.Diag_ChiselEncounters;
            long chiselBeFound      = CollisionTesterShipAppend.Diag_ChiselBeFound;
            long chiselBeNull       = CollisionTesterShipAppend.Diag_ChiselBeNull;
            long chiselFallback     = CollisionTesterShipAppend.Diag_ChiselFullCubeFallback;
            long chiselSlabsTotal   = CollisionTesterShipAppend.Diag_ChiselSlabsCumulative;
            // The chisel counters are read into locals first because both the average-slab figure
            // and the fallback verdict below reuse them.
            sb.AppendLine("Chisel-block collision (added 2026-05-18, M5.20):");
            sb.AppendLine($"  ChiselEncounters:         {chiselEncounters}  (BlockMicroBlock hits in the inner voxel loop)");
            sb.AppendLine($"  ChiselBeFound:            {chiselBeFound}  (dim.GetBlockEntity returned a BlockEntityMicroBlock)");
            sb.AppendLine($"  ChiselBeNull:             {chiselBeNull}  (BE lookup miss -- 1a smoking gun)");
            sb.AppendLine($"  ChiselFullCubeFallback:   {chiselFallback}  (returned localBoxes matched (0,0,0)-(1,1,1) full cube -- ACTUAL bug signal)");
            // The inline conditional prints "n/a" when there are no encounters, because a double
            // division by zero would print NaN. Otherwise it divides the slab total by encounters.
            // For example, 30 slabs over 12 encounters prints 2.50.
            sb.AppendLine($"  ChiselSlabsCumulative:    {chiselSlabsTotal}  (avg slabs/chisel = {(chiselEncounters > 0 ? ((double)chiselSlabsTotal / chiselEncounters).ToString("F2") : "n/a")})");
            // The verdict line needs both counts to be positive. Zero encounters print no verdict
            // at all, and encounters with zero fallbacks go to the branch below.
            if (chiselEncounters > 0 && chiselFallback > 0)
            {
                // For example, 4 fallbacks among 40 encounters give 10.0%.
                double fallbackPct = 100.0 * chiselFallback / chiselEncounters;
                // The named hypothesis comes from one comparison. BeNull strictly greater than
                // BeFound selects the 1a text, and a tie or fewer misses selects the 1b text, so
                // equal counts always report 1b.
                sb.AppendLine($"  -> {fallbackPct:F1}% of chisel hits collapsed to full-cube collision. " +
                              $"{(chiselBeNull > chiselBeFound ? "Hypothesis 1a (BE lookup miss)" : "Hypothesis 1b (BE found but selectionBoxesStd empty)")}" +
                              $" is dominant.");
            }
            else if (chiselEncounters > 0)
            {
                // This line is reached only when encounters were recorded and the fallback count
                // is not positive.
                sb.AppendLine($"  -> 0% full-cube fallback: chisel collision is working correctly for this sample.");
            }
            // The denominator leaves out EarlyBail and the MultiTester count, so the share divides
            // only the player, non-player and no-entity fires. For example, 30, 60 and 10 fires
            // give a 30.0% player share.
            long totalPostfixFires = postfixForPlayer + postfixForNonPlayer + postfixForNoEntity;
            if (totalPostfixFires > 0)
            {
                double playerPct = 100.0 * postfixForPlayer / totalPostfixFires;
                sb.AppendLine($"  Player share: {playerPct:F1}% of postfix fires were during player physics");
                // This explanation is printed whenever any fire was counted, whatever the actual
                // share is.
                sb.AppendLine("  (If PostfixForPlayer is 0 while PostfixForNonPlayer grows, the player's");
                sb.AppendLine("   collision query takes a path that bypasses our prefix's CurrentEntity stamp");
                sb.AppendLine("   -- meaning ship walls aren't being added to the player's collision sweep.");
                sb.AppendLine("   That would explain 'walking through walls.' If PostfixForPlayer is high but");
                sb.AppendLine("   walls still don't block, the bug is in our box geometry or vanilla's");
                sb.AppendLine("   pushOutX/pushOutZ handling of pre-existing overlaps.)");
            }
            sb.AppendLine("");
            // These three counters come from the passive-physics prefix. They are printed
            // directly, and only PassiveStashCount also decides whether the hint below appears.
            long passiveStashCount = PassivePhysicsMotionAndCollisionPrefix.PassiveStashCount;
            long passiveNoShipsCount = PassivePhysicsMotionAndCollisionPrefix.PassiveNoShipsCount;
            long passiveClientSkipCount = PassivePhysicsMotionAndCollisionPrefix.PassiveClientSkipCount;
            sb.AppendLine("Passive-physics collision-stash prefix (added 2026-05-11, M5.12-D):");
            sb.AppendLine($"  PassiveStashCount:    {passiveStashCount}  (prefix fired and stashed >=1 nearby ship -- items/falling-blocks near a hull)");
            sb.AppendLine($"  PassiveNoShipsCount:  {passiveNoShipsCount}  (prefix fired with no ships in range -- common on ship-free regions)");
            sb.AppendLine($"  PassiveClientSkipCount: {passiveClientSkipCount}  (prefix early-bailed on client side; expected non-zero in single-player)");
            // The hint compares stash growth with PostfixForNonPlayer printed earlier. It is shown
            // only once some stashing has been counted, because the comparison needs a non-zero
            // stash count to mean anything.
            if (passiveStashCount > 0)
            {
                sb.AppendLine("  (Healthy when ship is loaded and items are in flight: PassiveStashCount grows in step");
                sb.AppendLine("   with PostfixForNonPlayer above. If PassiveStashCount > 0 while PostfixForNonPlayer");
                sb.AppendLine("   stays at 0, the collision walk is taking a different code path than our stash feeds.)");
            }
            sb.AppendLine("");
            // The two snap outcomes are kept as locals because their sum serves as both the guard
            // and the denominator of the fire rate.
            long snapApplied = EntityItemRideShipPostfix.ItemYSnapApplyCount;
            long snapWindowMiss = EntityItemRideShipPostfix.ItemYSnapWindowMissCount;
            sb.AppendLine("Item Y-snap (added 2026-05-11, M5.12-E):");
            sb.AppendLine($"  ItemYSnapApplyCount:      {snapApplied}  (host ship found AND motion.Y<=0 AND Y within snap window -- snap fired)");
            sb.AppendLine($"  ItemYSnapWindowMissCount: {snapWindowMiss}  (host ship found but motion.Y>0 or Y outside snap window -- snap skipped)");
            if (snapApplied + snapWindowMiss > 0)
            {
                // The rate is applied snaps over applied plus skipped snaps. For example, 45
                // applied and 15 skipped give 75.0%.
                double snapFireRate = 100.0 * snapApplied / (snapApplied + snapWindowMiss);
                sb.AppendLine($"  Snap fire rate: {snapFireRate:F1}% (high ratio = items latched; low ratio = snap window may need widening for the workload)");
            }
            sb.AppendLine("");
            // These five column counters are read here but printed later, in the SampleColumn
            // section after the pre-transport lines, so reading order and printing order differ.
            long colApplied = ShipwrightProximity.Diag_ColumnChiselAccept;
            long colBeFell = ShipwrightProximity.Diag_ColumnChiselRejectFell;
            long colEmptyFell = ShipwrightProximity.Diag_ColumnChiselEmptyFell;
            long colLegacyHit = ShipwrightProximity.Diag_ColumnLegacyHit;
            long colLegacyMiss = ShipwrightProximity.Diag_ColumnLegacyMiss;
            // The pre-transport counters are read into locals because three separate rates below
            // combine different subsets of them.
            long ptApplied = PassivePhysicsOnPhysicsTickPreTransportPrefix.Diag_PreTransportApplyCount;
            long ptNoHost = PassivePhysicsOnPhysicsTickPreTransportPrefix.Diag_PreTransportNoHostCount;
            long ptNoShips = PassivePhysicsOnPhysicsTickPreTransportPrefix.Diag_PreTransportNoShipsCount;
            long ptClientSkip = PassivePhysicsOnPhysicsTickPreTransportPrefix.Diag_PreTransportClientSkipCount;
            long ptWallSkip = PassivePhysicsOnPhysicsTickPreTransportPrefix.Diag_PreTransportWallGuardRefused;
            sb.AppendLine("Pre-physics-tick translation (added 2026-05-12, M5.12-G + H):");
            sb.AppendLine($"  PreTransportApplyCount:    {ptApplied}  (prefix translated entity.Pos.X/Z to speculative post-Shard-F position before vanilla collision)");
            sb.AppendLine($"  PreTransportNoHostCount:   {ptNoHost}  (entity in proximity but no ship's deck under speculative XZ -- common for items in water)");
            sb.AppendLine($"  PreTransportNoShipsCount:  {ptNoShips}  (no ships in proximity -- expected on ship-free regions)");
            sb.AppendLine($"  PreTransportClientSkipCount: {ptClientSkip}  (prefix bailed on client side -- expected non-zero in single-player)");
            sb.AppendLine($"  PreTransportWallGuardRefused: {ptWallSkip}  (M5.12-H: translation would deepen wall overlap -- refused to phase entity through wall)");
            long ptDoubleTickSkip = PassivePhysicsOnPhysicsTickPreTransportPrefix.Diag_PreTransportDoubleTickSkipped;
            sb.AppendLine($"  PreTransportDoubleTickSkipped: {ptDoubleTickSkip}  (M5.12-I: PhysicsManager double-fired OnPhysicsTick this tick; second call was a dedup no-op)");
            if (ptApplied > 0)
            {
                // The guard makes ptApplied positive, so the denominator is positive too. The rate
                // is skips over applies plus skips. For example, 90 applies and 10 skips give
                // 10.0%.
                double doubleTickRate = 100.0 * ptDoubleTickSkip / (ptApplied + ptDoubleTickSkip);
                sb.AppendLine($"  DoubleTick skip rate (vs applies): {doubleTickRate:F1}% (non-zero = server is processing >=2 physics ticks per main loop; 50%+ = consistently doubled)");
            }
            if (ptApplied + ptNoHost + ptWallSkip > 0)
            {
                // The denominator counts only outcomes where ships were nearby: applies, no-host
                // misses and wall refusals. NoShips and ClientSkip are left out. For example, 80,
                // 15 and 5 give 80.0%.
                double applyRate = 100.0 * ptApplied / (ptApplied + ptNoHost + ptWallSkip);
                sb.AppendLine($"  Pre-transport apply rate (vs ships nearby): {applyRate:F1}% (high = items mostly latched to deck; low = items mostly off-deck or below the search window)");
            }
            if (ptApplied > 0)
            {
                // Printed with two decimals because refusals are expected to be rare. For example,
                // 199 applies and 1 refusal give 0.50%.
                double wallRefuseRate = 100.0 * ptWallSkip / (ptApplied + ptWallSkip);
                sb.AppendLine($"  Wall-guard refusal rate (vs successful applies): {wallRefuseRate:F2}% (steady state ~0%; spikes during fast lateral ship motion near walls)");
            }
            sb.AppendLine("");
            sb.AppendLine("SampleColumn path attribution (added 2026-05-12, M5.12-F):");
            sb.AppendLine($"  ChiselAccept:        {colApplied}  (chisel-aware found top voxel in snap window -- fast path)");
            sb.AppendLine($"  ChiselRejectFell:    {colBeFell}  (chisel top voxel above feet+tolerance -- fell to legacy walk for lower deck)");
            sb.AppendLine($"  ChiselEmptyFell:     {colEmptyFell}  (chisel had no entry for (lx,lz) -- fell to legacy walk; M5.12-F new behavior)");
            sb.AppendLine($"  LegacyHit:           {colLegacyHit}  (legacy walk found a deck-top after chisel fell through)");
            sb.AppendLine($"  LegacyMiss:          {colLegacyMiss}  (legacy walk completed window with no hit)");
            // The total adds only the three end states named in the labels: accept, legacy hit and
            // legacy miss. The two chisel fall-through counters are left out, because the labels
            // say each fall-through goes on to the legacy walk.
            long colTotal = colApplied + colLegacyHit + colLegacyMiss;
            if (colTotal > 0)
            {
                double accPct = 100.0 * colApplied / colTotal;
                double legacyPct = 100.0 * colLegacyHit / colTotal;
                // The miss share is computed inside the format string. The three shares divide by
                // the same total, so they add up to 100% except for rounding.
                sb.AppendLine($"  Path distribution: ChiselAccept={accPct:F1}%  LegacyHit={legacyPct:F1}%  Miss={100.0*colLegacyMiss/colTotal:F1}%");
                // The rescue rate is printed only when there were empty-column fall-throughs and
                // at least one legacy hit. That also keeps the denominator, which is at least
                // colEmptyFell, above zero.
                if (colEmptyFell > 0 && colLegacyHit > 0)
                {
                    // The rescue rate divides legacy hits by both fall-through kinds together. For
                    // example, 30 empty and 10 rejected fall-throughs with 20 legacy hits give
                    // 50.0%.
                    double rescuePct = 100.0 * colLegacyHit / (colEmptyFell + colBeFell);
                    sb.AppendLine($"  Legacy-walk rescue rate: {rescuePct:F1}% of chisel fall-throughs found a deck. High = chisel cache is missing columns; low = legacy walk also can't find them (item genuinely not over a deck).");
                }
            }
            sb.AppendLine("");
            // The recovery counts are longs, while MaxRecoveryDistance is a double that is printed
            // with four decimals rather than as a count.
            long rcFires = ClientSideRiderCarry.Diag_RecoveryFires;
            long rcFull = ClientSideRiderCarry.Diag_RecoveryFullySuccessful;
            long rcPartial = ClientSideRiderCarry.Diag_RecoveryPartiallySuccessful;
            long rcNone = ClientSideRiderCarry.Diag_RecoveryNoImprovement;
            long rcVetoed = ClientSideRiderCarry.Diag_RecoveryDirectionallyVetoed;
            double rcMaxDist = ClientSideRiderCarry.Diag_MaxRecoveryDistance;
            sb.AppendLine("Pre-existing overlap recovery (added 2026-05-09, #083; veto guard #129 2026-05-11):");
            sb.AppendLine($"  RecoveryFires:                 {rcFires}  (player AABB overlapped a wall on TryCarry entry)");
            sb.AppendLine($"  RecoveryFullySuccessful:       {rcFull}  (search reduced count to 0 -- player extracted)");
            sb.AppendLine($"  RecoveryPartiallySuccessful:   {rcPartial}  (search reduced count but didn't fully clear)");
            sb.AppendLine($"  RecoveryNoImprovement:         {rcNone}  (no candidate offset improved -- local minimum)");
            sb.AppendLine($"  RecoveryDirectionallyVetoed:   {rcVetoed}  (#129: extraction was antiparallel to ship motion -- carry will resolve)");
            sb.AppendLine($"  MaxRecoveryDistance:           {rcMaxDist:F4} blocks");
            if (rcFires > 0)
            {
                // Each outcome share is its own count over RecoveryFires. For example, 15 full
                // successes among 20 fires give 75.0%.
                double fullPct = 100.0 * rcFull / rcFires;
                double partPct = 100.0 * rcPartial / rcFires;
                double failPct = 100.0 * rcNone / rcFires;
                double vetoPct = 100.0 * rcVetoed / rcFires;
                sb.AppendLine($"  Outcome split: full={fullPct:F1}%  partial={partPct:F1}%  failed={failPct:F1}%  vetoed={vetoPct:F1}%");
                // These thresholds are fixed text. The code compares none of the computed shares
                // against them, so the reader does that.
                sb.AppendLine("  (Healthy: full >= 70%, partial small, failed near 0%, vetoed small but non-zero on");
                sb.AppendLine("   a moving ship, MaxRecoveryDistance < 0.1m. If 'failed' dominates, the greedy");
                sb.AppendLine("   cardinal search isn't sufficient -- consider adding diagonal candidates or an");
                sb.AppendLine("   analytic exit-vector solution. If 'vetoed' dominates (>50%), either the guard");
                sb.AppendLine("   is too aggressive or the recovery-vs-carry equilibrium isn't the real bug --");
                sb.AppendLine("   flip RitualConfig.RecoveryDirectionalGuardEnabled to false to verify. If");
                sb.AppendLine("   MaxRecoveryDistance approaches 0.20 (the cap), the player is getting deep into");
                sb.AppendLine("   walls before recovery catches them, suggesting a faster-than-recovery feedback loop.)");
            }
            sb.AppendLine("");
            // The three per-axis bailout counts and the inspection count come from one diagnostics
            // class and are kept in locals for the per-axis rates.
            long pushOutBailX = CuboiddPushOutDiagnostics.Diag_PushOutBailoutX;
            long pushOutBailY = CuboiddPushOutDiagnostics.Diag_PushOutBailoutY;
            long pushOutBailZ = CuboiddPushOutDiagnostics.Diag_PushOutBailoutZ;
            long pushOutInspected = CuboiddPushOutDiagnostics.Diag_PushOutInspectedDuringPlayerPhysics;
            sb.AppendLine("PushOut bailout diagnostic (added 2026-05-08, #082):");
            sb.AppendLine($"  PushOutBailoutX:    {pushOutBailX}  (entity fully inside wall, pushOutX returned None)");
            sb.AppendLine($"  PushOutBailoutY:    {pushOutBailY}");
            sb.AppendLine($"  PushOutBailoutZ:    {pushOutBailZ}");
            sb.AppendLine($"  Inspected (player physics + nearby ship): {pushOutInspected}");
            if (pushOutInspected > 0)
            {
                // Each axis is divided by the same inspected count and printed with two decimals.
                // For example, 3 X-bailouts over 1200 inspections give 0.25%.
                double xRate = 100.0 * pushOutBailX / pushOutInspected;
                double yRate = 100.0 * pushOutBailY / pushOutInspected;
                double zRate = 100.0 * pushOutBailZ / pushOutInspected;
                sb.AppendLine($"  Bailout-rate: X={xRate:F2}% Y={yRate:F2}% Z={zRate:F2}%");
                sb.AppendLine("  (Healthy: 0% on all axes. Non-zero = entity AABB overlaps a wall AABB");
                sb.AppendLine("   on all three axes AND vanilla pushOut* returned without resolving it.");
                sb.AppendLine("   X/Y/Z counts should be roughly equal during a phasing event because");
                sb.AppendLine("   all three pushOut*'s bail simultaneously when the entity is fully inside.");
                sb.AppendLine("   Skewed counts suggest motion-axis-specific bailouts; equal counts");
                sb.AppendLine("   confirm 'fully inside the wall' is the dominant pattern.)");
            }
            sb.AppendLine("");
            sb.AppendLine("Carry collision rollback (added 2026-05-08, #076 / #077):");
            // The rollback counters are printed one per line. Four of them are then summed into
            // one rate.
            long rbRotFb = ClientSideRiderCarry.Diag_CarryRotationFallback;
            long rbAxFbX = ClientSideRiderCarry.Diag_CarryAxisFallbackX;
            long rbAxFbZ = ClientSideRiderCarry.Diag_CarryAxisFallbackZ;
            long rbFullAb = ClientSideRiderCarry.Diag_CarryFullAbort;
            long rbPreBy = ClientSideRiderCarry.Diag_CarryPreOverlapBypass;
            sb.AppendLine($"  CarryRotationFallback:  {rbRotFb}  (rotation skipped, kept linear-only carry)");
            sb.AppendLine($"  CarryAxisFallbackX:     {rbAxFbX}  (X carry skipped to avoid wall, Z applied)");
            sb.AppendLine($"  CarryAxisFallbackZ:     {rbAxFbZ}  (Z carry skipped to avoid wall, X applied)");
            sb.AppendLine($"  CarryFullAbort:         {rbFullAb}  (both axes would overlap, no carry this frame)");
            sb.AppendLine($"  CarryPreOverlapBypass:  {rbPreBy}  (#077: rollback chain bypassed; player already in wall)");
            // The sum leaves out CarryPreOverlapBypass, which its label says skips the rollback
            // chain, so the total counts only actual rotation, axis and full-abort rollbacks.
            long rbTotal = rbRotFb + rbAxFbX + rbAxFbZ + rbFullAb;
            if (fpObs > 0)
            {
                // The rate reuses fpObs from the linear-carry section. For example, 3 rollbacks
                // over 600 fingerprint changes give 0.50%.
                double rbRate = 100.0 * rbTotal / fpObs;
                sb.AppendLine($"  Total rollback rate:   {rbRate:F2}% of fingerprint changes");
                sb.AppendLine("  (Healthy: rollbacks grow when player walks into ship walls or ship spins");
                sb.AppendLine("   the player into a wall. ~0% on open-deck movement. If rollback rate is");
                sb.AppendLine("   high during normal walking on open deck, the wall-overlap check is");
                sb.AppendLine("   producing false positives -- check the AABB sample heights in");
                sb.AppendLine("   ShipwrightProximity.WouldSnapTargetOverlapShip.)");
            }
            sb.AppendLine("");
            sb.AppendLine("Speculative-path breakdown (added 2026-05-06):");
            // Attempts and commits are tracked separately with and without yaw, so each path gets
            // its own commit rate.
            long withYawAttempts = ClientSideRiderCarry.Diag_SpecWithYawAttempted;
            long withoutYawAttempts = ClientSideRiderCarry.Diag_SpecWithoutYawAttempted;
            long withYawCommits = ClientSideRiderCarry.Diag_SpecWithYawCommitted;
            long withoutYawCommits = ClientSideRiderCarry.Diag_SpecWithoutYawCommitted;
            sb.AppendLine($"  Spec attempted with yaw:    {withYawAttempts}");
            sb.AppendLine($"  Spec attempted w/o yaw:     {withoutYawAttempts}");
            sb.AppendLine($"  Spec committed with yaw:    {withYawCommits}");
            sb.AppendLine($"  Spec committed w/o yaw:     {withoutYawCommits}");
            if (withYawAttempts > 0)
                sb.AppendLine($"  Commit rate WITH yaw: {100.0 * withYawCommits / withYawAttempts:F1}%");
            if (withoutYawAttempts > 0)
                sb.AppendLine($"  Commit rate W/O yaw:  {100.0 * withoutYawCommits / withoutYawAttempts:F1}%");
            sb.AppendLine("  (If 'with yaw' commit rate << 'w/o yaw' commit rate, the rotation");
            sb.AppendLine("   step in combined-speculative is broken or the probe is mis-located.");
            sb.AppendLine("   If both rates are similar but low, the probe itself is too strict or");
            sb.AppendLine("   collision push-out is undoing carries.)");
            sb.AppendLine("");
            // Mode is formatted through its ToString in the interpolation, so the report shows the
            // current mode's name and no number is derived from it.
            sb.AppendLine($"PoseMode: {ShipwrightPoseConfig.Mode}");
            sb.AppendLine("");
            sb.AppendLine("GetRenderOffsetSubBlockPostfix counters (added 2026-05-07 #073, CLIENT side):");
            // These render counters are read straight from their static members without locals,
            // because no rate is derived from them.
            sb.AppendLine($"  LerpedFireCount:       {GetRenderOffsetSubBlockPostfix.LerpedFireCount}");
            sb.AppendLine($"  TickAlignedFireCount:  {GetRenderOffsetSubBlockPostfix.TickAlignedFireCount}");
            sb.AppendLine($"  NoShipBailCount:       {GetRenderOffsetSubBlockPostfix.NoShipBailCount}");
            sb.AppendLine($"  ShardASampleReads:     {GetRenderOffsetSubBlockPostfix.ShardASampleReads}");
            sb.AppendLine($"  ShardASampleUnderruns: {GetRenderOffsetSubBlockPostfix.ShardASampleUnderruns}");
            sb.AppendLine($"  ShardDSampleReads:     {EntityShapeRendererShipOffsetPatch.ShardDSampleReads}");
            sb.AppendLine($"  ShardDSampleUnderruns: {EntityShapeRendererShipOffsetPatch.ShardDSampleUnderruns}");
            sb.AppendLine($"  ShardESampleReads:     {RayTraceForSelectionShipPatch.ShardESampleReads}");
            sb.AppendLine($"  ShardESampleUnderruns: {RayTraceForSelectionShipPatch.ShardESampleUnderruns}");
            sb.AppendLine($"  LocalPlayerOnShipTicks: {ClientSideRiderCarry.Diag_LocalPlayerOnShipTicks}");
            // The frame counter is printed raw. The hint below explains its use as a join key.
            sb.AppendLine($"  RenderFrameCounter:    {ClientRenderFrameCounter.Counter}");
            sb.AppendLine("  (Confirms which PoseMode branch is actually firing in the chunk-render");
            sb.AppendLine("   path. Healthy under PoseMode=Lerped: LerpedFireCount grows fast while");
            sb.AppendLine("   TickAlignedFireCount stays at 0 (or vice versa). If both stay flat with");
            sb.AppendLine("   a ship loaded, the postfix isn't firing at all -- patch install issue.");
            sb.AppendLine("   NoShipBailCount > 0 means the dim's sub-dim id isn't registered with");
            sb.AppendLine("   ShipRenderAnchorRegistry; lazy populate from EntityChunkyShip.OnGameTick");
            sb.AppendLine("   should fix it on the next tick. RenderFrameCounter is the cross-trace");
            sb.AppendLine("   join key stamped on every client-side trace row.");
            sb.AppendLine("   ShardASampleReads (added #088, 2026-05-09) ticks once per Lerped firing");
            sb.AppendLine("   that successfully invoked Shard A's GetRenderOffset; should equal");
            sb.AppendLine("   LerpedFireCount on a chunkyship.json entity (Shard A is in the JSON's");
            sb.AppendLine("   client.behaviors). ShardASampleUnderruns counts the subset that returned");
            sb.AppendLine("   Vec3d.Zero (HOLD POSITION) -- expect ~0 in steady state; persistently");
            sb.AppendLine("   high values during throttle/spin = a Shard A buffer issue, not a wiring");
            sb.AppendLine("   issue.)");
            sb.AppendLine("   ShardDSampleReads (added #089, 2026-05-09) grows roughly with frame rate");
            sb.AppendLine("   while LocalPlayerOnShipTicks is non-zero -- the player-render-offset");
            sb.AppendLine("   postfix calls GetRenderOffset once per render frame for the local player");
            sb.AppendLine("   when CSRC has classified them as on a ship's deck. ShardDSampleUnderruns");
            sb.AppendLine("   = same HOLD POSITION subset semantics as Shard A.");
            sb.AppendLine("   ShardESampleReads (added #089, 2026-05-09) grows once per nearby ship");
            sb.AppendLine("   per cursor frame -- the click walker (RayTraceForSelection postfix) calls");
            sb.AppendLine("   GetRenderOffset for each candidate ship to align the raycast with the");
            sb.AppendLine("   visible chunks. Should equal TotalInvocations * (avg ships nearby).");
            sb.AppendLine("   ShardESampleUnderruns: same HOLD POSITION subset semantics.");
            sb.AppendLine("   LocalPlayerOnShipTicks: per-tick stamp by CSRC's TryCarry success path;");
            sb.AppendLine("   gates Shard D's hot path. If this stays at 0 while the player visibly");
            sb.AppendLine("   stands on a deck, CSRC's GetDeckTopUnder probe is rejecting -- means");
            sb.AppendLine("   Shard D will never apply the offset.)");
            sb.AppendLine("");

            sb.AppendLine("Mini-dim stale-mesh draw fix (added 2026-07-27, ship-glass flicker):");
            // The stale-mesh counters are printed directly. Only the hint text explains how
            // FireCount, SuppressedStaleDraws and CallsWithSuppression relate.
            sb.AppendLine($"  FireCount:               {MiniDimStaleMeshDrawFixPatch.FireCount}  (SetFullyVisible calls intercepted -- one per mini-dim pool, per render pass, per frame)");
            sb.AppendLine($"  SuppressedStaleDraws:    {MiniDimStaleMeshDrawFixPatch.SuppressedStaleDraws}  (Hide-flagged locations NOT submitted; each was a double-draw before this patch)");
            sb.AppendLine($"  CallsWithSuppression:    {MiniDimStaleMeshDrawFixPatch.CallsWithSuppression}  (how many of those calls hit at least one stale location)");
            // This is the counter the label marks as required to stay zero. The code prints it
            // without any check, so reading it is left to the user.
            sb.AppendLine($"  FieldInjectionBailCount: {MiniDimStaleMeshDrawFixPatch.FieldInjectionBailCount}  (MUST be 0 -- non-zero means MeshDataPool.poolLocations stopped resolving and the fix silently reverted)");
            sb.AppendLine("  (SuppressedStaleDraws is ALSO the ship-chunk churn meter. Park a ship, run");
            sb.AppendLine("   'carry-counters reset', wait 30s touching nothing, read it again. A ship that");
            sb.AppendLine("   is genuinely at rest re-tesselates zero times, so this should still be 0.");
            sb.AppendLine("   Growth means mini-dim chunks are being rebuilt while nothing is happening --");
            sb.AppendLine("   a real CPU/GPU cost that this patch only HIDES. Leading suspect is");
            sb.AppendLine("   ShipMiniDimRelightBroadcastFix: one mini-dim lighting task fans out to up to");
            sb.AppendLine("   125 MarkChunkDirty(fireDirtyEvent: true) calls, ungated and undeduped, and");
            sb.AppendLine("   ClientSystemRelight then dirties the task's chunk plus 26 neighbours BEFORE");
            sb.AppendLine("   its 'did anything actually change' early-return.)");
            sb.AppendLine("");

            sb.AppendLine("Per-frame render clock latch (added 2026-07-27, pass-divergence fix):");
            // The latch counters are printed here straight from their properties and then read
            // again into locals for the warm-hit rate. StalenessResamples is labelled a subset of
            // Resamples, so it is kept out of the denominator.
            sb.AppendLine($"  Resamples:          {ShipRenderFrameClock.Latch.Resamples}  (fresh instants taken -- should track render frame rate while a ship is visible)");
            sb.AppendLine($"  WarmHits:           {ShipRenderFrameClock.Latch.WarmHits}  (later callers in the same frame reusing that frame's instant -- THIS IS THE FIX WORKING)");
            sb.AppendLine($"  StalenessResamples: {ShipRenderFrameClock.Latch.StalenessResamples}  (should be ~0; a SUBSET of Resamples, not a third bucket)");
            long latchResamples = ShipRenderFrameClock.Latch.Resamples;
            long latchWarm = ShipRenderFrameClock.Latch.WarmHits;
            if (latchResamples + latchWarm > 0)
                sb.AppendLine($"  Warm-hit rate: {100.0 * latchWarm / (latchResamples + latchWarm):F1}%  (consumers per frame beyond the first)");
            sb.AppendLine("  (The engine calls GetRenderOffset once per render PASS -- liquid depth");
            sb.AppendLine("   prepass, RenderShadow, RenderOpaque, RenderOIT, RenderAfterOIT -- and");
            sb.AppendLine("   ElapsedMilliseconds is a free-running integer-ms stopwatch that ticks");
            sb.AppendLine("   BETWEEN them. EntityBehaviorShipVisualSmoothing now quantises every");
            sb.AppendLine("   timestamp it is handed to the current render frame, so all passes and all");
            sb.AppendLine("   Shard-A consumers pose the ship at one instant. WarmHits should heavily");
            sb.AppendLine("   outnumber Resamples with a ship on screen; roughly equal means consumers");
            sb.AppendLine("   are firing one-per-frame, and Resamples >> WarmHits means something is");
            sb.AppendLine("   sampling outside the render loop.");
            sb.AppendLine("   StalenessResamples > 0 and CLIMBING is the alarm: it means the frame id");
            sb.AppendLine("   stopped advancing and only the 100 ms age guard is keeping ship poses");
            sb.AppendLine("   moving. Check that ClientRenderFrameCounter.Install still runs -- without");
            sb.AppendLine("   that guard a dead counter would freeze every ship's rendered pose solid.)");
            sb.AppendLine("");

            sb.AppendLine("ApplyTestsRideShipPostfix counters (SERVER side, all entities):");
            // The apply and skip counts are printed raw. The Apply/(Apply+Skip) ratio described at
            // the end of the carry-guard section is left for the reader to work out.
            sb.AppendLine($"  ServerRotationApplyCount:     {ApplyTestsRideShipPostfix.ServerRotationApplyCount}");
            sb.AppendLine($"  ServerRotationDedupSkipCount: {ApplyTestsRideShipPostfix.ServerRotationDedupSkipCount}");
            sb.AppendLine($"  LinearCarryApplyCount:        {MotionAndCollisionPrefix.LinearCarryApplyCount}");
            sb.AppendLine($"  LinearCarryDedupSkipCount:    {MotionAndCollisionPrefix.LinearCarryDedupSkipCount}");
            sb.AppendLine("");
            sb.AppendLine("Carry guard diagnostic (added 2026-05-06):");
            // Each carry-guard counter has a matching lost counter, so the lines below can split
            // every total into real and lost parts.
            long cgSeen = ApplyTestsRideShipPostfix.CarryGuardEntriesSeen;
            long cgSnap = ApplyTestsRideShipPostfix.CarryGuardSnapCount;
            long cgNoDrift = ApplyTestsRideShipPostfix.CarryGuardNoDrift;
            long cgWalk = ApplyTestsRideShipPostfix.CarryGuardWalkSkip;
            long cgLost = ApplyTestsRideShipPostfix.CarryGuardEntriesSeenLost;
            long cgSnapLost = ApplyTestsRideShipPostfix.CarryGuardSnapCountLost;
            long cgNoDriftLost = ApplyTestsRideShipPostfix.CarryGuardNoDriftLost;
            long cgWalkLost = ApplyTestsRideShipPostfix.CarryGuardWalkSkipLost;
            // The real value is worked out in the interpolation as total minus lost. For example,
            // 500 entries seen with 120 lost print real 380.
            sb.AppendLine($"  CarryGuardEntriesSeen:        {cgSeen}  (real: {cgSeen - cgLost}, lost: {cgLost})");
            sb.AppendLine($"  CarryGuardSnapCount:          {cgSnap}  (real: {cgSnap - cgSnapLost}, lost: {cgSnapLost})");
            sb.AppendLine($"  CarryGuardNoDrift:            {cgNoDrift}  (real: {cgNoDrift - cgNoDriftLost}, lost: {cgNoDriftLost})");
            sb.AppendLine($"  CarryGuardWalkSkip:           {cgWalk}  (real: {cgWalk - cgWalkLost}, lost: {cgWalkLost})");
            long cgWalkReal = ApplyTestsRideShipPostfix.CarryGuardWalkSkipReal;
            long cgWalkPhantom = ApplyTestsRideShipPostfix.CarryGuardWalkSkipPhantom;
            // The two WalkSkip lines split skips by the TriesToMove flag named in their labels.
            // Their sum is not checked against CarryGuardWalkSkip.
            sb.AppendLine($"    -> WalkSkip TriesToMove=true  (real WASD): {cgWalkReal}");
            sb.AppendLine($"    -> WalkSkip TriesToMove=false (phantom):   {cgWalkPhantom}");
            if (cgWalk > 0)
            {
                // The phantom share divides by the whole WalkSkip total. For example, 30 phantom
                // skips out of 40 give 75.0%, which passes the 50% hint in the same line.
                double phantomPct = 100.0 * cgWalkPhantom / cgWalk;
                sb.AppendLine($"    -> Phantom share: {phantomPct:F1}%   " +
                              $"(>50% => motion-gate is too aggressive; switch to !Controls.TriesToMove)");
            }
            // The maximum drift is read directly and printed with four decimals, like
            // MaxRecoveryDistance in the recovery section.
            sb.AppendLine($"  CarryGuardMaxDrift:           {ApplyTestsRideShipPostfix.CarryGuardMaxDrift:F4} blocks");
            long cgSnapAbortCol = ApplyTestsRideShipPostfix.CarryGuardSnapAbortedCollision;
            sb.AppendLine($"  CarryGuardSnapAbortedCollision: {cgSnapAbortCol}  (snap suppressed; target was inside a ship voxel)");
            // Aborted snaps are added to applied snaps so the share below counts aborts among all
            // snap attempts. For example, 2 aborts with 98 snaps give 2.0%.
            long cgSnapAll = cgSnap + cgSnapAbortCol;
            if (cgSnapAll > 0)
            {
                double abortPct = 100.0 * cgSnapAbortCol / cgSnapAll;
                sb.AppendLine($"  -> Collision-abort share: {abortPct:F1}%   (>0% means the wall-phasing fix is firing)");
            }
            // The identity stated here is fixed text. The code prints the parts but never adds
            // them up to confirm it.
            sb.AppendLine("  (EntriesSeen = NoDrift + WalkSkip + SnapCount.");
            sb.AppendLine("   If MaxDrift is large but SnapCount-real is low, drift is real but the");
            sb.AppendLine("   motion gate is rejecting the snap. If SnapCount-real is high but drift is");
            sb.AppendLine("   still subjectively bad, the snap is firing but somehow not effective.)");
            sb.AppendLine("  (NEW path partition (2026-05-06): 'lost' counters are postfix calls where");
            sb.AppendLine("   pos != entity.Pos -- HandleRemotePhysics path, mutations are written to");
            sb.AppendLine("   __instance.lPos (a stack-local) and discarded on return. The dedup state");
            sb.AppendLine("   advanced and the counter incremented, but the player did NOT get snapped");
            sb.AppendLine("   back. If lost is a large fraction of total, server's HandleRemotePhysics");
            sb.AppendLine("   path is consuming dedup credit without effect, suppressing the next");
            sb.AppendLine("   legitimate fire and explaining a chunk of the under-fire.)");
            sb.AppendLine("  (Apply / (Apply+Skip) ratio = how often rotation/carry was applied vs. skipped by dedup;");
            sb.AppendLine("   post-fix should show ~1 Apply per server-tick of motion, with Skips = sub_step_count-1.)");
            sb.AppendLine("");
            sb.AppendLine("Boat-block grace (global DidBreakBlock/DidPlaceBlock rider):");
            // Only the event total and the not-mini-dim rejects are kept as locals. The ship-match
            // count is read again from the class for the percentage below.
            long bgEvents  = BoatBlockGraceTracker.Diag_BlockChangeEvents;
            long bgNotMini = BoatBlockGraceTracker.Diag_RejectNotMiniDim;
            sb.AppendLine($"  BlockChangeEvents:      {bgEvents}  (EVERY block placed/broken in the world -- both dims)");
            sb.AppendLine($"  RejectNotMiniDim:       {bgNotMini}  (normal land edits; used to be 2 log lines each)");
            sb.AppendLine($"  RejectSubIdOutOfRange:  {BoatBlockGraceTracker.Diag_RejectSubIdOutOfRange}  (dim-1 but not a Shipwright sub-dim, e.g. WorldEdit preview)");
            sb.AppendLine($"  RejectNoShipMatch:      {BoatBlockGraceTracker.Diag_RejectNoShipMatch}  (sub-dim in range but no loaded ship owns it)");
            sb.AppendLine($"  RejectNoShipPhysics:    {BoatBlockGraceTracker.Diag_RejectNoShipPhysics}  (ship found but behavior missing -- broken entity state)");
            sb.AppendLine($"  ShipMatched:            {BoatBlockGraceTracker.Diag_ShipMatched}  (real ship edits -- the only ones that do work)");
            sb.AppendLine($"  PlayerChecks:           {BoatBlockGraceTracker.Diag_PlayerChecks}  (players inspected; grows as players x ship edits)");
            sb.AppendLine($"  GraceStamps:            {BoatBlockGraceTracker.Diag_GraceStamps}  (stamps actually written)");
            sb.AppendLine($"  ListenerInvocations:    {BoatBlockGraceTracker.ListenerInvocations}  (30 Hz Y-lockdown listener; zero = never registered)");
            sb.AppendLine($"  ListenerClampsApplied:  {BoatBlockGraceTracker.ListenerClampsApplied}  (ticks where a player actually needed clamping)");
            sb.AppendLine($"  ChiselHookFires:        {BlockEntityChiselUpdateVoxelGracePatch.Diag_ChiselHookFires}  (UpdateVoxel postfix -- fires per VOXEL, not per click)");
            if (bgEvents > 0)
            {
                // The share of world block edits that hit a ship is printed with two decimals, and
                // the remainder is 100 minus it. For example, 7 matches among 1400 events give
                // 0.50% and 99.50%.
                double shipPct = 100.0 * BoatBlockGraceTracker.Diag_ShipMatched / bgEvents;
                sb.AppendLine($"  -> {shipPct:F2}% of world block edits were on a ship. The other {100.0 - shipPct:F2}%");
                sb.AppendLine($"     were the pure cost of riding the global event -- and, before 2026-07-28,");
                sb.AppendLine($"     two log lines each whenever VerboseLogging was on.");
            }
            sb.AppendLine("");
            sb.AppendLine("Hull immutability refusals (server):");
            // The two refusal counters differ in scope: every refused packet compared with
            // distinct player and block events. Their gap shows how much of the total comes from
            // repeats.
            sb.AppendLine($"  HullBreakRefusals:        {HullImmutabilityHelper.Diag_HullBreakRefusals}  (every refused break packet, including hold-to-break repeats)");
            sb.AppendLine($"  HullBreakRefusalsAudited: {HullImmutabilityHelper.Diag_HullBreakRefusalsAudited}  (distinct (player, block) events -- what reaches the audit log)");
            sb.AppendLine("");
            sb.AppendLine("Terrain-collision orchestrator (all ships, process-wide):");
            // The terrain-collision counters are process-wide statics, so they add together the
            // values for every ship rather than one.
            sb.AppendLine($"  CrawlFlooredContacts: {EntityBehaviorShipTerrainCollision.Diag_CrawlFlooredContacts}  (scrape contacts the crawl floor lifted)");
            sb.AppendLine($"  HarvestFailures:      {EntityBehaviorShipTerrainCollision.Diag_HarvestFailures}  (BreakBlock threw -- usually land protection)");
            sb.AppendLine($"  RecoveryGiveUps:      {EntityBehaviorShipTerrainCollision.Diag_RecoveryGiveUps}  (ship wedged, recovery released; ~1/sec while stuck)");
            sb.AppendLine("");

            sb.AppendLine("Mini-dim relight failure paths (were uncapped; success paths were already capped):");
            // The relight failure counters are listed server first, then client, then broadcast.
            // Two lines carry a critical marker in their label text only.
            sb.AppendLine($"  server FieldResolutionFailures: {ShipMiniDimRelightBoundsExpansionPatch.Diag_FieldResolutionFailures}");
            sb.AppendLine($"  server PrefixMutationThrew:     {ShipMiniDimRelightBoundsExpansionPatch.Diag_PrefixMutationThrew}");
            sb.AppendLine($"  server FinalizerRestoreThrew:   {ShipMiniDimRelightBoundsExpansionPatch.Diag_FinalizerRestoreThrew}  (NON-ZERO IS CRITICAL: illuminator may be stuck at int.MaxValue)");
            sb.AppendLine($"  client FieldResolutionFailures: {ShipClientRelightBoundsExpansionPatch.Diag_FieldResolutionFailures}");
            sb.AppendLine($"  client PrefixMutationThrew:     {ShipClientRelightBoundsExpansionPatch.Diag_PrefixMutationThrew}");
            sb.AppendLine($"  client FinalizerRestoreThrew:   {ShipClientRelightBoundsExpansionPatch.Diag_FinalizerRestoreThrew}  (NON-ZERO IS CRITICAL)");
            sb.AppendLine($"  broadcast PostfixThrew:         {ShipMiniDimRelightBroadcastFixPatch.Diag_PostfixThrew}");
            sb.AppendLine("");
            sb.AppendLine("Other budgeted failure paths:");
            // The failure counters from the block-accessor, seat, door and chunk-loader patches
            // are printed as plain totals with explanatory labels.
            sb.AppendLine($"  WalkBlocksThrew:           {ShipBlockAccessorOverloadPatches.Diag_WalkBlocksThrew}  (mini-dim WalkBlocks re-impl fell back to vanilla)");
            sb.AppendLine($"  SeatsFromAttrUnresolved:   {ShipSeatableUpdatePassengerSafetyPatch.Diag_SeatsFromAttrUnresolved}  (non-zero = VS renamed a private method)");
            sb.AppendLine($"  SeatsFromAttrThrew:        {ShipSeatableUpdatePassengerSafetyPatch.Diag_SeatsFromAttrThrew}");
            sb.AppendLine($"  DoorCollRecoveryFired:     {ShipDoorCollisionPatches.Diag_DoorRecoveryFired}  (mini-dim door recovery produced boxes vanilla did not)");
            sb.AppendLine($"  DoorCollRecoveryThrew:     {ShipDoorCollisionPatches.Diag_DoorRecoveryThrew}");
            sb.AppendLine($"  ChunkTypeMismatch:         {MiniDimChunkLoader.Diag_ChunkTypeMismatch}  (reflected chunk was not an IWorldChunk -- BE init skipped)");
            sb.AppendLine($"  BeInitFailures:            {MiniDimChunkLoader.Diag_BeInitFailures}  (BE.Initialize threw during a mini-dim chunk disk-load)");
            sb.AppendLine("");
            sb.AppendLine("Chiseled-sail tesselation (CLIENT side; zero on a dedicated server):");
            // The class is named through the Fixtures namespace here and without the prefix in the
            // reset call below. The using directive for RenteVo.Shipwright.Fixtures makes both
            // refer to the same type.
            sb.AppendLine($"  TesselClothAdded:        {Fixtures.BEBehaviorChiseledSail.Diag_TesselClothAdded}  (success path -- was one ungated line EVERY tesselation)");
            sb.AppendLine($"  TesselFurled:            {Fixtures.BEBehaviorChiseledSail.Diag_TesselFurled}  (by-design exit -- also logged every tesselation)");
            sb.AppendLine($"  TesselLinenUnresolved:   {Fixtures.BEBehaviorChiseledSail.Diag_TesselLinenUnresolved}");
            sb.AppendLine($"  TesselTesselateThrew:    {Fixtures.BEBehaviorChiseledSail.Diag_TesselTesselateThrew}");
            sb.AppendLine($"  TesselEmptyMesh:         {Fixtures.BEBehaviorChiseledSail.Diag_TesselEmptyMesh}");
            sb.AppendLine($"  TesselNoVertexData:      {Fixtures.BEBehaviorChiseledSail.Diag_TesselNoVertexData}");
            sb.AppendLine($"  TesselDegenerateExtents: {Fixtures.BEBehaviorChiseledSail.Diag_TesselDegenerateExtents}");

            // The reset comes after every value has been appended, so the report shows the counts
            // from before zeroing. Moving it above the reads would make the dump print zeros.
            if (doReset)
            {
                // Each class zeroes its own counters through its own method. Some names are
                // specific to the class, such as ResetPartitionDiagnostics, ResetSnapDiagnostics
                // and ResetColumnDiagnostics.
                ClientSideRiderCarry.ResetDiagnostics();
                ApplyTestsRideShipPostfix.ResetDiagnostics();
                MotionAndCollisionPrefix.ResetDiagnostics();
                GetRenderOffsetSubBlockPostfix.ResetDiagnostics();
                MiniDimStaleMeshDrawFixPatch.ResetDiagnostics();
                ShipRenderFrameClock.Latch.ResetDiagnostics();
                EntityShapeRendererShipOffsetPatch.ResetDiagnostics();
                RayTraceForSelectionShipPatch.ResetDiagnostics();
                CollisionTesterShipAppend.ResetPartitionDiagnostics();
                // This counter is zeroed by assigning the field directly. It is the only entry in
                // the list that does not go through a reset method.
                MultiCollisionTesterShipAppend.Diag_PostfixForMultiTester = 0L;
                CuboiddPushOutDiagnostics.ResetDiagnostics();
                PassivePhysicsMotionAndCollisionPrefix.ResetDiagnostics();
                EntityItemRideShipPostfix.ResetSnapDiagnostics();
                ShipwrightProximity.ResetColumnDiagnostics();
                PassivePhysicsOnPhysicsTickPreTransportPrefix.ResetDiagnostics();
                BoatBlockGraceTracker.ResetDiagnostics();
                EntityBehaviorShipTerrainCollision.ResetTerrainCollisionDiagnostics();
                BEBehaviorChiseledSail.ResetTesselationDiagnostics();
                // The note is appended after the resets, so both the chat reply and the log entry
                // record that this dump cleared the counters.
                sb.AppendLine("(counters reset to zero)");
            }
            else
            {
                // Without the argument, nothing is changed, and the dump only reads the counters.
                sb.AppendLine("(pass 'reset' to zero counters after dump)");
            }

            // The report is built into one string once, and that same text is used for both the
            // log entry and the chat reply.
            string report = sb.ToString();
            // The server API resolved earlier is passed with the "ship/carry-counters" label and
            // the full report text to the log helper.
            CommandLogHelper.DumpToServerLog(sapi, "ship/carry-counters", report);
            // The success result carries the same report string that was logged, so what the
            // player sees matches the log entry.
            return TestOutput.Success(report);
        }
    }
}
