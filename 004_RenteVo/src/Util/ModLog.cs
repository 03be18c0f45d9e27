using RenteVo;
using Vintagestory.API.Common;

namespace RenteVo.Util;

/// <summary>
/// Every line gets a fixed prefix, so the mod's output can be picked out of the shared game log.
/// </summary>
public static class ModLog
{
    private const string Prefix = "[RenteVo]";

    public static void Info(ILogger log, string message) =>
        log.Notification($"{Prefix} {message}");

    public static void Warn(ILogger log, string message) =>
        log.Warning($"{Prefix} {message}");

    public static void Error(ILogger log, string message) =>
        log.Error($"{Prefix} {message}");

    /// <summary>
    /// Chatty, trace-level diagnostics. Only emitted when VerboseLogging is on.
    /// </summary>
    public static void Verbose(ILogger log, string message)
    {
        // The config is read on every call, so a changed switch takes effect for the next message.
        // The static Config must be set before any gated method runs.
        if (!RenteVoModSystem.Config.VerboseLogging)
        {
            return;
        }

        // Verbose and Debug share one switch and differ only in their tag.
        log.Notification($"{Prefix}[verbose] {message}");
    }

    /// <summary>
    /// Debug diagnostics. Only emitted when VerboseLogging is on.
    /// </summary>
    public static void Debug(ILogger log, string message)
    {
        if (!RenteVoModSystem.Config.VerboseLogging)
        {
            return;
        }

        log.Notification($"{Prefix}[debug] {message}");
    }

    /// <summary>
    /// Trace a single loot-resolution decision. Gated by <see cref="RenteVoConfig.LogDropRolls"/>
    /// separately, because this can fire many times per second with no ritual involved at all.
    /// </summary>
    public static void DropRoll(ILogger log, string source, string result)
    {
        // This switch works on its own. Drop rolls log when it is on, even with VerboseLogging
        // off.
        if (!RenteVoModSystem.Config.LogDropRolls)
        {
            return;
        }

        log.Notification($"{Prefix}[drop] {source} -> {result}");
    }

    /// <summary>
    /// Trace a ritual-formation or reward event. Gated by <see cref="RenteVoConfig.LogRitualEvents"/>
    /// separately, so it can be turned off without losing the rest of verbose logging.
    /// </summary>
    public static void RitualEvent(ILogger log, string category, string message)
    {
        // This switch is also independent of VerboseLogging. The category is placed inside the
        // tag, for example "[ritual:formation]".
        if (!RenteVoModSystem.Config.LogRitualEvents)
        {
            return;
        }

        log.Notification($"{Prefix}[ritual:{category}] {message}");
    }
}
