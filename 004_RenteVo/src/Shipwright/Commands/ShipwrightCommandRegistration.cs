using RenteVo.Commands;
using RenteVo.Shipwright.BlockEntities;
using RenteVo.Shipwright.Behaviors;
using RenteVo.Shipwright.Commands;
using RenteVo.Shipwright.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Commands {
    /// <summary>
    /// /ra ship template lower handler.
    ///
    /// Strips the implicit y-2 lift baked into HandleLaunch (so the floor of
    /// the template lines up with the water surface) and replaces it with an
    /// equilibrium-waterline computation: a bottom-up sweep over the volume's
    /// non-skipped blocks integrates cell weight against unit-submerged-volume
    /// added by raising the ship one meter, stopping at the lowest Y where
    /// upward buoyancy >= total weight. ship.Pos.Y is then
    /// (water surface Y at the launch column) - (waterline local-Y), so the
    /// hull's equilibrium waterline lands exactly on the engine sea level
    /// even when the shipyard's local floor sits well above sea level - the
    /// "fell to the bedrock at Y=3" failure mode of the old y-2 fudge.
    /// </summary>
    public static class ShipTemplateLowerCommand {
        // Scan depth for the water-column lookup. Big enough that a
        // shipwright working off a cliff top still gets sea level; small
        // enough that a chunk-edge lookup doesn't drag in distant terrain.
        private const int WaterColumnScanDepth = 64;

        public static TextCommandResult HandleLower(TextCommandCallingArgs args) {
            var player = args.Caller.Player as IServerPlayer;
            if (player == null) {
                return TestOutput.Error("This command must be run by an in-game player.");
            }

            var sapi = player.Entity?.Api as ICoreServerAPI;
            if (sapi == null) {
                return TestOutput.Error("Could not resolve server API from caller.");
            }

            BlockPos playerPos = player.Entity.Pos.AsBlockPos;
            BlockEntityShipyardMarker shipyard = ShipTemplateCommand.FindNearestShipyard(sapi, playerPos, requireBuildable: true, out BlockPos shipyardPos);
            if (shipyard == null) {
                return TestOutput.Error("No buildable shipyard found within 64 blocks of you. Paste a template (or build a hull) into a shipyard, stand near it, and re-run.");
            }

            Cuboidi volume = shipyard.GetLaunchVolume();
            BlockPos launchOrigin = new BlockPos(volume.X1, volume.Y1, volume.Z1, 0);
            // Cuboidi X2/Y2/Z2 are exclusive, so subtracting 1 gives the last block inside the
            // volume on each axis. Example: X1=10, X2=20 covers blocks 10..19, so extentsMax.X is
            // 19.
            BlockPos extentsMax = new BlockPos(volume.X2 - 1, volume.Y2 - 1, volume.Z2 - 1, 0);
            // The shipyard's own block is left out of the buoyancy tally. -1 stands in when the
            // block is null, so nothing is skipped.
            int skipBlockId = shipyard.Block?.Id ?? -1;

            // Run the buoyancy analyzer BEFORE we even look at the water
            // column. This lets us refuse to lower hulls that would sink
            // with a precise diagnostic, instead of letting them plunge to
            // bedrock and then bouncing the player to world spawn through
            // ShipLaunchCommand.InternalLaunch's failure path.
            HullBuoyancyAnalysis buoyancy = HullBuoyancyAnalyzer.Analyze(sapi, volume, skipBlockId);
            // This check comes before the Floats check so an empty volume gets its own message.
            // Otherwise it would be reported as a sinking hull.
            if (buoyancy.SolidCellCount == 0) {
                return TestOutput.Error(
                    "Shipyard volume is empty (no non-skipped blocks). " +
                    "Place some hull material first, then re-run.");
            }

            if (!buoyancy.Floats) {
                string refusal = BuildSinkRefusalMessage(buoyancy);
                CommandLogHelper.DumpToServerLog(sapi, "ship/template/lower", refusal);
                return TestOutput.Error(refusal);
            }

            // The scan starts from the top of the volume (extentsMax.Y), not from the floor. That
            // way water lying inside or level with the hull still counts as the surface.
            int waterSurfaceY = HullBuoyancyAnalyzer.FindWaterSurfaceY(
                sapi,
                launchOrigin.X,
                launchOrigin.Z,
                extentsMax.Y,
                WaterColumnScanDepth,
                out bool isEngineFallback
            );

            // Solve once, narrate with the result.
            double equilibriumY = HullBuoyancyAnalyzer.SolveEquilibriumWaterlineLocalY(buoyancy);
            // NaN is the solver's signal that it found no waterline. It has to be caught here,
            // because a NaN shipPosY would pass straight into InternalLaunch.
            if (double.IsNaN(equilibriumY)) {
                // Defensive: the analyzer says it floats but the solver
                // disagrees. Ship math errors shouldn't silently bounce the
                // player to world spawn.
                string diag = $"Buoyancy analyzer says hull floats but no equilibrium waterline " +
                    $"could be solved. This shouldn't happen; please report. " +
                    $"Mass = {buoyancy.CorrectedMassKg:N0} kg, max displacement = " +
                    $"{buoyancy.MaxDisplacementM3:N1} m^3.";
                CommandLogHelper.DumpToServerLog(sapi, "ship/template/lower", diag);
                return TestOutput.Error(diag);
            }

            // ship.Pos.Y is the Y of local-block-Y=0 in world space. Placing
            // it at (water surface - waterline local-Y) puts the solved
            // waterline exactly on the water surface.
            double shipPosY = waterSurfaceY - equilibriumY;

            // X and Z are the volume's minimum corner and are not centred. Only Y is adjusted by
            // the buoyancy solve.
            var shipPos = new Vec3d(launchOrigin.X, shipPosY, launchOrigin.Z);

            // Tells the player whether the height came from a real water column or from the
            // sea-level fallback, so a launch at the wrong height can be traced to its cause.
            var waterLocation = isEngineFallback
                ? $"engine sea level (no water column under shipyard within {WaterColumnScanDepth} blocks)"
                : $"water column at ({launchOrigin.X},?,{launchOrigin.Z})";
            var extra = $"equilibrium-Y from buoyancy analyzer: " +
                $"water surface Y={waterSurfaceY} ({waterLocation}), " +
                $"waterline local-Y={equilibriumY:F2}, " +
                $"ship.Pos.Y={shipPosY:F2}. " +
                $"Mass {buoyancy.CorrectedMassKg:N0} kg, " +
                $"max lift {buoyancy.MaxLiftKg:N0} kg, " +
                $"ratio {buoyancy.Ratio:0.000}";

            // shipPos already carries the solved height: zeroVerticalMotion starts the ship there with
            // no vertical motion, it is not frozen, and a NaN smoothSettleTargetY means no settle.
            return ShipLaunchCommand.InternalLaunch(
                sapi,
                shipyard,
                shipyardPos,
                volume,
                launchOrigin,
                extentsMax,
                shipPos,
                extra,
                zeroVerticalMotion: true,
                sourceTag: "ship/template/lower",
                freezeAfterSpawn: false,
                smoothSettleTargetY: double.NaN
            );
        }

        /// <summary>
        /// Gives the lift, mass and ratio numbers, plus how many cells were counted as sealed
        /// cavity. This lets the player see whether enclosing air would close the gap.
        /// </summary>
        private static string BuildSinkRefusalMessage(HullBuoyancyAnalysis a) {
            return $"Refusing to lower: this hull would sink. " +
                $"Max lift {a.MaxLiftKg:N0} kg < mass {a.CorrectedMassKg:N0} kg " +
                $"(ratio {a.Ratio:0.000}). " +
                $"Sealed-cavity cells: {a.SealedCavityCellCount}. " +
                $"Run /ra ship template check for the full breakdown, " +
                $"then add more buoyancy (lighter materials, a closed-top deck " +
                $"to seal cavity air, or a larger hull) and re-run.";
        }
    }

    /// <summary>
    /// /ra ship test-collision handler.
    ///
    /// Diagnostic dump for the terrain-collision system. Reads the
    /// per-ship behavior's cached contact snapshot plus the per-axis
    /// surface envelope, and (when the surface integrator and collision tester are both present) runs a
    /// fresh probe one-tick east at the ship's current pose so the
    /// shipwright can see what a real move WOULD do today.
    /// </summary>
    public static class ShipTerrainTestCommand {
        // 0.1 m east, a single-tick magnitude for the fresh probe.
        private const double FreshProbeDeltaX = 0.1;

        public static TextCommandResult HandleTestCollision(TextCommandCallingArgs args) {
            if (!(args.Caller.Player is IServerPlayer player)) {
                return TestOutput.Error("This command must be run by an in-game player.");
            }

            var sapi = player.Entity?.Api as ICoreServerAPI;
            if (sapi == null) {
                return TestOutput.Error("Could not resolve server API.");
            }

            // args[0] must already be a string. Any other parsed type falls through to the usage
            // message.
            if (args.ArgCount < 1 || !(args[0] is string shipIdText)) {
                return TestOutput.Error("Usage: /ra ship test-collision <shipid>. " +
                    "Use /ra ship list to find loaded ship ids.");
            }

            if (!ShipIdResolver.TryResolve(shipIdText, out long shipId, out string parseError)) {
                return TestOutput.Error(parseError);
            }

            var entity = sapi.World.GetEntityById(shipId);
            if (entity == null) {
                return TestOutput.Error(
                    $"No entity found with id {shipId}. " +
                    "Use /ra ship list to see currently-loaded ships.");
            }
            // Any other entity type is rejected here, because everything below reads Dimension and
            // ship behaviors.
            if (!(entity is EntityChunkyShip ship)) {
                return TestOutput.Error(
                    $"Entity #{shipId} is not an EntityChunkyShip " +
                    $"(actual type: {entity.GetType().Name}). " +
                    "/ra ship test-collision is shipwright-only.");
            }

            var dim = ship.Dimension;
            if (dim == null) {
                return TestOutput.Error(
                    $"Ship #{shipId} has no associated mini-dimension. " +
                    "Run /ra ship verify-persistence <id> first.");
            }

            var sb = new StringBuilder();
            // The value is -1 when the "dim" attribute is missing, so the header still prints.
            int dimIndex = ship.WatchedAttributes.GetInt("dim", -1);

            sb.AppendLine($"Shipwright terrain-collision diagnostic for ship #{ship.EntityId}:");
            // Pos.Yaw is in radians. Multiplying by 180/pi turns it into degrees, e.g. 1.5708 rad
            // becomes 90.0deg.
            sb.AppendLine(
                $"  Position: ({ship.Pos.X:F2}, {ship.Pos.Y:F2}, {ship.Pos.Z:F2}) " +
                $"yaw={ship.Pos.Yaw * (float)(180.0 / Math.PI):F1}deg " +
                $"sub-dim={dimIndex}");

            // 1) Cached contact snapshot from the per-ship collision behavior.
            var collisionBehavior = ShipReflectionHelpers.FindBehaviorByName(
                ship, "shipterraincollision");

            // 2) Surface integrator + collision tester presence.
            var integratorType =
                ShipReflectionHelpers.ResolveType("RenteVo.Shipwright.Util.HullSurfaceIntegrator")
                ?? ShipReflectionHelpers.ResolveType("Vintagestory.Mods.Shipwright.Util.HullSurfaceIntegrator");
            // Each type is looked up under two namespaces, first this mod's and then the alternate
            // one. Presence is resolved before any branch so that every later step depends only on
            // these lookups.
            var testerType =
                ShipReflectionHelpers.ResolveType("RenteVo.Shipwright.Util.ShipTerrainCollisionTester")
                ?? ShipReflectionHelpers.ResolveType("Vintagestory.Mods.Shipwright.Util.ShipTerrainCollisionTester");

            if (collisionBehavior != null) {
                sb.AppendLine($"  Behavior: {collisionBehavior.GetType().Name} = attached");

                object cached = ShipReflectionHelpers.ReadProperty(collisionBehavior, "LastCollision");
                object cachedAxes = ShipReflectionHelpers.ReadProperty(collisionBehavior, "LastContactAxes");
                // Anything that is not a byte, including null, becomes 0, which is shown as
                // "(none)".
                byte cachedAxesByte = cachedAxes is byte b ? b : (byte)0;

                // If a cached contact exists, the command returns early and skips the fresh probe.
                // A fresh probe only runs when no contact has been cached.
                if (cached != null) {
                    AppendCollisionResultBlock(sb, "Last collision (cached)", cached, cachedAxesByte);
                    sb.Append("  Hint: snapshot is from the most recent non-trivial contact. " +
                        "Drive the ship via /ra ship test-translate to surface a fresh contact, " +
                        "or wait for the orchestrator to clear the cache when motion stops.");

                    string cachedDump = sb.ToString();
                    CommandLogHelper.DumpToServerLog(sapi, "ship/test-collision", cachedDump);
                    return TestOutput.Success(cachedDump);
                }

                sb.AppendLine("  Last collision (cached): no contact observed yet.");
            } else {
                sb.AppendLine("  Behavior: EntityBehaviorShipTerrainCollision NOT attached " +
                    "(Shard B not yet wired into chunkyship.json or Shard B's behavior name string differs from spec).");
            }

            // Each missing piece ends the dump as a Success with whatever has been gathered so
            // far. These dumps are diagnostics, not failures.
            if (integratorType == null) {
                sb.Append("  Shard A: HullSurfaceIntegrator NOT FOUND. " +
                    "Cannot run a fresh probe; the probe needs Shard A's surface envelope. " +
                    "Once Shard A lands (Util/HullSurfaceIntegrator.cs), this command will dump " +
                    "the per-axis collision distances even when no recent contact has been recorded.");

                string noIntegratorDump = sb.ToString();
                CommandLogHelper.DumpToServerLog(sapi, "ship/test-collision", noIntegratorDump);
                return TestOutput.Success(noIntegratorDump);
            }

            if (testerType == null) {
                sb.Append("  Shard B: ShipTerrainCollisionTester NOT FOUND. " +
                    "Cannot run a fresh probe. Once Shard B lands (Util/ShipTerrainCollisionTester.cs), " +
                    "this command will dump per-axis safe-motion fractions for any pose.");

                string noTesterDump = sb.ToString();
                CommandLogHelper.DumpToServerLog(sapi, "ship/test-collision", noTesterDump);
                return TestOutput.Success(noTesterDump);
            }

            // 3) Integrator and tester both present: surface the envelope
            //    counts and run a fresh probe one tick east at the current pose.
            var physicsBehavior = ship.GetBehavior<EntityBehaviorShipPhysics>();
            Cuboidi searchBounds;
            bool usedM2Bounds;
            // HullBounds is used when the physics behavior provides it. Otherwise a fixed window
            // of 65x33x65 blocks, centred on local zero, stands in (e.g. X from -32 up to 33
            // exclusive).
            if (physicsBehavior?.HullBounds != null) {
                searchBounds = physicsBehavior.HullBounds;
                usedM2Bounds = true;
            } else {
                searchBounds = new Cuboidi(-32, -16, -32, 33, 17, 33);
                usedM2Bounds = false;
            }

            sb.AppendLine($"  Search bounds: ({searchBounds.X1},{searchBounds.Y1},{searchBounds.Z1}) -> " +
                $"({searchBounds.X2},{searchBounds.Y2},{searchBounds.Z2}) " +
                $"[{(usedM2Bounds ? "from M2 HullBounds" : "fallback fixed window")}]");

            object integrator;
            // Only InvalidOperationException is caught here, and the same holds for the Probe
            // call. Any other exception type from the reflected call is not caught here.
            try {
                integrator = ShipReflectionHelpers.InvokeStatic(
                    integratorType,
                    "Build",
                    dim,
                    searchBounds
                );
            } catch (InvalidOperationException ioe) {
                sb.AppendLine($"  Shard A: HullSurfaceIntegrator.Build threw: {ioe.Message}");
                string errorDump1 = sb.ToString();
                CommandLogHelper.DumpToServerLog(sapi, "ship/test-collision", errorDump1);
                return TestOutput.Error(errorDump1);
            }

            if (integrator == null) {
                sb.Append("  Shard A: HullSurfaceIntegrator.Build returned null (empty hull, or signature drift from spec).");
                string nullDump = sb.ToString();
                CommandLogHelper.DumpToServerLog(sapi, "ship/test-collision", nullDump);
                return TestOutput.Success(nullDump);
            }

            // ReadCollectionCount results are passed through FormatCount, which prints "?" for a
            // negative count.
            int countMinusX = ShipReflectionHelpers.ReadCollectionCount(integrator, "FaceMinusX");
            int countPlusX = ShipReflectionHelpers.ReadCollectionCount(integrator, "FacePlusX");
            int countMinusY = ShipReflectionHelpers.ReadCollectionCount(integrator, "FaceMinusY");
            int countPlusY = ShipReflectionHelpers.ReadCollectionCount(integrator, "FacePlusY");
            int countMinusZ = ShipReflectionHelpers.ReadCollectionCount(integrator, "FaceMinusZ");
            int countPlusZ = ShipReflectionHelpers.ReadCollectionCount(integrator, "FacePlusZ");

            sb.AppendLine($"  Surface envelope: -X={FormatCount(countMinusX)} +X={FormatCount(countPlusX)} " +
                $"-Y={FormatCount(countMinusY)} +Y={FormatCount(countPlusY)} " +
                $"-Z={FormatCount(countMinusZ)} +Z={FormatCount(countPlusZ)}");

            // 4) Fresh probe at the ship's current pose, +0.1 m east.
            var motionType =
                ShipReflectionHelpers.ResolveType("RenteVo.Shipwright.Util.ProposedMotion")
                ?? ShipReflectionHelpers.ResolveType("Vintagestory.Mods.Shipwright.Util.ProposedMotion");

            if (motionType == null) {
                sb.Append("  Shard B: ProposedMotion struct NOT FOUND. Cannot construct the probe payload; " +
                    "Shard B may have inlined the per-component arguments differently.");
                string noMotionDump = sb.ToString();
                CommandLogHelper.DumpToServerLog(sapi, "ship/test-collision", noMotionDump);
                return TestOutput.Success(noMotionDump);
            }

            // ProposedMotion is constructed with (double, double, double, float).
            // Activator.CreateInstance boxes the struct so reflection-driven invocation works.
            object motion;
            try {
                // The argument types must match the constructor exactly: three doubles and a
                // float. Writing the literals 0.0 and 0f, not 0, keeps overload resolution from
                // failing.
                motion = Activator.CreateInstance(motionType, FreshProbeDeltaX, 0.0, 0.0, 0f);
            } catch (Exception ex) {
                sb.AppendLine($"  Shard B: failed to construct ProposedMotion struct: {ex.Message}");
                string structDump = sb.ToString();
                CommandLogHelper.DumpToServerLog(sapi, "ship/test-collision", structDump);
                return TestOutput.Error(structDump);
            }

            object collisionResult;
            try {
                // The arguments are passed positionally as (world, ship, integrator, motion), so
                // their order must match Probe's parameters.
                collisionResult = ShipReflectionHelpers.InvokeStatic(
                    testerType,
                    "Probe",
                    sapi.World,
                    ship,
                    integrator,
                    motion!
                );
            } catch (InvalidOperationException ioe) {
                sb.AppendLine($"  Shard B: ShipTerrainCollisionTester.Probe threw: {ioe.Message}");
                string probeFailureDump = sb.ToString();
                CommandLogHelper.DumpToServerLog(sapi, "ship/test-collision", probeFailureDump);
                return TestOutput.Error(probeFailureDump);
            }

            if (collisionResult == null) {
                sb.Append("  Shard B: Probe returned null (signature drift from spec; expected non-null CollisionResult).");
                string nullProbeDump = sb.ToString();
                CommandLogHelper.DumpToServerLog(sapi, "ship/test-collision", nullProbeDump);
                return TestOutput.Error(nullProbeDump);
            }

            object freshAxes = ShipReflectionHelpers.ReadProperty(collisionResult, "ContactAxes");
            // The fresh result carries its axes as the ContactAxes property, while the cached path
            // reads LastContactAxes from the behavior.
            byte freshAxesByte = freshAxes is byte b2 ? b2 : (byte)0;

            AppendCollisionResultBlock(
                sb,
                $"Fresh probe ({FreshProbeDeltaX:F2}, 0, 0)",
                collisionResult,
                freshAxesByte
            );
            sb.Append("  Hint: fresh probe samples 'what would happen on the next 0.1 m east motion'. " +
                "ResolvedFraction=1.000 means no contact (open water). Drive the ship into a wall via " +
                "/ra ship test-translate to surface a real contact event.");

            string dump = sb.ToString();
            CommandLogHelper.DumpToServerLog(sapi, "ship/test-collision", dump);
            return TestOutput.Success(dump);
        }

        /// <summary>
        /// Append a one-block dump of a CollisionResult (resolved fraction +
        /// per-axis flags + contact-point sample), read via reflection.
        /// </summary>
        private static void AppendCollisionResultBlock(
            StringBuilder sb,
            string label,
            object collisionResult,
            byte contactAxes
        ) {
            object fractionObj = ShipReflectionHelpers.ReadProperty(collisionResult, "ResolvedFraction");
            // Any non-double value becomes NaN. It is then printed as "?" and gets no
            // contact/no-contact label.
            double resolvedFraction = fractionObj is double d ? d : double.NaN;
            object contactsObj = ShipReflectionHelpers.ReadProperty(collisionResult, "ContactPoints");

            sb.AppendLine($"  {label}:");
            sb.AppendLine(
                "    Resolved fraction: " +
                (double.IsNaN(resolvedFraction) ? "?" : resolvedFraction.ToString("F3")) +
                (double.IsNaN(resolvedFraction) ? "" : (resolvedFraction >= 0.999 ? " (no contact)" : " (CONTACT)"))
            );
            // The value is padded to 4 binary digits to match the four flags. Example: axes=5
            // prints "X, Z" and 0b0101.
            sb.AppendLine($"    Contact axes: {FormatContactAxes(contactAxes)} (bitmask=0b{Convert.ToString(contactAxes, 2).PadLeft(4, '0')})");

            if (contactsObj is System.Collections.ICollection contactsCol) {
                sb.AppendLine($"    Contact points: {contactsCol.Count}");

                // Show a small sample (3) so the dump stays readable for large
                // multi-contact poses.
                int sampleLimit = 3;
                int sampleIndex = 0;
                // Only the first 3 points are listed. With 7 contacts the output shows [0]..[2]
                // and then "(4 more)".
                foreach (object pt in contactsCol) {
                    if (sampleIndex >= sampleLimit) {
                        sb.AppendLine($"      ... ({contactsCol.Count - sampleLimit} more)");
                        break;
                    }

                    // Vec3d points print their coordinates. Other types print only their type
                    // name. Null entries print nothing but still count toward the sample index.
                    if (pt is Vec3d vec) {
                        sb.AppendLine($"      [{sampleIndex}] ({vec.X:F2}, {vec.Y:F2}, {vec.Z:F2})");
                    } else if (pt != null) {
                        sb.AppendLine($"      [{sampleIndex}] {pt.GetType().Name}");
                    }

                    sampleIndex++;
                }
            } else {
                sb.AppendLine("    Contact points: (none -- ContactPoints null or non-collection)");
            }
        }

        /// <summary>
        /// Render the contact-axis bitmask as a short comma-joined label
        /// list (X, Y, Z, Yaw).
        /// </summary>
        private static string FormatContactAxes(byte axes) {
            // Bits 0x01 to 0x08 map to X, Y, Z and Yaw in that order. Higher bits are ignored, so
            // a value using only them yields an empty string rather than "(none)".
            if (axes == 0) return "(none)";

            var labels = new List<string>(4);
            if ((axes & 0x01) != 0) labels.Add("X");
            if ((axes & 0x02) != 0) labels.Add("Y");
            if ((axes & 0x04) != 0) labels.Add("Z");
            if ((axes & 0x08) != 0) labels.Add("Yaw");
            return string.Join(", ", labels);
        }

        private static string FormatCount(int n) {
            return n < 0 ? "?" : n.ToString("N0");
        }
    }
}
