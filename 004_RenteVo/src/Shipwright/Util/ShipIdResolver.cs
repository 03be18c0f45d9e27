using System;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using RenteVo.Core;
using RenteVo.Idol;
using RenteVo.Shipwright.Fixtures;

namespace RenteVo.Shipwright.Util;

/// <summary>
/// Resolves the user-typed ship id argument for <c>/ra ship</c> subcommands to
/// the underlying int64 EntityId.
///
/// Accepts two input forms: <c>#N</c> positive integer (the ShipPositionIndex
/// sequence number) and a bare int64 string (the raw EntityId). Anything else
/// is rejected so a typo'd argument fails loudly instead of silently picking a
/// half-matched ship.
/// </summary>
public static class ShipIdResolver
{
    /// <summary>
    /// Parses a single ship-id token. On success, sets <paramref name="entityId"/>
    /// to the resolved EntityId. On failure, leaves <paramref name="entityId"/>
    /// at 0 and writes a one-line <paramref name="errorReason"/> suitable for echoing
    /// back to the player.
    /// </summary>
    /// <remarks>
    /// The '#' prefix distinguishes "ship #1 in the index" from "EntityId 1".
    /// </remarks>
    public static bool TryResolve(string? raw, out long entityId, out string errorReason)
    {
        entityId = 0L;
        errorReason = "";
        if (string.IsNullOrWhiteSpace(raw))
        {
            errorReason = "ship id is empty";
            return false;
        }
        var token = raw!.Trim();
        // The prefix check runs before long parsing, so "#5" never reaches the raw EntityId path.
        if (token.StartsWith("#"))
        {
            var seqText = token.Substring(1);
            // Zero and negative sequence numbers are rejected here, as is overflow past int range.
            if (!int.TryParse(seqText, out var seq) || seq <= 0)
            {
                errorReason = $"'{raw}' looks like a sequence number but '{seqText}' " +
                              $"is not a positive integer.";
                return false;
            }
            // Linear scan returning the first matching record, so duplicate sequence numbers
            // resolve to the earliest one enumerated.
            foreach (var rec in ShipPositionIndex.All())
            {
                if (rec.SequenceNumber == seq)
                {
                    entityId = rec.ShipId;
                    return true;
                }
            }
            errorReason = $"No ship with sequence number #{seq} in " +
                          $"ShipPositionIndex. Use /ra ship list to see all known ships.";
            return false;
        }
        // Any int64 is accepted, including 0 and negatives, with no check that such an entity
        // exists.
        if (long.TryParse(token, out var raw2))
        {
            entityId = raw2;
            return true;
        }
        errorReason = $"'{raw}' is not a recognized ship id. Use a numeric EntityId " +
                      $"(e.g. '175') or a sequence number with hash prefix (e.g. '#1').";
        return false;
    }

    /// <inheritdoc cref="TryResolve(string, out long, out string)"/>
    public static bool TryResolve(string? raw, out long entityId)
    {
        // Discards the error text and keeps the same success and entityId results.
        return TryResolve(raw, out entityId, out _);
    }
}
