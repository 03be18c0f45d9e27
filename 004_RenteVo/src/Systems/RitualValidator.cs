/*
 * Checks a ritual definition against snapshots of its region, site and calendar plus validator
 * options, and collects one ValidationFailure per unmet condition, each with a small string map of
 * details for display. A null definition returns at once with a single UnknownRitual failure.
 * Otherwise the checks run in a fixed order and append to one list: failure cooldown, components,
 * ley-line strength, moon phase, time of day, temperature bounds, nearby blocks, ley-line cooldown
 * and blueprint. Numbers in the details are formatted with fixed decimals, and a run with no
 * failures returns ValidationResult.Success.
 */
using System;
using System.Collections.Generic;
using RenteVo.Celestial;

namespace RenteVo.Systems;

/// <summary>
/// Maps a ritual + world/site/region snapshot to zero or more
/// <see cref="FailureReason"/> entries. Pure function — no API calls, no
/// state — so it can be exercised in unit tests with synthesized snapshots.
/// </summary>
/// <remarks>
/// The validator is intentionally tolerant: it returns every failure (not
/// first-match) so the UI can show the player the full list. Moon phase,
/// time of day, temperature and nearby-block checks only run when the
/// ritual definition requests them.
/// </remarks>
public static class RitualValidator
{
    public static ValidationResult Validate(
        RitualDefinition def,
        WorldRegionSnapshot region,
        SiteSnapshot site,
        CalendarSnapshot calendar,
        RitualValidatorOptions options,
        bool blueprintDecoded)
    {
        // With no definition there is nothing to check against, so the other arguments are never
        // read on this path and may be null.
        if (def == null)
        {
            return new ValidationResult(new[]
            {
                new ValidationFailure(FailureReason.UnknownRitual, EmptyContext),
            });
        }

        // Failures are appended in the order of the checks below, and that order is the order the
        // list reaches the caller.
        var failures = new List<ValidationFailure>();

        // Personal failure cooldown — anti-grief. The gate is skipped when the
        // region's last failure timestamp is not finite, and
        // FailureCooldownSeconds==0 disables the gate explicitly.
        if (options.FailureCooldownSeconds > 0
            && double.IsFinite(region.LastFailureTimestampSeconds))
        {
            // Example: a cooldown of 300, last failure at 1000 and current time 1100 give elapsed
            // 100 and remaining 200, so the failure reports "200.0"; at time 1300 or later
            // remaining is zero or less and the gate passes.
            double elapsed = calendar.CurrentTimestampSeconds - region.LastFailureTimestampSeconds;
            double remaining = options.FailureCooldownSeconds - elapsed;
            if (remaining > 0)
            {
                failures.Add(new ValidationFailure(FailureReason.OnFailureCooldown,
                    new Dictionary<string, string>
                    {
                        ["remainingSeconds"] = remaining.ToString("F1"),
                    }));
            }
        }

        // Component check — region-bound, always run.
        foreach (RitualComponent comp in def.Components)
        {
            // Each component yields at most one failure. An item code absent from the map is
            // MissingComponent, while a stored count below the minimum is InsufficientQuantity, so
            // a stored 0 against a minimum of 3 reports present "0".
            if (!region.LoadedComponents.TryGetValue(comp.ItemCode, out int present))
            {
                failures.Add(new ValidationFailure(FailureReason.MissingComponent,
                    new Dictionary<string, string>
                    {
                        ["itemCode"] = comp.ItemCode,
                        ["required"] = comp.MinQuantity.ToString(),
                    }));
            }
            else if (present < comp.MinQuantity)
            {
                failures.Add(new ValidationFailure(FailureReason.InsufficientQuantity,
                    new Dictionary<string, string>
                    {
                        ["itemCode"] = comp.ItemCode,
                        ["required"] = comp.MinQuantity.ToString(),
                        ["present"] = present.ToString(),
                    }));
            }
        }

        // A per-ritual minimum overrides the global one; with no per-ritual value, a global 0.5
        // and a site at 0.4, this fails with actual "0.40" and required "0.50". An intensity equal
        // to the minimum passes.
        float minLev = def.Site.MinLeyLineIntensity ?? options.GlobalMinLeyLineIntensity;
        if (site.LeyLineIntensity < minLev)
        {
            failures.Add(new ValidationFailure(FailureReason.LeyLineTooWeak,
                new Dictionary<string, string>
                {
                    ["actual"] = site.LeyLineIntensity.ToString("F2"),
                    ["required"] = minLev.ToString("F2"),
                }));
        }

        if (def.Site.RequiredMoonPhase != MoonPhase.Any)
        {
            // A site without a phase cannot match a required phase.
            if (site.MoonPhase == MoonPhase.Any
                || !MoonClock.IsWithinHalo((int)site.MoonPhase - 1, (int)def.Site.RequiredMoonPhase - 1, options.MoonPhaseHalo))
            {
                // This also fires when the site reports no phase at all, with "Any" as the actual
                // value.
                failures.Add(new ValidationFailure(FailureReason.WrongMoonPhase,
                    new Dictionary<string, string>
                    {
                        ["actual"] = site.MoonPhase.ToString(),
                        ["required"] = def.Site.RequiredMoonPhase.ToString(),
                        ["haloNights"] = options.MoonPhaseHalo.ToString(),
                    }));
            }
        }

        // Options can switch this gate off even when the ritual asks for a time of day; otherwise
        // only an exact match passes.
        if (!options.SkipTimeOfDay && def.Site.RequiredTimeOfDay != TimeOfDay.Any
            && def.Site.RequiredTimeOfDay != site.TimeOfDay)
        {
            failures.Add(new ValidationFailure(FailureReason.WrongTimeOfDay,
                new Dictionary<string, string>
                {
                    ["actual"]   = site.TimeOfDay.ToString(),
                    ["required"] = def.Site.RequiredTimeOfDay.ToString(),
                }));
        }

        // Both temperature bounds are optional and inclusive, so a temperature equal to a bound
        // passes.
        if (def.Site.MinTemperatureC is { } minTemp && site.TemperatureC < minTemp)
        {
            failures.Add(new ValidationFailure(FailureReason.TooCold,
                new Dictionary<string, string>
                {
                    ["actual"]   = site.TemperatureC.ToString("F1"),
                    ["required"] = minTemp.ToString("F1"),
                }));
        }

        if (def.Site.MaxTemperatureC is { } maxTemp && site.TemperatureC > maxTemp)
        {
            failures.Add(new ValidationFailure(FailureReason.TooHot,
                new Dictionary<string, string>
                {
                    ["actual"]   = site.TemperatureC.ToString("F1"),
                    ["required"] = maxTemp.ToString("F1"),
                }));
        }

        // A null or empty list skips the check; each absent block adds its own failure, so a code
        // listed twice and not present is reported twice.
        if (def.Site.RequiredNearbyBlocks is { Count: > 0 } requiredBlocks)
        {
            foreach (string code in requiredBlocks)
            {
                if (!site.NearbyBlockCodes.Contains(code))
                {
                    failures.Add(new ValidationFailure(FailureReason.RequiredBlockNotPresent,
                        new Dictionary<string, string> { ["blockCode"] = code }));
                }
            }
        }

        // Ley-line cooldown gate. 0 means not on cooldown.
        if (site.LeyLineCooldownRemainingSeconds > 0)
        {
            // Any positive remaining value blocks the ritual, and zero or below passes.
            failures.Add(new ValidationFailure(FailureReason.LeyLineOnCooldown,
                new Dictionary<string, string>
                {
                    ["remainingDays"] = site.LeyLineCooldownRemainingSeconds.ToString("F1"),
                }));
        }

        // -------------------------------------------------------- blueprint
        if (options.EnforceBlueprintDecoded && !blueprintDecoded)
        {
            // The caller's blueprintDecoded flag is only read when the options enforce it.
            failures.Add(new ValidationFailure(FailureReason.BlueprintNotDecoded,
                new Dictionary<string, string> { ["blueprintId"] = def.BlueprintId }));
        }

        // An empty list is never wrapped; a clean run always gets ValidationResult.Success.
        return failures.Count > 0
            ? new ValidationResult(failures)
            : ValidationResult.Success;
    }

    /// <summary>
    /// Shared zero-capacity map used as the context of the UnknownRitual failure, exposed only as a
    /// read-only interface.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmptyContext =
        new Dictionary<string, string>(0);
}
