using RenteVo.Commands;

using RenteVo.Shipwright.Behaviors;

using RenteVo.Shipwright.Util;

using System;

using System.Text;

using Vintagestory.API.Common;

using Vintagestory.API.Common.Entities;

using Vintagestory.API.MathTools;

using Vintagestory.API.Server;

using Vintagestory.Common;



namespace RenteVo.Shipwright.Commands;
/// <summary>
/// <c>/ra ship verify-persistence &lt;shipid&gt;</c> -- read-only diagnostic that
/// dumps the state of a chunky ship that has just been (or is about to be) saved
/// to disk, so we can confirm after-the-fact that OnGameWorldSave actually
/// captured every block.
///
/// <para>Reports, over the ship's hull bounds (or a fixed fallback window):</para>
/// <list type="bullet">
/// <item>entity id + sub-dim id</item>
/// <item>number of solid (non-air) cells in the mini-dim and their extent</item>
/// <item>total mass of solid cells</item>
/// <item>number of block entities found</item>
/// <item>position, rotation, center of mass and hull-bounds-initialized flag</item>
/// </list>
/// </summary>
public static class ShipVerifyPersistenceCommand
{
    /// <summary>
    /// Entry point for the persistence dump; every failure path returns an error result without
    /// throwing, and both the no-dim case and the full report are also written to the server log.
    /// </summary>
    public static TextCommandResult HandleVerifyPersistence(TextCommandCallingArgs args)
    {
        if (args.Caller.Player is not IServerPlayer player)
        {
            return TestOutput.Error("This command must be run by an in-game player.");
        }

        // The server API is reached through the calling player's entity, so a player whose entity
        // is not spawned yet gets the "could not resolve" error.
        var sapi = (player.Entity?.Api as ICoreServerAPI);

        if (sapi == null)
        {
            return TestOutput.Error("Could not resolve server API.");
        }

        string? idText = args.ArgCount >= 1 ? args[0] as string : null;

        if (idText == null)
        {
            return TestOutput.Error("Usage: /ra ship verify-persistence <shipid>. Use /ra ship list to find loaded ship ids.");
        }

        if (!ShipIdResolver.TryResolve(idText, out long entityId, out string resolveError))
        {
            return TestOutput.Error(resolveError);
        }

        Entity? entity = sapi.World.GetEntityById(entityId);

        if (entity == null)
        {
            return TestOutput.Error(
                $"No entity found with id {entityId}. " +
                "It may be in an unloaded chunk or freshly despawned. Use /ra ship list to find loaded ship ids.");
        }

        if (entity is not EntityChunkyShip ship)
        {
            return TestOutput.Error(
                $"Entity #{entityId} is not an EntityChunkyShip " +
                $"(actual type: {entity.GetType().Name}). " +
                "/ra ship verify-persistence is shipwright-only.");
        }

        // A ship loaded from save can exist without its mini-dimension; this is reported and
        // logged rather than walked, because every block lookup below needs it.
        IMiniDimension dim = ship.Dimension;

        if (dim == null)
        {
            // Reads the raw sub-dimension id from watched attributes, so the report shows whether
            // the id itself survived the load even though the mini-dimension object is missing.
            int wcDim = ship.WatchedAttributes.GetInt("dim", -1);
            string noDimReport =
                $"Ship #{ship.EntityId} has no associated mini-dimension " +
                $"(WatchedAttributes['dim']={wcDim}, blocks=null). " +
                "This is the M5.4 Shard A failure mode -- the ship was loaded from save " +
                "but EntityChunkyShip.OnEntityLoaded did not re-bind the mini-dim wrapper. " +
                "The ship will auto-Die on its next physics tick. " +
                "Verify Shard A is deployed and OnEntityLoaded actually runs " +
                "(Mod.Logger calls in the override should appear in server-main.log on world load).";
            CommandLogHelper.DumpToServerLog(sapi, "ship/verify-persistence", noDimReport);
            return TestOutput.Error(noDimReport);
        }

        // Read the physics behavior's HullBounds if attached; fall back to a fixed window if not.
        EntityBehaviorShipPhysics? behavior = ship.GetBehavior<EntityBehaviorShipPhysics>();
        // HullBounds is null when the physics behavior is absent or has not produced bounds yet,
        // and the walk then uses the fixed window below.
        Cuboidi? hullBoundsLocal = behavior?.HullBounds;

        Cuboidi fallbackHullBounds;
        bool usingFallback;
        if (hullBoundsLocal != null)
        {
            fallbackHullBounds = hullBoundsLocal;
            usingFallback = false;
        }
        else
        {
            // The fixed window is 65 x 33 x 65 cells around the origin, because the upper bounds
            // are exclusive: for example X runs -32..32, which is 65 values.
            fallbackHullBounds = new Cuboidi(-32, -16, -32, 33, 17, 33);
            usingFallback = true;
        }
        // A single BlockPos is reused for every cell, so each iteration must fully reset it with
        // Set before adjusting it.
        BlockPos subDimPos = new BlockPos(0, 0, 0, 0);
        long solidCount = 0;
        long blockEntityCount = 0;
        double totalMassWalked = 0;

        // Track min/max of solid cells (in mini-dim coords) so we can see if
        // the data is in a tiny corner of the window (corruption) or spread
        // across.
        int solidMinX = int.MaxValue,  solidMinY = int.MaxValue,  solidMinZ = int.MaxValue;
        int solidMaxX = int.MinValue,  solidMaxY = int.MinValue,  solidMaxZ = int.MinValue;

        // Upper bounds are exclusive, matching how Cuboidi X2/Y2/Z2 are treated in the walk and in
        // the report.
        for (int x = fallbackHullBounds.X1; x < fallbackHullBounds.X2; x++)
        {
            for (int y = fallbackHullBounds.Y1; y < fallbackHullBounds.Y2; y++)
            {
                for (int z = fallbackHullBounds.Z1; z < fallbackHullBounds.Z2; z++)
                {
                    subDimPos.Set(x, y, z);
                    // Translates local hull coordinates into the mini-dimension's offset space;
                    // the dimension is set to 1 after this so the adjustment cannot overwrite it.
                    dim.AdjustPosForSubDimension(subDimPos);
                    subDimPos.SetDimension(1);

                    // Uses InternalY, not Y, because the position now carries a dimension and the
                    // accessor expects the internal (dimension-encoded) Y.
                    Block block = dim.GetBlockOrNull(
                        subDimPos.X,
                        subDimPos.InternalY,
                        subDimPos.Z,
                        1);

                    // Block id 0 is air; null and air are both skipped, so they never count toward
                    // mass or extent.
                    if (block == null || block.BlockId == 0)
                    {
                        continue;
                    }

                    solidCount++;
                    // Walk mass is the sum of MaterialDensity per solid cell, and it is later
                    // compared against the engine total in the same unit.
                    totalMassWalked += block.MaterialDensity;

                    // Extent is tracked in local hull coordinates, not offset coordinates, so it
                    // can be compared directly with hull_bounds.
                    if (x < solidMinX) solidMinX = x;
                    if (y < solidMinY) solidMinY = y;
                    if (z < solidMinZ) solidMinZ = z;
                    if (x > solidMaxX) solidMaxX = x;
                    if (y > solidMaxY) solidMaxY = y;
                    if (z > solidMaxZ) solidMaxZ = z;

                    var blockEntity = dim.GetBlockEntity(subDimPos);
                    if (blockEntity != null)
                    {
                        blockEntityCount++;
                    }
                }
            }
        }

        // Authoritative engine tally of block mass. A big gap between
        // walkMass and totalMass below is a strong signal that one of the two
        // bookkeeping paths has drifted.
        var accessor = dim as BlockAccessorMovable;
        // Null when the dimension is not a BlockAccessorMovable or the field can't be read
        // reflectively; the report then prints unknown and skips the divergence check.
        double? totalMass = ShipBlockAccessorReflection.TryReadTotalMass(accessor);
        // Scaled by 1000 to put the engine total on the same scale as the MaterialDensity walk
        // sum.
        double? totalMassGrams = totalMass.HasValue ? totalMass.Value * 1000.0 : null;

        // Vec3d center of mass for sanity: if we're near the hull's middle it's
        // healthy; if we're drifting toward an AABB corner, blocks probably got
        // written to scattered coordinates that the engine still counts but the
        // walk doesn't reach.
        Vec3d? centerOfMass = accessor?.CenterOfMass;

        // _hullBoundsInitialized from the physics behavior if attached; null means behavior or
        // field doesn't exist (different build or test environment).
        bool? hullBoundsInitialized = behavior != null
            ? ShipBlockAccessorReflection.TryReadHullBoundsInitialized(behavior)
            : null;

        // Read again here because the report prints the stored id alongside the live dimension's
        // data.
        int subDimId = ship.WatchedAttributes.GetInt("dim", -1);

        // Build report.
        var sb = new StringBuilder();
        sb.AppendLine(
            $"ship #{ship.EntityId} sub-dim={subDimId}");
        sb.AppendLine(
            $"  pos: ({ship.Pos.X:F2}, {ship.Pos.Y:F2}, {ship.Pos.Z:F2}) " +
            $"yaw={ship.Pos.Yaw * 57.295776f:F1}deg");
        sb.AppendLine(
            $"  hull_bounds: " +
            $"({fallbackHullBounds.X1},{fallbackHullBounds.Y1},{fallbackHullBounds.Z1}) -> " +
            $"({fallbackHullBounds.X2},{fallbackHullBounds.Y2},{fallbackHullBounds.Z2}) " +
            $"[{(usingFallback ? "fallback fixed window (M2 not attached / no tick yet)" : "from M2 HullBounds")}]");

        // Solid-cell extent reported only when non-empty.
        if (solidCount > 0)
        {
            // Max values are inclusive cell indices, so one is added to print an exclusive bound;
            // for example a single cell at x=3 shows 3 -> 4, size 1.
            sb.AppendLine(
                $"  hit_bounds: " +
                $"({solidMinX},{solidMinY},{solidMinZ}) -> " +
                $"({solidMaxX + 1},{solidMaxY + 1},{solidMaxZ + 1}) " +
                $"size={solidMaxX - solidMinX + 1}x{solidMaxY - solidMinY + 1}x{solidMaxZ - solidMinZ + 1}");
        }

        sb.AppendLine($"  solid_cells: {solidCount:N0}");
        sb.AppendLine($"  block_entities: {blockEntityCount:N0}");

        string totalMassText = totalMassGrams.HasValue
            ? $"{totalMassGrams.Value:F2}"
            : "<unknown -- mini-dim is not BlockAccessorMovable or field renamed>";
        sb.AppendLine($"  total_mass_kg: {totalMassText} (engine running total)");
        sb.AppendLine($"  walk_mass_kg: {totalMassWalked:F2} (re-summed MaterialDensity over solid cells)");

        if (totalMassGrams.HasValue)
        {
            double massDelta = Math.Abs(totalMassWalked - totalMassGrams.Value);
            // Tolerance grows by 0.5 per solid cell, with a floor of 1.0; for example 40 cells
            // allow a gap of 20.0 before warning.
            double deltaTolerance = Math.Max(0.5 * solidCount, 1.0);
            if (massDelta > deltaTolerance)
            {
                sb.AppendLine(
                    $"  WARNING: walk_mass and total_mass diverge by {massDelta:F2} kg " +
                    $"(tolerance {deltaTolerance:F2}). Engine bookkeeping may have drifted.");
            }
        }

        string centerOfMassText = centerOfMass == null
            ? "<unknown>"
            : $"({centerOfMass.X:F2}, {centerOfMass.Y:F2}, {centerOfMass.Z:F2})";
        sb.AppendLine($"  center_of_mass: {centerOfMassText}");

        string hullBoundsInitText = hullBoundsInitialized.HasValue
            ? hullBoundsInitialized.Value.ToString()
            : "<unknown -- M2 not attached or _hullBoundsInitialized field renamed>";
        sb.AppendLine($"  hull_blocks_initialized: {hullBoundsInitText}");

        string report = sb.ToString();
        CommandLogHelper.DumpToServerLog(sapi, "ship/verify-persistence", report);

        return TestOutput.Success(report);
    }
} // end ShipVerifyPersistenceCommand
