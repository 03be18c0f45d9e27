using System.Text;
using RenteVo.Commands;
using RenteVo.Shipwright.Util;
using RenteVo.Util;
using RenteVo.Systems;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Commands;

/// <summary>
/// Shipyard survey: resolves a ShipyardBuild zone -- either explicit
/// (<c>zoneid</c> arg) or the active one nearest to the calling player -- and
/// dumps a full <c>ShipyardSurveyResponsePacket</c> via
/// <see cref="ShipyardSurveyService.BuildPacket"/>.
/// </summary>
/// <remarks>
/// <para>
/// Input: optional <c>zoneid</c> (int, &gt; 0). When present, resolution is by
/// zone id alone and the issuing player's position is ignored. When absent,
/// the issuer must be a player -- its position picks the zone; a non-player
/// caller gets an error.
/// </para>
/// <para>
/// Output (chat): one flat <c>[RA survey]</c> field dump via
/// <see cref="FormatDto"/>. Floats render with the invariant culture.
/// </para>
/// </remarks>
public static class ShipShipyardSurveyCommand
{
    /// <summary>
    /// Resolves the target shipyard zone: explicit <c>zoneid</c> wins outright
    /// (ignoring the issuing player's position); absent that, a player issuer
    /// picks its nearest active zone via
    /// <see cref="ShipyardSurveyService.FindNearestActiveZone"/>. A non-player
    /// caller without a <c>zoneid</c> is rejected rather than guessed for.
    /// </summary>
    public static TextCommandResult HandleSurvey(TextCommandCallingArgs args)
    {
        if (!ShipCommandCaller.TryResolve(args, out var api, out var player))
        {
            return TestOutput.Error(
                "Could not resolve server API for this caller (player entity not " +
                "ready, or console support not initialized).");
        }

        var registry = api.ModLoader.GetModSystem<ProtectedZoneRegistry>(true);
        if (registry is null)
        {
            return TestOutput.Error("ProtectedZoneRegistry mod system not available.");
        }

        // Zero means no zone was requested, since only positive ints are accepted below; a
        // non-int, zero or negative argument falls through to the player-position path.
        long requestedZoneId = 0;
        if (args.ArgCount >= 1 &&
            args[0] is int rawZoneId &&
            rawZoneId > 0)
        {
            requestedZoneId = rawZoneId;
        }

        ProtectedZone? zone = null;
        // An explicit id skips the active check, so it can survey a yard whose corners are not all
        // charged.
        if (requestedZoneId != 0)
        {
            foreach (var candidate in registry.AllZones)
            {
                if (candidate.Id == requestedZoneId)
                {
                    zone = candidate;
                    break;
                }
            }

            if (zone is null)
            {
                return TestOutput.Error(
                    $"No zone with id {requestedZoneId}. {ShipyardZoneListing(registry)}");
            }

            // An existing zone of another kind is rejected here, not surveyed.
            if (zone.Kind != ZoneKind.ShipyardBuild)
            {
                return TestOutput.Error(
                    $"Zone #{zone.Id} is a {zone.Kind} zone, not a ShipyardBuild zone. " +
                    ShipyardZoneListing(registry));
            }
        }
        else if (player is not null)
        {
            var playerPos = player.Entity.Pos;
            zone = ShipyardSurveyService.FindNearestActiveZone(
                api.World,
                registry,
                playerPos.X,
                playerPos.Y,
                playerPos.Z);

            if (zone is null)
            {
                return TestOutput.Error(
                    $"No ACTIVE ShipyardBuild zone contains or borders you " +
                    $"(reach {16} blocks; " +
                    "active = all corner idols charged). Pass an explicit zoneid " +
                    "to survey an inactive yard. " + ShipyardZoneListing(registry));
            }
        }
        else
        {
            return TestOutput.Error(
                "Non-player callers (server console) must pass an explicit zoneid. " +
                ShipyardZoneListing(registry));
        }

        // Charge count and readiness report are both read from the live world at call time, so
        // repeated runs can differ while idols or blocks change.
        var charge = ShipyardReadinessEvaluator.CountChargedCorners(api.World, zone);
        var report = ShipyardReadinessEvaluator.Evaluate(api.World, zone);
        // The spawn offset is passed along with the report so the packet can carry coordinates
        // relative to spawn alongside the absolute ones.
        var (worldBlockX, worldBlockZ) = PlayerCoords.SpawnOffset(api.World);
        var packet = ShipyardSurveyService.BuildPacket(zone.Id, charge, in report, worldBlockX, worldBlockZ);
        return TestOutput.Success(FormatDto(packet));
    }

    /// <summary>
    /// Dense line-per-field dump of a <see cref="ShipyardSurveyResponsePacket"/>,
    /// for chat.
    /// </summary>
    internal static string FormatDto(ShipyardSurveyResponsePacket dto)
    {
        // Invariant culture keeps the decimal separator a dot on every server locale.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var sb = new StringBuilder(512);
        sb.AppendLine($"[RA survey] ShipyardSurveyResponsePacket (zone #{dto.ZoneId}):");
        sb.AppendLine($"  HasZone={dto.HasZone} ZoneId={dto.ZoneId}");
        sb.AppendLine($"  ChargedCorners={dto.ChargedCorners} CornerCount={dto.CornerCount}");
        sb.AppendLine($"  HullBlocks={dto.HullBlocks} BoatLike={dto.BoatLike} MinHullBlocks={dto.MinHullBlocks}");
        sb.AppendLine($"  Contiguous={dto.Contiguous} OrphanBlocks={dto.OrphanBlocks}");
        sb.AppendLine($"  WheelCount={dto.WheelCount} SailCount={dto.SailCount} OarCount={dto.OarCount} WheelOk={dto.WheelOk} PropulsionOk={dto.PropulsionOk} SailsWithinCap={dto.SailsWithinCap} OarsWithinCap={dto.OarsWithinCap} FixturesOk={dto.FixturesOk} MaxWheels={dto.MaxWheels} MaxSails={dto.MaxSails} MaxOars={dto.MaxOars}");
        sb.AppendLine($"  BuoyancyComputed={dto.BuoyancyComputed} WillFloat={dto.WillFloat} MaxLiftKg={dto.MaxLiftKg.ToString("0.###", inv)} TotalMassKg={dto.TotalMassKg.ToString("0.###", inv)}");
        sb.AppendLine($"  WaterOk={dto.WaterOk} ColumnsChecked={dto.ColumnsChecked} ColumnsFailed={dto.ColumnsFailed} RequiredDepth={dto.RequiredDepth} HasFirstFailurePos={dto.HasFirstFailurePos} FirstFail=({dto.FirstFailX},{dto.FirstFailY},{dto.FirstFailZ})");
        sb.AppendLine($"  WetCorners={dto.WetCorners}");
        // The last field uses Append, not AppendLine, so the chat text has no trailing newline.
        sb.Append($"  Ready={dto.Ready}");
        return sb.ToString();
    }

    /// <summary>
    /// Lists every ShipyardBuild zone, active or not, so the caller can pick an id for an explicit
    /// retry; ends with "none." when there are none.
    /// </summary>
    private static string ShipyardZoneListing(ProtectedZoneRegistry registry)
    {
        var sb = new StringBuilder("ShipyardBuild zones: ");
        bool any = false;
        foreach (var zone in registry.AllZones)
        {
            if (zone.Kind != ZoneKind.ShipyardBuild)
            {
                continue;
            }

            if (any)
            {
                sb.Append(", ");
            }

            sb.Append($"#{zone.Id} @({zone.CentroidX},{zone.CentroidY},{zone.CentroidZ})");
            any = true;
        }

        if (!any)
        {
            sb.Append("none.");
        }

        return sb.ToString();
    }
}
