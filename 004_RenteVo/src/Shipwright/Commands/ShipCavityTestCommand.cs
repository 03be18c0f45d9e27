using System;
using System.Text;
using RenteVo.Commands;
using RenteVo.Shipwright.Behaviors;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using VSEntity = Vintagestory.API.Common.Entities.Entity;

namespace RenteVo.Shipwright.Commands;

/// <summary>
/// <c>/ra ship test-cavities &lt;shipid&gt;</c> -- diagnostic dump of a ship's
/// cavity-pass results, side-by-side with its existing physics buoyancy
/// state so operators can sanity-check the buoyant differential without
/// reading log files.
///
/// USAGE:
///
///     /ra ship test-cavities 1234567
///     /ra ship test-cavities Modder_s_Sloop_moc_PLAYER0007
///
/// WHAT THIS DOES:
///
///   1. Resolves the shipid via <see cref="ShipIdResolver"/> (numeric or
///      blueprint name).
///   2. Finds the loaded <see cref="T:RenteVo.Shipwright.EntityChunkyShip"/>.
///   3. Reads the hull bounds from its <see cref="EntityBehaviorShipPhysics"/>
///      (or falls back to a constant 65x33x65 window for a quick diagnostic).
///   4. Calls <c>RenteVo.Shipwright.Util.HullSurfaceIntegrator.Build(imd, searchBounds)</c>
///      via reflection to obtain its <c>VoxelizedBody</c>.
///   5. Calls <c>RenteVo.Shipwright.Util.EnclosedCavityIntegrator.IntegrateAirPockets(body, searchBounds, waterlineY)</c>
///      via reflection to obtain its <c>EnclosedCavityResult</c>.
///   6. Reads the physics behavior's fields and prints a human-readable summary.
///
/// REFLECTION: older builds hold these types in flat namespaces
/// (Vintagestory.Mods.Shipwright.Util.*); current ones hold them under
/// RenteVo.Shipwright.Util.*, with the entry point Build(...) in place of
/// Compute(...). This command tries the new namespace first and falls back
/// to the old one if the type isn't found, so a half-integrated tree still
/// produces useful diagnostics during the transition window.
///
/// CAVITY INTEGRATOR EXPECTATIONS:
///
///     static RenteVo.Shipwright.Util.EnclosedCavityResult
///     EnclosedCavityIntegrator.IntegrateAirPockets(
///         RenteVo.Shipwright.Util.VoxelizedBody body,
///         Cuboidi searchBounds,
///         double waterlineY);
///
/// The fields we read on the result (and any of which may be absent on a
/// signature-drift build -- we tolerate the missing ones with "?" markers
/// rather than crashing):
///
///     int SealedCellCount;
///     int SealedMinArrayY / SealedMaxArrayY;
///     double DisplacedVolumeM3;          // m^3 of sealed-below-waterline air
///     int FloodedCellCount;              // water ingress
///     int FloodedMinArrayY / FloodedMaxArrayY;
///     double FloodedVolumeM3;
///
/// EXIT CONTRACT:
///
/// Failures are returned as command results whose message describes the
/// failure (errors are surfaced as text rather than exceptions to prevent
/// the host process from treating them as crashes).
/// </summary>
public static class ShipCavityTestCommand
{
    /// <summary>
    /// <c>/ra ship test-cavities &lt;shipid&gt;</c> entry point.
    /// </summary>
    public static TextCommandResult HandleTestCavities(TextCommandCallingArgs args)
    {
        // Only player callers are accepted here, so the server API is taken from the player's
        // entity. Console callers get this error even though ShipCommandCaller.TryResolve could
        // serve them.
        IServerPlayer? player = args.Caller.Player as IServerPlayer;
        if (player is null)
        {
            return TestOutput.Error(
                "This command must be run by an in-game player.");
        }

        // Entity can be null while the player is still joining, and Api is only an ICoreServerAPI
        // on the server side, so either case ends here instead of throwing.
        ICoreServerAPI? sapi = player.Entity?.Api as ICoreServerAPI;
        if (sapi is null)
        {
            return TestOutput.Error("Could not resolve server API.");
        }

        // Extract the raw identifier from the first argument; anything that
        // isn't a string is treated as missing.
        string? shipIdRaw = null;
        if (args.ArgCount >= 1)
        {
            // A non-string first argument leaves shipIdRaw null and falls through to the usage
            // message, the same as giving no argument.
            shipIdRaw = args[0] as string;
        }

        if (shipIdRaw is null)
        {
            return TestOutput.Error(
                "Usage: /ra ship test-cavities <shipid>. "
                + "Use /ra ship list to find loaded ship ids.");
        }

        // Resolve raw identifier to numeric entity id.
        if (!ShipIdResolver.TryResolve(shipIdRaw, out long shipId, out string resolveError))
        {
            return TestOutput.Error(resolveError);
        }

        // Only loaded entities are found, so a ship id that exists but sits in an unloaded chunk
        // reports "No entity found".
        VSEntity? entity = sapi.World.GetEntityById(shipId);
        if (entity is null)
        {
            return TestOutput.Error(
                $"No entity found with id {shipId}. "
                + "Use /ra ship list to see currently-loaded ships.");
        }

        EntityChunkyShip? ship = entity as EntityChunkyShip;
        if (ship is null)
        {
            return TestOutput.Error(
                $"Entity #{shipId} is not an EntityChunkyShip "
                + $"(actual type: {entity.GetType().Name}). "
                + "/ra ship test-cavities is shipwright-only.");
        }

        // The cavity walk reads blocks from this mini-dimension; without it there is nothing to
        // voxelize.
        IMiniDimension? imd = ship.Dimension;
        if (imd is null)
        {
            return TestOutput.Error(
                $"Ship #{shipId} has no associated mini-dimension. "
                + "Run /ra ship verify-persistence <id> first.");
        }

        // Read the physics behavior's hull bounds if the behavior is attached; otherwise fall
        // through to a fixed 65x33x65 window.
        EntityBehaviorShipPhysics? physics = ship.GetBehavior<EntityBehaviorShipPhysics>();
        Cuboidi searchBounds;
        bool fromM2;
        if (physics?.HullBounds is not null)
        {
            searchBounds = physics.HullBounds;
            fromM2 = true;
        }
        else
        {
            // The fallback window is centred on the ship origin. If the end corner is exclusive,
            // it spans 65x33x65 cells, from -32 to 32 on X and Z and from -16 to 16 on Y.
            searchBounds = new Cuboidi(-32, -16, -32, 33, 17, 33);
            fromM2 = false;
        }

        double seaLevelM = sapi.World.SeaLevel;
        // The waterline is expressed in ship-relative Y. A sea level of 110 with the ship at
        // Y=106.5 gives a waterlineY of 3.5, so rows below 3.5 count as submerged. Yaw and pitch
        // are not applied.
        double waterlineY = seaLevelM - ship.Pos.Y;

        StringBuilder sb = new();
        sb.AppendLine($"Shipwright cavity diagnostic for ship #{ship.EntityId}:");

        // A value of -1 means the "dim" attribute is absent from WatchedAttributes.
        int subDim = ship.WatchedAttributes.GetInt("dim", -1);
        sb.AppendLine(
            $"  Position: ({ship.Pos.X:F2}, {ship.Pos.Y:F2}, {ship.Pos.Z:F2}) "
            + $"yaw={ship.Pos.Yaw * (180f / MathF.PI):F1}deg sub-dim={subDim}");
        sb.AppendLine(
            $"  Sea level (world): {seaLevelM:F2}; "
            + $"ship-relative waterline Y: {waterlineY:F2} m");
        sb.AppendLine(
            $"  Search bounds: ({searchBounds.X1},{searchBounds.Y1},{searchBounds.Z1}) -> "
            + $"({searchBounds.X2},{searchBounds.Y2},{searchBounds.Z2}) "
            + $"[{(fromM2 ? "from M2 HullBounds" : "fallback fixed window")}]");
        // The first factor is cast to long so the product is computed in 64 bits. With the
        // fallback window, 65*33*65 gives 139,425 cells.
        sb.AppendLine(
            $"  Bounded volume: {(long)searchBounds.SizeX * searchBounds.SizeY * searchBounds.SizeZ:N0} cells");

        // ---- Step 1: surface integrator ----
        Type? surfaceType = ShipReflectionHelpers.ResolveType(
            "RenteVo.Shipwright.Util.HullSurfaceIntegrator")
            ?? ShipReflectionHelpers.ResolveType(
                "Vintagestory.Mods.Shipwright.Util.HullSurfaceIntegrator");
        // A missing integrator is treated as a partial report and returns Success rather than
        // Error, so the header lines still reach the operator.
        if (surfaceType is null)
        {
            sb.Append(
                "  Shard A: HullSurfaceIntegrator NOT FOUND. "
                + "Cavity walk requires Shard A's SolidCells set. "
                + "Once Shard A lands (Util/HullSurfaceIntegrator.cs), this "
                + "command will produce a full report.");
            string msgA = sb.ToString();
            CommandLogHelper.DumpToServerLog(sapi, "ship/test-cavities", msgA);
            return TestOutput.Success(msgA);
        }

        object? body;
        try
        {
            // Only InvalidOperationException is caught here. Any other exception type escapes the
            // command handler.
            body = ShipReflectionHelpers.InvokeStatic(
                surfaceType, "Build", new object[] { imd, searchBounds });
        }
        catch (InvalidOperationException ex)
        {
            sb.AppendLine($"  Shard A: HullSurfaceIntegrator.Build threw: {ex.Message}");
            string msgB = sb.ToString();
            CommandLogHelper.DumpToServerLog(sapi, "ship/test-cavities", msgB);
            return TestOutput.Error(msgB);
        }

        // A null body returns Success because an empty hull is a legitimate outcome.
        if (body is null)
        {
            sb.Append(
                "  Shard A: HullSurfaceIntegrator.Build returned null "
                + "(empty hull, or signature drift from spec).");
            string msgC = sb.ToString();
            CommandLogHelper.DumpToServerLog(sapi, "ship/test-cavities", msgC);
            return TestOutput.Success(msgC);
        }

        // VoxelizedBody.SolidVoxelCount is a property;
        // VoxelizedBody.ChiselBeCount likewise.
        object? solidCountRaw = ShipReflectionHelpers.ReadProperty(
            body, "SolidVoxelCount");
        object? chiselCountRaw = ShipReflectionHelpers.ReadProperty(
            body, "ChiselBeCount");
        // -1 marks a property that is missing or not an int, and prints as "?". A real count is
        // never negative, so the sentinel cannot collide with a real value.
        int solidCount = solidCountRaw is int sc ? sc : -1;
        int chiselBeCount = chiselCountRaw is int cb ? cb : -1;

        sb.AppendLine(
            $"  Solid voxel count: {(solidCount >= 0 ? solidCount.ToString("N0") : "?")}; "
            + $"chisel BEs: {(chiselBeCount >= 0 ? chiselBeCount.ToString("N0") : "?")}");

        // ---- Step 2: cavity integrator ----
        Type? cavityType = ShipReflectionHelpers.ResolveType(
            "RenteVo.Shipwright.Util.EnclosedCavityIntegrator")
            ?? ShipReflectionHelpers.ResolveType(
                "Vintagestory.Mods.Shipwright.Util.EnclosedCavityIntegrator");
        // The new namespace is tried first and the old flat one second, matching the surface
        // integrator lookup above.
        if (cavityType is null)
        {
            sb.Append(
                "  Shard E: EnclosedCavityIntegrator NOT FOUND. "
                + "Surface envelope reported above; cavity walk is skipped. "
                + "Once Shard E lands (Util/EnclosedCavityIntegrator.cs), this "
                + "command will surface sealed-cavity counts and m^3 contribution.");
            string msgD = sb.ToString();
            CommandLogHelper.DumpToServerLog(sapi, "ship/test-cavities", msgD);
            return TestOutput.Success(msgD);
        }

        object? cavityResult;
        try
        {
            // The argument order and types must match the IntegrateAirPockets signature exactly:
            // body, Cuboidi, double. Passing waterlineY as a float or int would fail to bind.
            cavityResult = ShipReflectionHelpers.InvokeStatic(
                cavityType, "IntegrateAirPockets",
                new object[] { body, searchBounds, waterlineY });
        }
        catch (InvalidOperationException ex)
        {
            sb.AppendLine($"  Shard E: EnclosedCavityIntegrator.IntegrateAirPockets threw: {ex.Message}");
            string msgE = sb.ToString();
            CommandLogHelper.DumpToServerLog(sapi, "ship/test-cavities", msgE);
            return TestOutput.Error(msgE);
        }

        // Unlike a null body, a null result returns Error, because the result is expected to be a
        // value type and never null.
        if (cavityResult is null)
        {
            sb.Append(
                "  Shard E: IntegrateAirPockets returned null. Spec calls for a "
                + "value-type EnclosedCavityResult; check Shard E's signature.");
            string msgF = sb.ToString();
            CommandLogHelper.DumpToServerLog(sapi, "ship/test-cavities", msgF);
            return TestOutput.Error(msgF);
        }

        // Reflection-read the result fields. Missing fields leave the
        // corresponding reads null and get echoed as '?' in the output
        // rather than throwing, so a partial signature drift degrades
        // gracefully instead of crashing the diagnostic command.
        object? rSealedCount = ShipReflectionHelpers.ReadProperty(cavityResult, "SealedCellCount");
        object? rDisplacedVolM3 = ShipReflectionHelpers.ReadProperty(cavityResult, "DisplacedVolumeM3");
        object? rSealedMinY = ShipReflectionHelpers.ReadProperty(cavityResult, "SealedMinArrayY");
        object? rSealedMaxY = ShipReflectionHelpers.ReadProperty(cavityResult, "SealedMaxArrayY");
        object? rFloodedCount = ShipReflectionHelpers.ReadProperty(cavityResult, "FloodedCellCount");
        object? rFloodedVolM3 = ShipReflectionHelpers.ReadProperty(cavityResult, "FloodedVolumeM3");
        object? rFloodedMinY = ShipReflectionHelpers.ReadProperty(cavityResult, "FloodedMinArrayY");
        object? rFloodedMaxY = ShipReflectionHelpers.ReadProperty(cavityResult, "FloodedMaxArrayY");

        int sealedCount = rSealedCount is int sr ? sr : -1;
        double sealedVolume = rDisplacedVolM3 is double sv ? sv : double.NaN;
        // int.MinValue is the "unknown" sentinel for the row bounds. It is only printed when the
        // matching count is positive, so a missing bound can still appear as -2147483648.
        int sealedMinY = rSealedMinY is int sy ? sy : int.MinValue;
        int sealedMaxY = rSealedMaxY is int sxm ? sxm : int.MinValue;

        int floodedCount = rFloodedCount is int fc ? fc : -1;
        double floodedVolume = rFloodedVolM3 is double fv ? fv : double.NaN;
        int floodedMinY = rFloodedMinY is int fyn ? fyn : int.MinValue;
        int floodedMaxY = rFloodedMaxY is int fym ? fym : int.MinValue;

        sb.AppendLine(
            $"  Sealed cavity cells: {(sealedCount >= 0 ? sealedCount.ToString("N0") : "?")}");
        // The range is printed only for a positive count, because with zero sealed cells the
        // min/max values carry no meaning.
        if (sealedCount > 0)
        {
            sb.AppendLine(
                $"  Sealed-cell array_y range: [{sealedMinY}..{sealedMaxY}] "
                + $"(ship-relative; compare to waterlineY={waterlineY:F2} for under/over-water assessment)");
        }

        sb.AppendLine(
            $"  Buoyant displacement (sealed below waterline): "
            + $"{(double.IsNaN(sealedVolume) ? "?" : sealedVolume.ToString("F2"))} m^3 "
            + $"at waterlineY={waterlineY:F2}");

        // Report flooding so the operator can see whether seawater has
        // breached the hull envelope. Only printed when the fields exist on
        // this build of the cavity integrator (older result shapes lack them).
        if (floodedCount >= 0)
        {
            sb.AppendLine(
                $"  Flooded cells (water ingress): {floodedCount:N0}");
            if (floodedCount > 0)
            {
                sb.AppendLine(
                    $"  Flooded-cell array_y range: [{floodedMinY}..{floodedMaxY}] "
                    + $"(lowest row is closest to the leak)");
                sb.AppendLine(
                    $"  Flooded volume: {(double.IsNaN(floodedVolume) ? "?" : floodedVolume.ToString("F2"))} m^3 "
                    + $"of below-waterline air now filled with water");
            }
        }

        // Read the physics behavior's own buoyancy state for side-by-side comparison. It owns
        // LastDisplacedVolumeBlocks (solid only) and
        // LastChiselDisplacementCorrectionM3 (the chisel-detail correction);
        // the cavity term is what the cavity integrator adds.
        if (physics is not null)
        {
            double solid = physics.LastDisplacedVolumeBlocks;
            double chisel = physics.LastChiselDisplacementCorrectionM3;
            // A missing cavity volume counts as 0 in the total, so the total stays a number while
            // the cavity column shows "?". For example, solid=12.00, chisel=-0.50 and a missing
            // cavity give total=11.50.
            double total = solid + chisel + (double.IsNaN(sealedVolume) ? 0.0 : sealedVolume);
            sb.Append(
                $"  Displacement breakdown: solid={solid:F2} m^3, "
                + $"chisel correction={chisel:+0.00;-0.00;0.00} m^3, "
                + $"cavity={(double.IsNaN(sealedVolume) ? "?" : sealedVolume.ToString("F2"))} m^3, "
                + $"total={total:F2} m^3.");
        }
        else
        {
            sb.Append(
                "  M2 EntityBehaviorShipPhysics not attached; "
                + "cannot break down solid vs chisel vs cavity "
                + "displacement. Cavity-only term reported above.");
        }

        // Hint about the geometric relationship between cavity rows and
        // sea level, so the operator can sanity-check that 'sealed' reads
        // only count air volume that's actually below the waterline. Also
        // check the flooded-cell range, which makes leak diagnostics
        // visible without having to open a log file.
        if (floodedCount > 0)
        {
            sb.Append(
                $"\n  Hint: hull is taking on water. {floodedVolume:F2} m^3 "
                + $"of below-waterline volume is flooded; lowest flooded row is "
                + $"array_y={floodedMinY} (likely near the breach). Look for an "
                + $"opening in the hull at or below this Y.");
        }
        else if (sealedCount == 0)
        {
            sb.Append(
                "\n  Hint: zero sealed cavities and no flooding. Hull is either "
                + "fully solid (no air pockets at all) or sits entirely above "
                + "the waterline.");
        }
        else if (!double.IsNaN(sealedVolume) && sealedVolume == 0.0)
        {
            sb.Append(
                "\n  Hint: sealed cells found but contributing no displacement. "
                + "This is rare under M5.6 -- the cells likely sit exactly at "
                + "the waterline boundary.");
        }
        else
        {
            sb.Append(
                "\n  Hint: hull is afloat on its sealed-cavity buoyancy. No water "
                + "ingress detected.");
        }

        string msg = sb.ToString();
        // Every exit path that produces a report also dumps it to the server log under the same
        // key, so operators can read the output off-screen.
        CommandLogHelper.DumpToServerLog(sapi, "ship/test-cavities", msg);
        return TestOutput.Success(msg);
    }
}
